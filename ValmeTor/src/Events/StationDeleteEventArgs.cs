/*
 * Carries the Guid of a deleted station.
 */
namespace ValmeTor.Events;

internal class StationDeleteEventArgs {
    public StationDeleteEventArgs(Guid id) {
        StationId = id;
    }

    public Guid StationId { get; }
}

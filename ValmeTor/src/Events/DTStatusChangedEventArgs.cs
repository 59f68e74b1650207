/*
 * Immutable pair of a device Guid and its new DTStatus value.
 */
namespace ValmeTor.Events;

#nullable enable

internal class DTStatusChangedEventArgs {
    public DTStatusChangedEventArgs(Guid id,DTStatus status) {
        Id = id;
        Status = status;
    }

    public Guid Id { get; }
    public DTStatus Status { get; }

    
}
#nullable restore

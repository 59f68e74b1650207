/*
 * Init-only nullable Guids name new, updated or old stations; any that is not set stays null.
 */
namespace ValmeTor.Events;

internal class StationInfoChangedEventArgs {
    public Guid? NewStation { get; init; }
    public Guid? UpdateStation { get; init; }
    public Guid? OldStation { get; init; }
}

internal class StationProductChangedEventArgs {
    public Guid? StationId { get; init; }
}

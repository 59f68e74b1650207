/*
 * Two-state connection status where Disconnected is zero and is therefore the default.
 */
namespace ValmeTor.Events;

public enum DTStatus
{
    Disconnected,
    Connected
}

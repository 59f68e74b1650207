/*
 * Two-state device connectivity flag; Offline is the default value (0).
 */
namespace CoreLib.Events
{
    public enum DeviceStatus
    {
        Offline,
        Online
    }
}

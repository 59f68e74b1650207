using CoreLib.Events;

namespace ValmeTor.Events;

public static class DTStatusExtension {
    /// <summary>
    /// Any status other than Connected, including future values, maps to Offline.
    /// </summary>
    public static DeviceStatus ToDeviceStatus(this DTStatus dTStatus) {
        return dTStatus switch {
            DTStatus.Disconnected => DeviceStatus.Offline,
            DTStatus.Connected => DeviceStatus.Online,
            _ => DeviceStatus.Offline
        };
    }
}

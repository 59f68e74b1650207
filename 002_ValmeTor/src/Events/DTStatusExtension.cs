using CoreLib.Events;

namespace ValmeTor.Events;

public static class DTStatusExtension {
    /// <summary>
    /// Any status other than Connected, including future values, maps to Disconnect.
    /// </summary>
    public static DeviceStatus ToDeviceStatus(this DTStatus dTStatus) {
        return dTStatus switch {
            DTStatus.Disconnect => DeviceStatus.Disconnect,
            DTStatus.Connected => DeviceStatus.Connected,
            _ => DeviceStatus.Disconnect
        };
    }
}

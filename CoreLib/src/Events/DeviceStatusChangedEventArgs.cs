using System.Diagnostics.CodeAnalysis;

namespace CoreLib.Events
{
    /// <summary>
    /// 裝置狀態改變事件回傳物件。
    /// </summary>
    /// <typeparam name="TID">裝置識別類型。</typeparam>
    public class DeviceStatusChangedEventArgs<TID>
    {
        /// <summary>
        /// 初始化<see cref="DeviceStatusChangedEventArgs{TID}"/>類別的新執行個體。
        /// </summary>
        /// <param name="deviceId">裝置識別。</param>
        /// <param name="deviceName">裝置名稱。</param>
        /// <param name="status">狀態。</param>
        public DeviceStatusChangedEventArgs
        (
            [AllowNull]
            TID deviceId, string? deviceName,
            DeviceStatus? status
        )
        {
            // deviceId may be null even when TID is a non-nullable reference type, so readers of
            // DeviceId should allow for null.
            DeviceId = deviceId;
            DeviceName = deviceName;
            // A null status means no status was given with the event.
            Status = status;
        }
        /// <summary>
        /// 裝置識別。
        /// </summary>
        public TID DeviceId { get; }
        /// <summary>
        /// 裝置名稱。
        /// </summary>
        public string? DeviceName { get; }
        /// <summary>
        /// 狀態。
        /// </summary>
        public DeviceStatus? Status { get; }
    }
}

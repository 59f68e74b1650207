namespace ValmeTor.Events;

internal class MonitorChangedEventArgs {
    /// <summary>
    /// Placeholder text with two decimal places.
    /// </summary>
    public const string MONITORPLACEMENT = "0.00";
    
    /// <summary>
    /// All generation and earnings values start as null; senders set only the ones that the given
    /// Type updates.
    /// </summary>
    public MonitorChangedEventArgs(Guid deviceId,MonitorChangedEventArgsType type) {
        DeviceId = deviceId;
        Type = type;
    }

    /// <summary>
    /// 设备Id
    /// </summary>
    public Guid DeviceId { get; }

    /// <summary>
    /// 更新数据类型
    /// </summary>
    public MonitorChangedEventArgsType Type { get; }

    /// <summary>
    /// 当日发电量
    /// </summary>
    public double? GenDay { get; set; }

    /// <summary>
    /// 当月发电量
    /// </summary>
    public double? GenMonth { get; set; }

    /// <summary>
    /// 当年发电量
    /// </summary>
    public double? GenYear { get; set; }

    /// <summary>
    /// 总发电量
    /// </summary>
    public double? GenTotal { get; set; }

    /// <summary>
    /// 当日收益
    /// </summary>
    public double? CostDay { get; set; }

    /// <summary>
    /// 当月收益
    /// </summary>
    public double? CostMonth { get; set; }

    /// <summary>
    /// 当年收益
    /// </summary>
    public double? CostYear { get; set; }

    /// <summary>
    /// 总收益
    /// </summary>
    public double? CostTotal { get; set; }
}

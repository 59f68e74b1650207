namespace ValmeTor.Models;

/// <summary>
/// Flags, so one request can combine record kinds, for example HIS | ERRORS is 33.
/// </summary>
[Flags]
enum HistoryHeaderType
{
    /// <summary>
    /// None is zero, meaning no kind is selected.
    /// </summary>
    None = 0,

    /// <summary>
    /// 历史记录
    /// </summary>
    HIS = 1,

    /// <summary>
    /// 小时报表
    /// </summary>
    HOURREPORT = 2,

    /// <summary>
    /// 日报
    /// </summary>
    DAYREPORT = 4,

    /// <summary>
    /// 月报
    /// </summary>
    MONTHREPORT = 8,

    /// <summary>
    /// 年报
    /// </summary>
    YEARREPORT = 16,

    /// <summary>
    /// 故障记录
    /// </summary>
    ERRORS = 32,

    /// <summary>
    /// 告警记录
    /// </summary>
    ALERTS = 64,

    /// <summary>
    /// 系统日志
    /// 包括时间改动，开关机
    /// </summary>
    EVENTS = 128

}

namespace ValmeTor.Models;

/// <summary>
/// 点种类
/// </summary>
public enum PointType
{
    /// <summary>
    /// 常规
    /// </summary>
    General,

    /// <summary>
    /// 平台通信电池电压和容量
    /// </summary>
    Battery,

    /// <summary>
    /// 平台通信多点输出
    /// </summary>
    MultiPointDelivery,

    /// <summary>
    /// 平台通信pcs时间
    /// </summary>
    Playload,

    /// <summary>
    /// 平台通信开关机状态下发
    /// </summary>
    Action,

    /// <summary>
    /// 平台通信电网数据
    /// </summary>
    Grid,

    /// <summary>
    /// 基础信息
    /// </summary>
    Info
}

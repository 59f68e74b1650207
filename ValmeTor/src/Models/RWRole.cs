namespace ValmeTor.Models;

/// <summary>
/// 读写角色
/// </summary>
[Flags]
public enum RWRole
{
    /// <summary>
    /// 读
    /// </summary>
    Read = 1,

    /// <summary>
    /// 写
    /// </summary>
    Write = 2,
}

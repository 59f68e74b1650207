namespace ValmeTor.Models;

/// <summary>
/// Members are not in function-code order: InputRegister, value 2, uses code 04.
/// </summary>
public enum RegisterType
{
    /// <summary>
    /// 线圈 功能码01
    /// </summary>
    Coil = 0,

    /// <summary>
    /// 输入线圈 功能码02
    /// </summary>
    Input,

    /// <summary>
    /// 输入寄存器功能码04
    /// </summary>
    InputRegister,

    /// <summary>
    /// 保持寄存器 功能码03
    /// </summary>
    HoldingRegister
}

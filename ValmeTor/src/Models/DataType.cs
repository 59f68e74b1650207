namespace ValmeTor.Models;

/// <summary>
/// 数据类型
/// </summary>
public enum DataType
{
    /// <summary>
    /// 无数据类型
    /// </summary>
    DT_NONE = -1,

    /// <summary>
    /// 位
    /// </summary>
    DT_位 = 0,
    /// <summary>
    /// 多位
    /// </summary>
    DT_多位 = 1,
    /// <summary>
    /// 16位无符号整数
    /// </summary>
    DT_16位_无符号 = 2,
    /// <summary>
    /// 16位有符号整数
    /// </summary>
    DT_16位_有符号 = 3,
    /// <summary>
    /// 16位BCD码
    /// </summary>
    DT_16位_BCD = 4,
    /// <summary>
    /// 32是有符号整数AB CD排序 高地位  低地位
    /// </summary>
    DT_32位_有符号_AB_CD = 5,
    /// <summary>
    /// 32位有符号整数 CD,AB排序 低地位 高地位
    /// </summary>
    DT_32位_有符号_CD_AB = 6,
    /// <summary>
    /// 32位有符号整数 DC  BA 排序 
    /// </summary>
    DT_32位_有符号_DC_BA = 7,
    /// <summary>
    /// 32位无符号整数 AB  CD排序
    /// </summary>
    DT_32位_无符号_AB_CD = 8,
    /// <summary>
    /// 32位无符号整数 CD  AB 排序
    /// </summary>
    DT_32位_无符号_CD_AB = 9,
    /// <summary>
    /// 32位无符号整数 DC  BA排序
    /// </summary>
    DT_32位_无符号_DC_BA = 10,
    /// <summary>
    /// 32位浮点数 ABCD排序
    /// </summary>
    DT_32位_浮点数_AB_CD = 11,
    /// <summary>
    /// 32位浮点数 CD  AB排序
    /// </summary>
    DT_32位_浮点数_CD_AB = 12,
    /// <summary>
    /// 32位浮点数 DC  BA排序
    /// </summary>
    DT_32位_浮点数_DC_BA = 13,
    /// <summary>
    /// 32位BCD码
    /// </summary>
    DT_32位_BCD = 14,
    /// <summary>
    /// 64位浮点数
    /// </summary>
    DT_64位_浮点数 = 15,
    /// <summary>
    /// 32位时间戳
    /// </summary>
    DT_32位_时间戳 = 16,
    /// <summary>
    /// 30字节定位型   主要用于日期
    /// </summary>
    DT_30字节_定位型 = 17,
    /// <summary>
    /// 字符
    /// </summary>
    DT_字符串 = 18,
    /// <summary>
    /// 16位 时分 
    /// </summary>
    DT_16位时分 = 19,
    /// <summary>
    /// 48位  时分秒
    /// </summary>
    DT_48位时分秒 = 20,
    /// <summary>
    /// 48位 年月日时分秒
    /// </summary>
    DT_48位年月日时分秒 = 21,
    /// <summary>
    /// 96位 年月日时分秒
    /// </summary>
    DT_96位年月日时分秒 = 22,
    /// <summary>
    /// Strings spanning a fixed count of 16-bit registers, for example 3 registers make 48 bits.
    /// </summary>
    DT_48位字符串_3寄存器长度 = 23,
    DT_96位字符串_6寄存器长度 = 24,
    DT_128位字符串_8寄存器长度 = 25,
    DT_160位字符串_10寄存器长度 = 26,
    DT_192位字符串_12寄存器长度 = 27,
    DT_240位字符串_15寄存器长度 = 28,

    /// <summary>
    /// Values from 900 upward sit outside the 0 to 28 range used for device data types.
    /// </summary>
    DT_录入型 = 900,
    /// <summary>
    /// 8位无符号整数,高为0,低为数值
    /// </summary>
    DT_8位_无符号 = 1000,

    #region 扩充
    /// <summary>
    /// Picks one bit of a byte by the last digit, for example 2003 is bit 3.
    /// </summary>
    DT_EXT_Byte_Bit_0 = 2000,

    DT_EXT_Byte_Bit_1 = 2001,

    DT_EXT_Byte_Bit_2 = 2002,

    DT_EXT_Byte_Bit_3 = 2003,

    DT_EXT_Byte_Bit_4 = 2004,

    DT_EXT_Byte_Bit_5 = 2005,

    DT_EXT_Byte_Bit_6 = 2006,

    DT_EXT_Byte_Bit_7 = 2007, 
    #endregion
}

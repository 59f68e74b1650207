/*
 * Configuration models for collection points, the variables read from or written to device
 * registers. They are persisted through LiteDB and labelled for tabular import and export by
 * CollectionPointColumnAttribute. CollectionPoint holds one variable's product-independent
 * settings, and CollectionPoint2 adds status, limit, remark and display settings. Display texts
 * such as GroupName, Name and Remark are recomputed on every read from the running WPF
 * application's current language, and BsonIgnore keeps LiteDB from storing them. ValueThreshold
 * can turn a numeric address into a RegisterWithAddress, the same shape used for group status,
 * status-point and readback references.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LiteDB;

namespace ValmeTor.Models
{
    /// <summary>
    /// 导入导出时使用的列名
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    internal class CollectionPointColumnAttribute : Attribute
    {
        /// <summary>
        /// The column header text given where the attribute is applied; it cannot change after
        /// construction.
        /// </summary>
        public string Name { get; }
        public CollectionPointColumnAttribute(string name)
        {
            Name = name;
        }

    }

    /// <summary>
    /// Holds two ushort values, S and E, with no check between them. The class does not override
    /// Equals, so value equality is only available through LiteralEquals.
    /// </summary>
    public class BitArrayDTO
    {
        public ushort S { get; set; }
        public ushort E { get; set; }

        /// <summary>
        /// 比较两个BitArrayDTO是否相同
        /// </summary>
        /// <param name="bitArray1"></param>
        /// <param name="bitArray2"></param>
        /// <returns></returns>
        public static bool LiteralEquals(BitArrayDTO bitArray1, BitArrayDTO bitArray2)
        {
            //字面量比较
            if ((bitArray1 == null && bitArray2 != null) || (bitArray1 != null && bitArray2 == null))
            {
                // Exactly one side is null, so the pair is unequal; this is decided before any
                // member is read.
                return false;
            }
            //两个都是null则相等
            if (bitArray1 == null && bitArray2 == null)
            {
                // Both null count as equal. Past this point both arguments are non-null, so
                // reading S and E below cannot throw.
                return true;
            }
            //引用都是同一个，或者值相同
            return bitArray1.S == bitArray2.S && bitArray1.E == bitArray2.E;
        }
    }

    /// <summary>
    /// Register reference made of a register area R, an address A and an optional BitArrayDTO B.
    /// GetRegisterWithAddress fills R and A and leaves B null.
    /// </summary>
    public class RegisterWithAddress
    {
        /// <summary>
        /// Register area; GetRegisterWithAddress maps the leading digit of a five-digit reference
        /// to Coil, Input, InputRegister or HoldingRegister.
        /// </summary>
        public RegisterType R { get; set; }
        public ushort A { get; set; }
        public BitArrayDTO B { get; set; }
    }

    /// <summary>
    /// Immutable bilingual text pair with an order value OD. It serves as the value type in the
    /// string-keyed description dictionaries of CollectionPoint and ValueDescriptionProduction.
    /// </summary>
    public class ValueDescription
    {
        /// <summary>
        /// LiteDB builds instances through this constructor. Its parameter names match the
        /// BsonField names below, and OD falls back to 0 when it is not supplied.
        /// </summary>
        [BsonCtor]
        public ValueDescription(string CH, string EN, double OD = 0)
        {
            // A null CH or EN throws here, so every constructed instance carries both texts; empty
            // strings are still accepted.
            this.CH = CH ?? throw new ArgumentNullException(nameof(CH));
            this.EN = EN ?? throw new ArgumentNullException(nameof(EN));
            this.OD = OD;
        }

        [BsonField("CH")]
        public string CH { get; }

        [BsonField("EN")]
        public string EN { get; }

        [BsonField("OD")]
        public double OD { get; }
    }

    /// <summary>
    /// Limit value whose Type decides how Value is read. With Type 1, Value is a register address
    /// in the five-digit reference form that GetRegisterWithAddress decodes; this class does not
    /// interpret any other Type.
    /// </summary>
    public class ValueThreshold
    {
        /// <summary>
        /// The short parameter names T and V line up with the stored field names "T" and "V".
        /// </summary>
        public ValueThreshold(int T, double V)
        {
            Type = T;
            Value = V;
        }

        /// <summary>
        /// Only compared against 1 inside this class; any other number is kept as given.
        /// </summary>
        [BsonField("T")]
        public int Type { get; }

        [BsonField("V")]
        public double Value { get; }

        /// <summary>
        /// 将modbus地址转换为寄存器信息
        /// 可能会抛出异常
        /// </summary>
        public RegisterWithAddress GetRegisterWithAddress()
        {
            // Only Type 1 is convertible; every other Type falls through to the
            // InvalidOperationException below.
            if (Type == 1)
            {
                //0至9999线圈状态
                //10000至19999离散输入状态
                //30001至39999输入寄存器（3X 参考寄存器）
                //40001至49999输出寄存器（4X 参考寄存器）
                string p = $"{Value:00000}";//字符串比较分类
                // Value is formatted to at least five digits, rounding away any fraction. The
                // first character picks the area, and the remaining characters minus one give the
                // address. For example, 40001 gives "40001": '4' selects HoldingRegister and
                // "0001" minus 1 gives address 0. 5 gives "00005", so Coil at address 4. 123456
                // gives "123456", so Input at address 23455. A leading '2', a minus sign or any
                // other character throws NotSupportedException.
                RegisterWithAddress rwa = new RegisterWithAddress()
                {
                    R = (p[0]) switch
                        {
                            '0' => RegisterType.Coil,
                            '1' => RegisterType.Input,
                            '3' => RegisterType.InputRegister,
                            '4' => RegisterType.HoldingRegister,
                            _ => throw new NotSupportedException()
                        },
                    //A 一级地址应当 - 1传入
                    A = (ushort)(int.Parse(p[1..]) - 1),
                    B = null,
                };
                // B was set to null, so a converted threshold never refers to a bit range inside
                // the register.
                return rwa;
            }
            else
            {
                // Callers must check that Type is 1 before calling, or catch this exception.
                throw new InvalidOperationException("ValueThreshold is not register.");
            }
        }
    }

    /// <summary>
    /// Per-product set of value descriptions keyed by string, with its own order OD. It is the
    /// value type of CollectionPoint.ValueDescriptionProduction.
    /// </summary>
    public class ValueDescriptionProduction
    {
        /// <summary>
        /// LiteDB constructs through this constructor, matching parameters to the "VAL" and "OD"
        /// fields; OD defaults to 0.
        /// </summary>
        [BsonCtor]
        public ValueDescriptionProduction(Dictionary<string, ValueDescription> VAL, int OD = 0)
        {
            // Unlike the texts in ValueDescription, VAL is stored without a null check, so it may
            // be null.
            this.VAL = VAL;
            this.OD = OD;
        }

        [BsonField("VAL")]
        public Dictionary<string, ValueDescription> VAL { get; }

        /// <summary>
        /// An integer here, whereas ValueDescription.OD is a double.
        /// </summary>
        [BsonField("OD")]
        public int OD { get; }
    }

    //(产品无关)
    internal class CollectionPoint
    {
        /// <summary>
        /// 当前变量组翻译显示
        /// </summary>
        [BsonIgnore]
        public string GroupName => CoreLib.Wpf.ApplicationExtensions.GetCurrentLang(System.Windows.Application.Current) == "zh-Hans" ? GroupZHCH : GroupEN;

        /// <summary>
        /// 显示时使用
        /// 当前变量名翻译显示
        /// </summary>
        [BsonIgnore]
        public string Name => CoreLib.Wpf.ApplicationExtensions.GetCurrentLang(System.Windows.Application.Current) == "zh-Hans" ? NameZHCH : NameEN;

        /// <summary>
        /// 在DataGrid中替代Unitai显示
        /// 当前变量名翻译(单位)
        /// </summary>
        [BsonIgnore]
        public string NameWithUnit => string.IsNullOrEmpty(Unit) ? Name : Name + "(" + Unit + ")";

        /// <summary>
        /// 变量组排序用
        /// </summary>
        public uint RowOrder { get; set; }

        /// <summary>
        /// 变量所在组（中）
        /// </summary>
        [CollectionPointColumn("变量分组（中）")]
        public string GroupZHCH { get; set; }

        /// <summary>
        /// 变量所在组（En）
        /// </summary>
        [CollectionPointColumn("变量分组（英）")]
        public string GroupEN { get; set; }

        /// <summary>
        /// 变量组类型
        /// </summary>
        [CollectionPointColumn("类型")]
        public PointType Type { get; set; }

        /// <summary>
        /// 分组图标中文名
        /// </summary>
        [CollectionPointColumn("分组图标")]
        public string GroupBitmap { get; set; }

        /// <summary>
        /// 分组状态点
        /// </summary>
        [CollectionPointColumn("分组状态")]
        public RegisterWithAddress GroupStatus { get; set; }

        /// <summary>
        /// 型号参数类型
        /// </summary>
        [CollectionPointColumn("参数类型")]
        public ArgsType ArgsType { get; set; }

        /// <summary>
        /// 变量的名字
        /// </summary>
        [CollectionPointColumn("变量名称（中）（必填）")]
        public string NameZHCH { get; set; }

        /// <summary>
        /// 变量的名字En
        /// </summary>
        [CollectionPointColumn("变量名称（英）（必填）")]
        public string NameEN { get; set; }

        /// <summary>
        /// 型号参数专用参数值
        /// </summary>
        [CollectionPointColumn("参数值（中）")]
        public string ArgsValueZHCH { get; set; }

        /// <summary>
        /// 型号参数专用参数值En
        /// </summary>
        [CollectionPointColumn("参数值（英）")]
        public string ArgsValueEN { get; set; }

        /// <summary>
        /// 变量的单位
        /// </summary>
        [CollectionPointColumn("单位（选填）")]
        public string Unit { get; set; }

        /// <summary>
        /// 变量的图片
        /// </summary>
        [CollectionPointColumn("位图")]
        public string Bitmap { get; set; }

        /// <summary>
        /// 变量点的ID，用于获取指定变量点数据
        /// </summary>
        [CollectionPointColumn("变量标识")]
        public string? PointId { get; set; }

        /// <summary>
        /// 变量点所需参数
        /// </summary>
        [CollectionPointColumn("引用参数")]
        public string[]? CalculationArgs { get; set; }

        /// <summary>
        /// 变量点计算公式
        /// </summary>
        [CollectionPointColumn("运算公式")]
        public string? CalculationFormula { get; set; }

        /// <summary>
        /// 当前变量的寄存器区
        /// </summary>
        [CollectionPointColumn("寄存器类型")]
        public RegisterType RegisterType { get; set; }

        /// <summary>
        /// 当前变量的数据格式
        /// </summary>
        [CollectionPointColumn("数据格式（必填）")]
        public DataType DataType { get; set; }

        /// <summary>
        /// 当前变量的起始位(输入的时候减一)
        /// </summary>
        [CollectionPointColumn("一级地址")]
        public ushort Address { get; set; }

        /// <summary>
        /// 当前变量的所处某字的bit位
        /// </summary>
        [CollectionPointColumn("比特位")]
        public BitArrayDTO BitArray { get; set; }

        /// <summary>
        /// 当前变量的取值对应的描述(对应于BitArray的取值)
        /// </summary>
        [CollectionPointColumn("比特位变量翻译")]
        public Dictionary<string, ValueDescription> BitArrayDescription2 { get; set; }

        /// <summary>
        /// 当前变量是否可读可写
        /// </summary>
        [CollectionPointColumn("读写方式（必填）")]
        public RWRole RWRole { get; set; }

        /// <summary>
        /// 当前变量的采集频率
        /// </summary>
        [CollectionPointColumn("采集频率")]
        public PollInterval PollInterval { get; set; }

        /// <summary>
        /// 当前变量值的显示位数
        /// </summary>
        [CollectionPointColumn("小数位数")]
        public Decimals Decimals { get; set; }

        /// <summary>
        /// 是否在首页显示
        /// </summary>
        [CollectionPointColumn("上位机首页显示")]
        public bool HomeDisplay { get; set; }

        /// <summary>
        /// 当前变量值采集出来的计算公式
        /// </summary>
        [CollectionPointColumn("采集公式（选填）")]
        public string PollFormula { get; set; }

        /// <summary>
        /// 当前变量值设置时计算公式
        /// </summary>
        [CollectionPointColumn("控制公式（选填）")]
        public string ControlFormula { get; set; }

        /// <summary>
        /// 当前变量值的描述
        /// </summary>
        [CollectionPointColumn("变量值翻译（选填）")]
        public Dictionary<string, ValueDescription> ValueDescription { get; set; }

        /// <summary>
        /// 变量组排序
        /// </summary>
        [CollectionPointColumn("分组排序")]
        public double GroupOrder { get; set; }

        /// <summary>
        /// 变量排序
        /// </summary>
        [CollectionPointColumn("变量排序")]
        public double VarOrder { get; set; }

        /// <summary>
        /// 型号专用变量值翻译
        /// </summary>
        [CollectionPointColumn("型号上下限（翻译配置）")]
        public Dictionary<string, ValueDescriptionProduction> ValueDescriptionProduction { get; set; }

        /// <summary>
        /// 关联变量组是否显示
        /// </summary>
        [CollectionPointColumn("分组是否显示")]
        public bool GroupDisplay { get; set; } = true;

        /// <summary>
        /// Starts as an empty array rather than null, so a point created without readback
        /// references can be enumerated directly.
        /// </summary>
        [CollectionPointColumn("关联回读变量")]
        public RegisterWithAddress[] ReadbackPoint { get; set; } = Array.Empty<RegisterWithAddress>();
    }

    //(产品配置)
    internal class CollectionPoint2 : CollectionPoint
    {
        #region DeviceState

        /// <summary>
        /// 当前变量是否是设备状态点
        /// </summary>
        [CollectionPointColumn("设备状态点")]
        public bool StatusPoint { get; set; }

        /// <summary>
        /// 点状态关联的寄存器地址 若为空则直接关联当前点
        /// 在当前点为寄存器类型不生效
        /// </summary>
        [CollectionPointColumn("状态关联变量")]
        public RegisterWithAddress StatusPointAddress { get; set; }

        #endregion DeviceState

        /// <summary>
        /// 下限值
        /// </summary>
        [CollectionPointColumn("变量下限值")]
        public ValueThreshold LowerLimit { get; set; }

        /// <summary>
        /// 上限值
        /// </summary>
        [CollectionPointColumn("变量上限值")]
        public ValueThreshold UpperLimit { get; set; }

        /// <summary>
        /// 型号专用下限值
        /// </summary>
        [CollectionPointColumn("变量下限值（型号）")]
        public Dictionary<double, double> LowerLimitProduction { get; set; }

        /// <summary>
        /// 型号专用上限值
        /// </summary>
        [CollectionPointColumn("变量上限值（型号）")]
        public Dictionary<double, double> UpperLimitProduction { get; set; }

        /// <summary>
        /// 当前变量值的下限计算公式
        /// </summary>
        [CollectionPointColumn("下限公式")]
        public string LowerLimitFormula { get; set; }

        /// <summary>
        /// 当前变量值的上限计算公式
        /// </summary>
        [CollectionPointColumn("上限公式")]
        public string UpperLimitFormula { get; set; }

        /// <summary>
        /// 是否在平台显示
        /// </summary>
        [CollectionPointColumn("平台显示配置")]
        public bool PlatformDisplayConfig { get; set; }

        /// <summary>
        /// 页面显示配置
        /// </summary>
        [CollectionPointColumn("页面显示配置")]
        public string PageDisplayConfig { get; set; }
        /// <summary>
        /// True when PageDisplayConfig is null or contains the marker text. It is false only when a
        /// value is set without the marker, so an empty string hides the chart while a missing
        /// setting shows it.
        /// </summary>
        [BsonIgnore]
        public bool ChartDisplay => PageDisplayConfig?.Contains("上位机实时曲线") ?? true;

        /// <summary>
        /// 是否允许编辑
        /// </summary>
        [CollectionPointColumn("平台编辑配置")]
        public bool PlatformEditConfig { get; set; }

        /// <summary>
        /// 变量的备注
        /// </summary>
        [BsonIgnore]
        public string Remark => CoreLib.Wpf.ApplicationExtensions.GetCurrentLang(System.Windows.Application.Current) == "zh-Hans" ? RemarkZHCN : RemarkEN;
        /// <summary>
        /// 变量的备注
        /// </summary>
        [CollectionPointColumn("备注（中）（选填）")]
        public string RemarkZHCN { get; set; }

        /// <summary>
        /// 变量的备注
        /// </summary>
        [CollectionPointColumn("备注（英）（选填）")]
        public string RemarkEN { get; set; }
    }
}

/*
 * Extension and helper methods that turn spreadsheet-style text cells into typed properties on
 * collection points, and turn raw point values back into display text. A static constructor builds
 * one column-name-to-property map for each of the five point subclasses. AddField looks the target
 * property up in that map and converts the cell text first by rules for specific columns, then by
 * the property's type. The read side picks a code table (the value table, the bit table, or a
 * per-model table keyed by a model value), formats register doubles by the point's decimal
 * setting, and looks the result up to get Chinese and English text. The view-model helpers turn
 * the same tables into combo-box items ordered by each entry's OD field.
 */
using System;
using System.Collections.Immutable;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using CoreLib.Wpf;
using CoreLib.Wpf.Mvvm.Models;
using ValmeTor.Abstractions;
using ValmeTor.Internals;
using ValmeTor.Resources.Language;

namespace ValmeTor.Models;

internal static class CollectionPointExtension {

  static CollectionPointExtension() {
    // Only properties carrying exactly one CollectionPointColumnAttribute are mapped, keyed by
    // that attribute's Name. If two properties share a Name, ToDictionary throws, and this
    // surfaces as a type initialization failure on first use of the class. The other four maps are
    // built the same way.
    generalProperties = typeof(GeneralCollectionPoint).GetProperties().Where(i => i.GetCustomAttributes(typeof(CollectionPointColumnAttribute)).Count() == 1).ToDictionary(i => ((CollectionPointColumnAttribute)i.GetCustomAttributes(typeof(CollectionPointColumnAttribute)).First()).Name, i => i);
    playloadProperties = typeof(PlayloadCollectionPoint).GetProperties().Where(i => i.GetCustomAttributes(typeof(CollectionPointColumnAttribute)).Count() == 1).ToDictionary(i => ((CollectionPointColumnAttribute)i.GetCustomAttributes(typeof(CollectionPointColumnAttribute)).First()).Name, i => i);
    actionProperties = typeof(ActionCollectionPoint).GetProperties().Where(i => i.GetCustomAttributes(typeof(CollectionPointColumnAttribute)).Count() == 1).ToDictionary(i => ((CollectionPointColumnAttribute)i.GetCustomAttributes(typeof(CollectionPointColumnAttribute)).First()).Name, i => i);
    gridProperties = typeof(GridCollectionPoint).GetProperties().Where(i => i.GetCustomAttributes(typeof(CollectionPointColumnAttribute)).Count() == 1).ToDictionary(i => ((CollectionPointColumnAttribute)i.GetCustomAttributes(typeof(CollectionPointColumnAttribute)).First()).Name, i => i);
    batteryProperties = typeof(BatteryCollectionPoint).GetProperties().Where(i => i.GetCustomAttributes(typeof(CollectionPointColumnAttribute)).Count() == 1).ToDictionary(i => ((CollectionPointColumnAttribute)i.GetCustomAttributes(typeof(CollectionPointColumnAttribute)).First()).Name, i => i);
  }

  /// <summary>
  /// Sets one property of point from a single cell. A name with no mapped property is ignored. The
  /// named columns below are handled first and return early. Anything else falls through to the
  /// type-driven conversion at the end, which uses valueIndex instead of value when useValueIndex
  /// is true.
  /// </summary>
  public static void AddField<T>(this T point, string name, Boolean useValueIndex, Int32 valueIndex, String? value) where T : CollectionPoint, new() {
    PropertyInfo? prop;
    // The map is chosen by point's runtime type rather than by T, and any other subclass throws
    // NotSupportedException.
    var properties = point switch {
      GeneralCollectionPoint => generalProperties,
      PlayloadCollectionPoint => playloadProperties,
      ActionCollectionPoint => actionProperties,
      GridCollectionPoint => gridProperties,
      BatteryCollectionPoint => batteryProperties,
      _ => throw new NotSupportedException()
    };
    if (!properties.TryGetValue(name, out prop)) {
      return;
    }

    // The cell holds a one-based number that is stored zero-based, so "1" becomes 0 and "10"
    // becomes 9. An empty cell also gives 0, and non-numeric text makes Int32.Parse throw.
    if (name == "一级地址") {
      if (String.IsNullOrEmpty(value)) {
        prop.SetValue(point, (UInt16)0);
        return;
      }

      var newValue = Int32.Parse(value ?? throw new ArgumentNullException(nameof(value)));
      prop.SetValue(point, (UInt16)(newValue - 1));
      return;
    }

    if (name == "分组状态") {
      if (String.IsNullOrEmpty(value) || value == "不显示") {
        return;
      }

      // The leading digit run is a register reference: its first digit picks the register type,
      // and the rest is a one-based address. Example: "40001[3,5]" gives HoldingRegister, address
      // 0 and bits S=3, E=5, while "30010" gives InputRegister, address 9 and no bit range. A cell
      // not starting with a digit leaves the property unchanged.
      var regex = new Regex("^[0-9]+");
      var millions = regex.Match(value);
      if (millions?.Success == true) {
        var regex2 = new Regex("[0-9]+");
        var m = regex2.Matches(value.Substring(millions.Length));
        // A bit range needs exactly two numbers after the address; one, three or more leave B
        // null. A first digit other than 0, 1, 3 or 4 throws NotSupportedException.
        var result = new RegisterWithAddress {
          R = value[0] switch {
            '0' => RegisterType.Coil,
            '1' => RegisterType.Input,
            '3' => RegisterType.InputRegister,
            '4' => RegisterType.HoldingRegister,
            _ => throw new NotSupportedException()
          },
          A = (UInt16)(Int32.Parse(millions.Value.Substring(1)) - 1),
          B = m is null || m.Count != 2 ? null : new BitArrayDTO {
            S = UInt16.Parse(m[0].Value),
            E = UInt16.Parse(m[1].Value)
          }
        };
        prop.SetValue(point, result);
      }

      return;
    }

    if (name == "平台显示配置" || name == "平台编辑配置") {
      // True only when the text contains "上位机"; a null or empty cell gives false.
      prop.SetValue(point, value?.Contains("上位机") ?? false);
      return;
    }

    if (name == "关联回读变量") {
      if (String.IsNullOrEmpty(value)) {
        return;
      }

      // Each ';'-separated entry is parsed by the same register rules, and entries that do not
      // start with a digit are dropped. So "40001;10003" gives two references (HoldingRegister
      // address 0, Input address 2), and "40001;x" gives one.
      prop.SetValue(point, value?.Split(';').Select(i => {
        var regex = new Regex("^[0-9]+");
        var millions = regex.Match(i);
        if (millions?.Success == true) {
          var regex2 = new Regex("[0-9]+");
          var m = regex2.Matches(i.Substring(millions.Length));
          var result = new RegisterWithAddress {
            R = i[0] switch {
              '0' => RegisterType.Coil,
              '1' => RegisterType.Input,
              '3' => RegisterType.InputRegister,
              '4' => RegisterType.HoldingRegister,
              _ => throw new NotSupportedException()
            },
            A = (UInt16)(Int32.Parse(millions.Value.Substring(1)) - 1),
            B = m is null || m.Count != 2 ? null : new BitArrayDTO {
              S = UInt16.Parse(m[0].Value),
              E = UInt16.Parse(m[1].Value)
            }
          };
          return result;
        }

        return null;
      }).Where(i => i is not null).ToArray());
      return;
    }

    if (name == "状态关联变量") {
      if (String.IsNullOrEmpty(value)) {
        return;
      }

      // Same single-reference parsing as the 分组状态 column, except that no text is treated as a
      // marker to skip.
      var regex = new Regex("^[0-9]+");
      var millions = regex.Match(value);
      if (millions?.Success == true) {
        var regex2 = new Regex("[0-9]+");
        var m = regex2.Matches(value.Substring(millions.Length));
        var result = new RegisterWithAddress {
          R = value[0] switch {
            '0' => RegisterType.Coil,
            '1' => RegisterType.Input,
            '3' => RegisterType.InputRegister,
            '4' => RegisterType.HoldingRegister,
            _ => throw new NotSupportedException()
          },
          A = (UInt16)(Int32.Parse(millions.Value.Substring(1)) - 1),
          B = m is null || m.Count != 2 ? null : new BitArrayDTO {
            S = UInt16.Parse(m[0].Value),
            E = UInt16.Parse(m[1].Value)
          }
        };
        prop.SetValue(point, result);
      }

      return;
    }

    if (name == "数据格式（必填）") {
      // The cell must match one of these labels exactly, including spaces and half-width
      // parentheses. Any other text, including an empty cell, throws NotSupportedException.
      var dataType = value switch {
        "位" => DataType.DT_位,
        "多位" => DataType.DT_多位,
        "16位 无符号" => DataType.DT_16位_无符号,
        "16位 有符号" => DataType.DT_16位_有符号,
        "16位 BCD" => DataType.DT_16位_BCD,
        "32位 有符号(AB CD)" => DataType.DT_32位_有符号_AB_CD,
        "32位 有符号(CD AB)" => DataType.DT_32位_有符号_CD_AB,
        "32位 有符号(DC BA)" => DataType.DT_32位_有符号_DC_BA,
        "32位 无符号(AB CD)" => DataType.DT_32位_无符号_AB_CD,
        "32位 无符号(CD AB)" => DataType.DT_32位_无符号_CD_AB,
        "32位 无符号(DC BA)" => DataType.DT_32位_无符号_DC_BA,
        "32位 浮点数(AB CD)" => DataType.DT_32位_浮点数_AB_CD,
        "32位 浮点数(CD AB)" => DataType.DT_32位_浮点数_CD_AB,
        "32位 浮点数(DC BA)" => DataType.DT_32位_浮点数_DC_BA,
        "32位 BCD" => DataType.DT_32位_BCD,
        "64位 浮点数" => DataType.DT_64位_浮点数,
        "32位 时间戳" => DataType.DT_32位_时间戳,
        "30字节 定位型" => DataType.DT_30字节_定位型,
        "字符串" => DataType.DT_字符串,
        "16位 时分" => DataType.DT_16位时分,
        "48位 时分秒" => DataType.DT_48位时分秒,
        "48位 年月日时分秒" => DataType.DT_48位年月日时分秒,
        "48位 字符串(3寄存器长度)" => DataType.DT_48位字符串_3寄存器长度,
        "96位 字符串(6寄存器长度)" => DataType.DT_96位字符串_6寄存器长度,
        "128位 字符串(8寄存器长度)" => DataType.DT_128位字符串_8寄存器长度,
        "160位 字符串(10寄存器长度)" => DataType.DT_160位字符串_10寄存器长度,
        "192位 字符串(12寄存器长度)" => DataType.DT_192位字符串_12寄存器长度,
        "240位 字符串(15寄存器长度)" => DataType.DT_240位字符串_15寄存器长度,
        _ => throw new NotSupportedException()
      };
      prop.SetValue(point, dataType);
      return;
    }

    if (name == "对应枚举") {
      // Comma-separated integers, so "1,2,3" gives [1, 2, 3]. An empty cell stores an empty array
      // rather than leaving the property null, and a non-numeric piece throws.
      Int32[] vs = value switch {
        null or "" => [],
        var _ => value.Split(',').Select(i => Int32.Parse(i)).ToArray()
      };
      prop.SetValue(point, vs);
      return;
    }

    if (name == "读写方式（必填）") {
      // Read-write combines both flags; unknown or empty text throws.
      var rwRole = value switch {
        "读写" => RWRole.Read | RWRole.Write,
        "只读" => RWRole.Read,
        "只写" => RWRole.Write,
        _ => throw new NotSupportedException()
      };
      prop.SetValue(point, rwRole);
      return;
    }

    if (name == "变量下限值" || name == "变量上限值") {
      if (String.IsNullOrEmpty(value)) {
        prop.SetValue(point, null);
        return;
      }

      // Bracketed text is stored with a first argument of 1 and bare text with 0. So "[12.5]"
      // gives ValueThreshold(1, 12.5) and "12.5" gives ValueThreshold(0, 12.5).
      if (value.StartsWith('[')) {
        prop.SetValue(point, new ValueThreshold(1, Double.Parse(value.Trim('[', ']'))));
      }
      else {
        prop.SetValue(point, new ValueThreshold(0, Double.Parse(value)));
      }

      return;
    }

    if (name == "变量下限值（型号）" || name == "变量上限值（型号）") {
      if (String.IsNullOrEmpty(value)) {
        // An empty cell stores an empty dictionary, not null.
        prop.SetValue(point, new Dictionary<Double, Double>());
        return;
      }

      // Parses ';'-separated "key:value" pairs, e.g. "1:10;2:20" gives {1→10, 2→20}, sorted by key
      // before the dictionary is built. A repeated key makes ToDictionary throw, and an entry
      // without ':' throws IndexOutOfRangeException.
      var model = value
        .Split(';')
        .Select(i => i.Split(':'))
        .Select(i => (Double.Parse(i[0]), Double.Parse(i[1])))
        .OrderBy(i => i.Item1)
        .ToDictionary(i => i.Item1, i => i.Item2);
      prop.SetValue(point, model);
      return;
    }

    if (name == "电池逻辑选择模式") {
      // Matched on exact text; unknown or empty text throws NotSupportedException.
      var result = value switch {
        "电压等级和电池类型只读标准处理机制" => BatteryMode.电压等级和电池类型只读标准处理机制,
        "电压等级只读电池类型可读写标准处理机制" => BatteryMode.电压等级只读电池类型可写处理机制,
        "不支持锂电类型无默认值标准处理机制" => BatteryMode.不支持锂电类型无默认值标准处理机制,
        "不支持锂电类型有默认值标准处理机制" => BatteryMode.不支持锂电类型有默认值标准处理机制,
        "支持锂电类型无默认值标准处理机制" => BatteryMode.支持锂电类型无默认值标准处理机制,
        "支持锂电类型有默认值标准处理机制(协议不支持)" => BatteryMode.支持锂电类型有默认值标准处理机制_协议不支持,
        "支持锂电类型有默认值标准处理机制(协议支持)" => BatteryMode.支持锂电类型有默认值标准处理机制_协议支持,
        "无额定电压等级无默认值处理机制" => BatteryMode.无额定电压等级无默认值处理机制,
        _ => throw new NotSupportedException()
      };
      prop.SetValue(point, result);
      return;
    }

    // && binds tighter than ||, so the ActionCollectionPoint check applies only to 按钮状态判断. 上位机首页显示
    // and 显示 take this single-flag path for every T. Only "是" gives true; any other text,
    // including empty, gives false.
    if (name == "按钮状态判断" && typeof(T) == typeof(ActionCollectionPoint) || name == "上位机首页显示" || name == "显示") {
      var isSet = value switch {
        "是" => true,
        "否" => false,
        _ => false
      };
      prop.SetValue(point, isSet);
      return;
    }

    if (name == "型号上下限（翻译配置）") {
      if (!String.IsNullOrEmpty(value)) {
        // The format is "model:entries;model:entries", where the entries are comma-separated
        // code/text/text triples. Example: "5:0/a/b,1/c/d" maps key "5" to a production built from
        // {"0"→ValueDescription("a","b",0), "1"→ValueDescription("c","d",1)} and outer position 0.
        // Model keys stay raw text, so they must match the formatted model value used by
        // GetDescription2 and the view-model methods.
        var vd = value
          .Split(';')
          .Select((e, i) => (e.Split(':'), i))
          .ToDictionary(
            i => i.Item1[0], 
            i => new ValueDescriptionProduction(
              i.Item1[1].Split(',')
                .Select((e, a) => (e.Split('/'), a))
                .ToDictionary(
                  b => b.Item1[0],
                  c => new ValueDescription(c.Item1[1], c.Item1[2], c.Item2)
                ),
              i.Item2
            )
          );
        prop.SetValue(point, vd);
      }

      return;
    }

    if (name == "参数类型") {
      // Unknown or empty text throws NotSupportedException.
      var paramType = value switch {
        "常规参数" => ArgsType.Normal,
        "录入型参数" => ArgsType.Input,
        "计算型参数" => ArgsType.Calculate,
        _ => throw new NotSupportedException()
      };
      prop.SetValue(point, paramType);
      return;
    }

    if (name == "引用参数") {
      // Stored as the raw ';'-separated pieces; an empty cell leaves the property unchanged.
      if (!String.IsNullOrEmpty(value)) {
        prop.SetValue(point, value.Split(';'));
      }

      return;
    }

    // These columns take this path only when T is GeneralCollectionPoint; for any other T they
    // fall through to the type-driven conversion below.
    if (
      name == "动作名称（中）" && typeof(T) == typeof(GeneralCollectionPoint) ||
      name == "动作名称（英）" && typeof(T) == typeof(GeneralCollectionPoint) ||
      name == "动作名称图标" && typeof(T) == typeof(GeneralCollectionPoint) ||
      name == "动作备注（中）" && typeof(T) == typeof(GeneralCollectionPoint) ||
      name == "动作备注（英）" && typeof(T) == typeof(GeneralCollectionPoint)
    ) {
      if (!String.IsNullOrEmpty(value)) {
        prop.SetValue(point, value.Split(';').ToArray());
      }

      return;
    }

    if (
      name == "是否显示" || name == "上位机首页显示（动作）" ||
      (name == "按钮状态判断" && typeof(T) == typeof(GeneralCollectionPoint))
    ) {
      if (!String.IsNullOrEmpty(value)) {
        // Each ';'-separated piece becomes a flag, "是" true and anything else false, so "是;否;是"
        // gives [true, false, true].
        var result = value.Split(';').Select(i => i switch {
          "是" => true,
          "否" => false,
          _ => false
        }).ToArray();
        prop.SetValue(point, result);
      }

      return;
    }

    if (name == "动作指令" && typeof(T) == typeof(GeneralCollectionPoint) || name == "动作名称排序" && typeof(T) == typeof(GeneralCollectionPoint)) {
      if (!String.IsNullOrEmpty(value)) {
        // Double.Parse uses the current culture, so "1;2.5" gives [1, 2.5] where '.' is the
        // decimal separator; a non-numeric piece throws.
        var result = value.Split(';').Select(i => Double.Parse(i)).ToArray();
        prop.SetValue(point, result);
      }

      return;
    }

    // Index path, keyed on the property type. For Boolean, 0 is true and anything else false; for
    // Boolean?, -1 is also allowed and gives null. For a GeneralCollectionPoint, PointType maps 0,
    // 1 and 2 and throws on any other index. The other four subclasses get their fixed PointType
    // whatever the index.
    if (useValueIndex) {
      if (prop.PropertyType == typeof(Boolean)) {
        prop.SetValue(point, valueIndex switch {
          0 => true,
          1 => false,
          _ => false
        });
      }
      else if (prop.PropertyType == typeof(Boolean?)) {
        prop.SetValue(point, valueIndex switch {
          -1 => null,
          0 => true,
          1 => false,
          _ => false
        });
      }
      else if (prop.PropertyType == typeof(PointType) && point is GeneralCollectionPoint) {
        prop.SetValue(point, valueIndex switch {
          0 => PointType.General,
          1 => PointType.MultiPointDelivery,
          2 => PointType.Info,
          _ => throw new NotSupportedException()
        });
      }
      else if (prop.PropertyType == typeof(PointType) && point is PlayloadCollectionPoint) {
        prop.SetValue(point, PointType.Playload);
      }
      else if (prop.PropertyType == typeof(PointType) && point is ActionCollectionPoint) {
        prop.SetValue(point, PointType.Action);
      }
      else if (prop.PropertyType == typeof(PointType) && point is GridCollectionPoint) {
        prop.SetValue(point, PointType.Grid);
      }
      else if (prop.PropertyType == typeof(PointType) && point is BatteryCollectionPoint) {
        prop.SetValue(point, PointType.Battery);
      }
      else {
        // Any other property receives the raw Int32, and reflection throws ArgumentException if
        // the property cannot hold one.
        prop.SetValue(point, valueIndex);
      }
    }
    else {
      // Text path, keyed on the property type. UInt16 needs a value: null throws
      // ArgumentNullException and empty text fails to parse. UInt16? and Double? map empty text to
      // null, Double falls back to 0 on unparsable text, and Boolean is true only for "1".
      if (prop.PropertyType == typeof(String)) {
        prop.SetValue(point, value);
      }
      else if (prop.PropertyType == typeof(UInt16)) {
        prop.SetValue(point, UInt16.Parse(value ?? throw new ArgumentNullException(nameof(value))));
      }
      else if (prop.PropertyType == typeof(UInt16?)) {
        prop.SetValue(point, String.IsNullOrEmpty(value) ? null : UInt16.Parse(value));
      }
      else if (prop.PropertyType == typeof(Double)) {
        prop.SetValue(point, Double.TryParse(value, out var result) ? result : 0);
      }
      else if (prop.PropertyType == typeof(String[])) {
        if (!String.IsNullOrEmpty(value)) {
          prop.SetValue(point, value.Split(';').ToArray());
        }
      }
      else if (prop.PropertyType == typeof(BitArrayDTO)) {
        if (!String.IsNullOrEmpty(value)) {
          // A bit range written as "start,end", e.g. "3,5" gives S=3, E=5.
          var v = value.Split(',');
          prop.SetValue(point, new BitArrayDTO { S = UInt16.Parse(v[0]), E = UInt16.Parse(v[1]) });
        }
      }
      else if (prop.PropertyType == typeof(Dictionary<String, ValueDescription>)) {
        if (!String.IsNullOrEmpty(value)) {
          // Entries are code:text:text with an optional fourth number; the third constructor
          // argument is that number when present, otherwise the entry's position. Example:
          // "0:x:y;1:p:q:5" gives code "0" with 0 and code "1" with 5. A repeated code makes
          // ToDictionary throw.
          var vd = value
            .Split(';')
            .Select((e, i) => (e.Split(':'), i))
            .ToDictionary(
              i => i.Item1[0],
              i => new ValueDescription(
                i.Item1[1],
                i.Item1[2],
                i.Item1.Length == 4 ? Double.Parse(i.Item1[3]) : i.Item2
              )
            );
          prop.SetValue(point, vd);
        }
      }
      else if (prop.PropertyType == typeof(Double?)) {
        prop.SetValue(point, String.IsNullOrEmpty(value) ? null : Double.Parse(value));
      }
      else if (prop.PropertyType == typeof(Boolean)) {
        prop.SetValue(point, !String.IsNullOrEmpty(value) && value == "1");
      }
      else {
        // Property types not listed above throw, so a new column type needs its own branch.
        throw new NotSupportedException();
      }
    }
  }

  /// <summary>
  /// 是否有码值表示
  /// </summary>
  /// <param name="point"></param>
  /// <returns></returns>
  public static Boolean HasDescription(this CollectionPoint point) {
    // True when any of the three tables is set, whatever the DataType; ToHomeControalType relies
    // on this.
    return point.ValueDescriptionProduction is not null
      || point.ValueDescription is not null
      || point.BitArrayDescription2 is not null;
  }

  /// <summary>
  /// 值的显示值
  /// </summary>
  /// <param name="valueDescription"></param>
  /// <param name="value"></param>
  /// <returns></returns>
  public static (Object? value, String? ch, String? en)? GetValueDescription(Dictionary<String, ValueDescription>? valueDescription, Object? value) {
    // Looks up the string form of value as a code. Booleans print as "True"/"False", so when that
    // misses they are retried as "1"/"0". With a table but no match, the value's own text is
    // returned for both languages. With no table, both texts are null and callers fall back to the
    // value.
    if (value is null) {
      return (null, null, null);
    }

    if (valueDescription is null) {
      return (value, null, null);
    }

    try {
      var k = value.ToString() ?? throw new NullReferenceException();
      if (valueDescription.TryGetValue(k, out var v)) {
        return (value, v.CH, v.EN);
      }
      else if (value is Boolean) {
        if (valueDescription.TryGetValue(((Boolean)value ? 1 : 0).ToString(), out var v2)) {
          return (value, v2.CH, v2.EN);
        }
      }

      return (value, value.ToString(), value.ToString());
    }
    catch (Exception) {

      // default here is a null nullable tuple, not a tuple of nulls.
      return default;
    }
  }

  public static ComboxItemViewModel<String>[]? GetDescriptionViewModel(Dictionary<String, ValueDescription>? valueDescription) {
    if (valueDescription is null) {
      return null;
    }

    // The code becomes the item value, and items are sorted by each entry's OD field.
    return valueDescription
      .OrderBy(i => i.Value.OD)
      .Select(i => new ComboxItemViewModel<String>(i.Key, i.Value.CH, i.Value.EN))
      .ToArray();
  }

  /// <summary>
  /// 值的显示值
  /// </summary>
  /// <param name="bitArrayDescription2"></param>
  /// <param name="value"></param>
  /// <returns></returns>
  public static (Object? value, String? ch, String? en)? GetBitArrayDescription2(Dictionary<String, ValueDescription>? bitArrayDescription2, Object? value) {
    // Same lookup rules as GetValueDescription, applied to the table that DT_多位 points use.
    if (value is null) {
      return (null, null, null);
    }

    if (bitArrayDescription2 is null) {
      return (value, null, null);
    }

    try {
      var k = value.ToString() ?? throw new NullReferenceException();
      if (bitArrayDescription2.TryGetValue(k, out var v)) {
        return (value, v.CH, v.EN);
      }
      else if (value is Boolean) {
        if (bitArrayDescription2.TryGetValue(((Boolean)value ? 1 : 0).ToString(), out var v2)) {
          return (value, v2.CH, v2.EN);
        }
      }

      return (value, value.ToString(), value.ToString());
    }
    catch (Exception) {

      return default;
    }
  }

  public static ComboxItemViewModel<String>[]? GetBitArrayDescriptionViewModel(this Dictionary<String, ValueDescription>? bitArrayDescription2) {
    if (bitArrayDescription2 is null) {
      return null;
    }

    return bitArrayDescription2
      .OrderBy(i => i.Value.OD)
      .Select(i => new ComboxItemViewModel<String>(i.Key, i.Value.CH, i.Value.EN))
      .ToArray();
  }

  /// <summary>
  /// Reverse lookup: finds the code whose English text (lang "en") or Chinese text (any other lang)
  /// equals value, using the table GetDescription picks. With no table, the result is null; with no
  /// match, FirstOrDefault yields a default pair whose Key is null. In both cases the input text is
  /// returned unchanged.
  /// </summary>
  public static String? GetValueByDescription(this CollectionPoint point, String? value, String lang) {
    var dict = point.GetDescription();
    var obj = lang switch {
      "en" => dict?.FirstOrDefault(i => i.Value.EN == value) is { } i ? i.Key : null,
      _ => dict?.FirstOrDefault(i => i.Value.CH == value) is { } _i && _i.Value is { } __i ? _i.Key : null,
    };
    return obj ?? value;
  }

  /// <summary>
  /// 获取值转译配置
  /// </summary>
  /// <param name="point"></param>
  /// <returns></returns>
  public static Dictionary<String, ValueDescription>? GetDescription(this CollectionPoint point) {
    // Bit-field points use the bit table. Every other data type uses the plain value table, even
    // when only a per-model table is set.
    if (point.DataType == DataType.DT_多位) {
      return point.BitArrayDescription2;
    }

    return point.ValueDescription;
  }

  /// <summary>
  /// 获取值转译配置
  /// </summary>
  /// <param name="point"></param>
  /// <returns></returns>
  public static Dictionary<String, ValueDescription>? GetDescription2(this CollectionPoint point, Double? productValue) {
    // productValue becomes a key through default formatting under the current culture, so 3.0
    // looks up "3" and 2.5 looks up "2.5" where '.' is the decimal separator. Without a matching
    // model, the choice falls back to the same rule as GetDescription.
    if (productValue is not null && point.ValueDescriptionProduction is { } && point.ValueDescriptionProduction.Any()) {
      if (point.ValueDescriptionProduction.TryGetValue($"{productValue.Value}", out var v)) {
        return v.VAL;
      }
    }

    if (point.DataType == DataType.DT_多位) {
      return point.BitArrayDescription2;
    }

    return point.ValueDescription;
  }

  public static (Object? value, String? ch, String? en)? GetDisplayValue(this CollectionPoint point, Object? value) {
    return GetDisplayValue(point.RegisterType, point.DataType, point.Decimals, point.ValueDescription, point.BitArrayDescription2, value);
  }

  public static (Object? value, String? ch, String? en)? GetDisplayValue(RegisterType registerType, DataType dataType, Decimals decimals, Dictionary<String, ValueDescription>? valueDescription, Dictionary<String, ValueDescription>? bitArrayDescription2, Object? value) {
    // For a Double from an input or holding register, the value is replaced by text in the point's
    // decimal format before lookup, so 3.0 with Decimals.Zero becomes "3" and can match code "3".
    // A zero, including a negative zero since -0.0 == 0, is replaced by the format string itself,
    // e.g. "0.00" for Decimals.Two. Other types and register kinds are looked up as they are.
    if (value is Double) {
      if (registerType == RegisterType.InputRegister || registerType == RegisterType.HoldingRegister) {
        var v = (Double)value;
        value = v == 0
          ? DecimalsToFormatString(decimals)
          : v.ToString(DecimalsToFormatString(decimals));
      }
    }

    if (dataType == DataType.DT_多位) {
      return GetBitArrayDescription2(bitArrayDescription2, value);
    }

    return GetValueDescription(valueDescription, value);
  }

  public static ComboxItemViewModel<String>[]? GetDisplayValueViewModel(this CollectionPoint point) {
    return GetDisplayValueViewModel(point.DataType, point.ValueDescription, point.BitArrayDescription2);
  }

  /// <summary>
  /// Reads the station's ModelLimitations point for id and uses its current value as the model key.
  /// On a match, the model's table is passed as both the value table and the bit table, so either
  /// data type path uses it. Otherwise the point's own tables are used.
  /// </summary>
  public static async Task<ComboxItemViewModel<String>[]?> GetDisplayValueViewModel2Async(this CollectionPoint point, Guid id, RealTimeDataCenter realTimeDataCenter, IStationManager stationManager, PointManager pointManager) {
    if (point.ValueDescriptionProduction is not null) {
      var modelLimitations = await StationManagerExtensions.ReadOne(id, i => i.PointId == "ModelLimitations", realTimeDataCenter, pointManager, stationManager);
      if (modelLimitations is not null) {
        if (point.ValueDescriptionProduction.TryGetValue($"{modelLimitations.Value}", out var v)) {
          return GetDisplayValueViewModel(point.DataType, v.VAL, v.VAL);
        }
      }
    }

    return GetDisplayValueViewModel(point.DataType, point.ValueDescription, point.BitArrayDescription2);
  }

  public static ComboxItemViewModel<String>[]? GetDisplayValueViewModel2(this CollectionPoint point, Double? productValue) {
    // Same selection as the async variant, with the model value supplied by the caller; a null
    // productValue skips the per-model table.
    if (point.ValueDescriptionProduction is not null && productValue is not null) {
      if (point.ValueDescriptionProduction.TryGetValue($"{productValue.Value}", out var v)) {
        return GetDisplayValueViewModel(point.DataType, v.VAL, v.VAL);
      }
    }

    return GetDisplayValueViewModel(point.DataType, point.ValueDescription, point.BitArrayDescription2);
  }

  public static ComboxItemViewModel<String>[]? GetDisplayValueViewModel(DataType dataType, Dictionary<String, ValueDescription>? valueDescription, Dictionary<String, ValueDescription>? bitArrayDescription2) {
    if (dataType == DataType.DT_多位) {
      return GetBitArrayDescriptionViewModel(bitArrayDescription2);
    }

    return GetDescriptionViewModel(valueDescription);
  }

  /// <summary>
  /// Maps the decimal setting to a custom numeric format with that many fractional digits; any
  /// value outside Zero through Four formats as a whole number.
  /// </summary>
  public static String DecimalsToFormatString(this Decimals decimals) {
    return decimals switch {
      Decimals.Zero => "0",
      Decimals.One => "0.0",
      Decimals.Two => "0.00",
      Decimals.Three => "0.000",
      Decimals.Four => "0.0000",
      _ => "0"
    };
  }

  public static String GetFormatString(this CollectionPoint point) {
    return DecimalsToFormatString(point.Decimals);
  }

  /// <summary>
  /// Filled once by the static constructor and only read afterwards, by AddField.
  /// </summary>
  static Dictionary<String, PropertyInfo> generalProperties;
  static Dictionary<String, PropertyInfo> playloadProperties;
  static Dictionary<String, PropertyInfo> actionProperties;
  static Dictionary<String, PropertyInfo> gridProperties;
  static Dictionary<String, PropertyInfo> batteryProperties;

  /// <summary>
  /// 将各类码值翻译表转换成主页的类型
  /// </summary>
  /// <param name="hasDescription"></param>
  /// <param name="dataType"></param>
  /// <returns></returns>
  public static Int32 ToHomeControalType(Boolean hasDescription, DataType dataType) {
    // Returns 101 only for single-bit data types (DT_位 or one of the eight byte-bit types) with no
    // code table. Any point with a table, any DT_多位 point and any other type gets -1.
    if (hasDescription || dataType == DataType.DT_多位) {
      return -1;
    }

    if (dataType == DataType.DT_位 || dataType == DataType.DT_EXT_Byte_Bit_0 || dataType == DataType.DT_EXT_Byte_Bit_1 || dataType == DataType.DT_EXT_Byte_Bit_2 || dataType == DataType.DT_EXT_Byte_Bit_3 || dataType == DataType.DT_EXT_Byte_Bit_4 || dataType == DataType.DT_EXT_Byte_Bit_5 || dataType == DataType.DT_EXT_Byte_Bit_6 || dataType == DataType.DT_EXT_Byte_Bit_7) {
      return 101;
    }

    return -1;
  }

  /// <inheritdoc cref="ToHomeControalType(Boolean, DataType)"/>
  public static Int32 ToHomeControalType(this CollectionPoint point) {
    return ToHomeControalType(HasDescription(point), point.DataType);
  }

  public static ImmutableList<CollectionPoint> ConcatAllPoints(this IReadOnlyList<GeneralCollectionPoint> generals, IReadOnlyList<PlayloadCollectionPoint> payloads, IReadOnlyList<ActionCollectionPoint> actions, IReadOnlyList<GridCollectionPoint> grids, IReadOnlyList<BatteryCollectionPoint> batteries) {
    // The result lists generals first, then payloads, actions, grids and batteries, each in its
    // input order.
    return generals
      .Cast<CollectionPoint>()
      .Concat(payloads.Cast<CollectionPoint>())
      .Concat(actions.Cast<CollectionPoint>())
      .Concat(grids.Cast<CollectionPoint>())
      .Concat(batteries.Cast<CollectionPoint>())
      .ToImmutableList();
  }

  /// <summary>
  /// Builds the final text for one value. actualDataType overrides the point's DataType unless it
  /// is DT_NONE. For the three time types, dataI must already be a TimeOnly or DateTime and is
  /// formatted with the resource format strings. The point's Unit is appended, and a null value
  /// shows as "--" followed by the unit.
  /// </summary>
  public static String? GetDisplayValueString(this CollectionPoint point, Object? data, DataType actualDataType) {
    var result = GetDisplayValue(point, data);
    var (dataI, chI, enI) = result!.Value;
    if (dataI is not null) {
      if (actualDataType == DataType.DT_NONE) {
        actualDataType = point.DataType;
      }

      if (actualDataType == DataType.DT_16位时分) {
        var v = (TimeOnly)dataI;
        dataI = v.ToString(Resources.Language.Resources.Format_TimeOnly_HS);
      }

      if (actualDataType == DataType.DT_48位时分秒) {
        var v = (TimeOnly)dataI;
        dataI = v.ToString(Resources.Language.Resources.Format_TimeOnly);
      }

      if (actualDataType == DataType.DT_48位年月日时分秒) {
        var v = (DateTime)dataI;
        dataI = v.ToString(Resources.Language.Resources.Format_DateTime);
      }

      // "en" picks the English text, and "zh-Hans" or any other language the Chinese text. When
      // that text is null, the value itself is shown.
      string? c = Application.Current.GetCurrentLang() switch {
        "en" => enI,
        "zh-Hans" => chI,
        _ => chI
      };
      return $"{c ?? dataI}{point.Unit}";
    }
    else {
      return "--" + point.Unit;
    }
  }
}

/*
 * Turns raw point readings into what the UI shows in PointCell objects, and clears and reads those
 * cells. ReadCore2 and ReadCore2ToString follow the same path: they read the data and its actual
 * type, then inside App.Current.Invoke refresh the cell's value descriptions from productValue and
 * branch on three groups of data types. ReadCore2 writes the result into the cell, while
 * ReadCore2ToString leaves Value and ValueText alone and returns display text, with descriptions
 * swapped for their captions and time values formatted. The remaining helpers clear cells, read a
 * cell value by key, and test point ids against two fixed sets.
 */
using CoreLib.Wpf;
using ValmeTor.Internals;
using ValmeTor.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValmeTor.ViewModels.Extension;

internal static partial class PointsViewModelExtensions
{
    /// <summary>
    /// Only entries whose keys begin with "current_" or "info_" are cleared; all other cells keep
    /// their Value and ValueText.
    /// </summary>
    public static void CleanValues(this Dictionary<string, PointCell> cellDict) {
        App.Current.Invoke(()=> { 
        foreach(var v in cellDict) {
            if(v.Key.StartsWith("current_") || v.Key.StartsWith("info_")) {
                v.Value.Value = null;
                v.Value.ValueText = null;
            }
        }
        });
    }
    public static void CleanValue(this PointCell cell) {
        App.Current.Invoke(() => {
            cell.Value = null;
            cell.ValueText = null;
        });
    }
    /// <summary>
    /// Writes the reading into cell.Value and, when a described value has no matching description,
    /// into cell.ValueText. A matching description leaves ValueText unchanged.
    /// </summary>
    public static void ReadCore2(this RawPointData rdata, CollectionPoint2 point, PointCell cell, double? productValue) {
        // GetData runs before the Invoke, and its reported actualDataType, not point.DataType,
        // picks the branch below.
        object data = rdata.GetData(out var actualDataType);
        App.Current.Invoke( () => {

            // The description list is replaced only when productValue is given and the point
            // returns a non-null set. Otherwise the previous list stays and is used by the Id
            // lookups below. The comparer keys items by Id.
            if (productValue != null) {
                cell.ValueDescriptions?.Select((i) => i.Id);
                CoreLib.Wpf.Mvvm.Models.ComboxItemViewModel<string>[] ds = point.GetDisplayValueViewModel2(productValue);
                ds?.Select((i) => i.Id);
                if (ds != null) {
                    cell.ValueDescriptions = new CoreLib.Wpf.ComponentModel.CacheableList<CoreLib.Wpf.Mvvm.Models.ComboxItemViewModel<string>>(ds, new CoreLib.Wpf.ComponentModel.SimpleKeyIEqualityComparer<CoreLib.Wpf.Mvvm.Models.ComboxItemViewModel<string>, string>((i) => i.Id));

                }
            }

            // The bit-type group: DT_位 and the eight DT_EXT_Byte_Bit_n types.
            if (actualDataType == ValmeTor.Models.DataType.DT_位
                || actualDataType == DataType.DT_EXT_Byte_Bit_0
                || actualDataType == DataType.DT_EXT_Byte_Bit_1
                || actualDataType == DataType.DT_EXT_Byte_Bit_2
                || actualDataType == DataType.DT_EXT_Byte_Bit_3
                || actualDataType == DataType.DT_EXT_Byte_Bit_4
                || actualDataType == DataType.DT_EXT_Byte_Bit_5
                || actualDataType == DataType.DT_EXT_Byte_Bit_6
                || actualDataType == DataType.DT_EXT_Byte_Bit_7) {
                if (point.HasDescription()) {
                    // The cast assumes a bool here and throws otherwise. true becomes "1", and
                    // that Id is then looked up among the descriptions.
                    cell.Value = (bool)data ? "1" : "0";
                    var item = cell.ValueDescriptions.Count(i => i.Id.Equals(cell.Value.ToString()));
                    // With no description whose Id equals the value text, ValueText shows that raw
                    // text, e.g. "0" when no description has Id "0".
                    if (item == 0) {
                        cell.ValueText = cell.Value.ToString();
                    }
                }
                else {
                    cell.Value = data;
                }
            }
            else if (actualDataType == DataType.DT_16位时分
                || actualDataType == DataType.DT_48位时分秒
                || actualDataType == DataType.DT_48位年月日时分秒) {
                // Time-type values are stored as the objects GetData returned, without formatting.
                cell.Value = data;
            }
            else {
                if (point.HasDescription()) {
                    cell.Value = data.ToString() ?? "--";
                    var item = cell.ValueDescriptions.Count(i => i.Id.Equals(cell.Value.ToString()));
                    if (item == 0) {
                        cell.ValueText = cell.Value.ToString();
                    }
                }
                else {
                    // Without descriptions, the point maps the data to a value plus two captions.
                    // The caption for the current language wins, then the value's text, then "--".
                    var (value, caption_zhHans, caption_enUS) = point.GetDisplayValue(data).Value;
                    if (App.Current.GetCurrentLang() == "zh-Hans") {
                        cell.Value = caption_zhHans ?? value?.ToString() ?? "--";
                    }
                    else {
                        cell.Value = caption_enUS ?? value?.ToString() ?? "--";
                    }
                }
            }
        });
    }
    /// <summary>
    /// Computes the same display choice as ReadCore2 but returns it as a string. The cell is
    /// touched only to refresh ValueDescriptions.
    /// </summary>
    public static string ReadCore2ToString(this RawPointData rdata, CollectionPoint2 point, PointCell cell, double? productValue) {

        object data = rdata.GetData(out var actualDataType);
        var obj = App.Current.Invoke(()=> {
            if (productValue != null) {
                cell.ValueDescriptions?.Select((i) => i.Id);
                var ds = point.GetDisplayValueViewModel2(productValue);
                ds?.Select((i) => i.Id);
                if (ds != null) {
                    cell.ValueDescriptions = new CoreLib.Wpf.ComponentModel.CacheableList<CoreLib.Wpf.Mvvm.Models.ComboxItemViewModel<string>>(ds, new CoreLib.Wpf.ComponentModel.SimpleKeyIEqualityComparer<CoreLib.Wpf.Mvvm.Models.ComboxItemViewModel<string>, string>((i) => i.Id));

                }
            }

            if (actualDataType == ValmeTor.Models.DataType.DT_位
                || actualDataType == DataType.DT_EXT_Byte_Bit_0
                || actualDataType == DataType.DT_EXT_Byte_Bit_1
                || actualDataType == DataType.DT_EXT_Byte_Bit_2
                || actualDataType == DataType.DT_EXT_Byte_Bit_3
                || actualDataType == DataType.DT_EXT_Byte_Bit_4
                || actualDataType == DataType.DT_EXT_Byte_Bit_5
                || actualDataType == DataType.DT_EXT_Byte_Bit_6
                || actualDataType == DataType.DT_EXT_Byte_Bit_7) {
                // Bools are turned into "1"/"0" so they can match description Ids. Any other
                // object is passed on unchanged.
                if (data is bool) {
                    data = (bool)data ? "1" : "0";
                }
                if (point.HasDescription()) {
                    // A matching Id is swapped for its Caption, e.g. data "1" with a description
                    // {Id "1", Caption "On"} returns "On". Without a match the raw text is
                    // returned.
                    if (cell.ValueDescriptions.Count(i => i.Id.Equals(data.ToString())) > 0) {
                        data = cell.ValueDescriptions.First(i => i.Id == data.ToString()).Caption;
                        return data;
                    }
                    else {
                        return data;
                    }
                }
                else {
                    return data;
                }
            }
            else if (actualDataType == DataType.DT_16位时分
                || actualDataType == DataType.DT_48位时分秒
                || actualDataType == DataType.DT_48位年月日时分秒) {
                // Formatting checks point.DataType, not actualDataType. If the two differ, the raw
                // object is returned and only ToString is applied at the end.
                if (point.DataType == DataType.DT_16位时分) {
                    // The casts assume GetData returned TimeOnly for these types and DateTime for
                    // the date-time type; any other object throws here.
                    var temp = (TimeOnly)data;
                    data = temp.ToString(Resources.Language.Resources.Format_TimeOnly_HS);
                }
                if (point.DataType == DataType.DT_48位时分秒) {
                    var temp = (TimeOnly)data;
                    data = temp.ToString(Resources.Language.Resources.Format_TimeOnly);
                }
                if (point.DataType == DataType.DT_48位年月日时分秒) {
                    var temp = (DateTime)data;
                    data = temp.ToString(Resources.Language.Resources.Format_DateTime);
                }

                return data;
            }
            else {
                if (point.HasDescription()) {
                    data = data.ToString() ?? "--";
                    if (cell.ValueDescriptions.Count(i => i.Id.Equals(data.ToString())) > 0) {
                        data = cell.ValueDescriptions.First(i => i.Id == data.ToString()).Caption;
                        return data;
                    }
                    else {
                        return data;
                    }
                }
                else {
                    // Returns the same language-based caption fallback that ReadCore2 stores in
                    // cell.Value.
                    var (value, caption_zhHans, caption_enUS) = point.GetDisplayValue(data).Value;
                    if (App.Current.GetCurrentLang() == "zh-Hans") {
                        return caption_zhHans ?? value?.ToString() ?? "--";
                    }
                    else {
                        return caption_enUS ?? value?.ToString() ?? "--";
                    }
                }
            }
        });
        // A null result from the Invoke becomes "--"; any other object is converted with ToString.
        return obj?.ToString() ?? "--";

    }
    /// <summary>
    /// Returns a cell's Value with bools mapped to 0 or 1, so callers get numbers for bit points. A
    /// missing key throws KeyNotFoundException carrying the key.
    /// </summary>
    public static object? GetValueFromCellDict(this Dictionary<string, PointCell> cellDict, string key) {
        if (cellDict.TryGetValue(key, out var value)) {
            if (value.Value is bool) {
                return (bool)value.Value == false ? 0 : 1;
            }
            return value.Value;
        }
        else {
            throw new KeyNotFoundException(key);
        }
    }
    
    /// <summary>
    /// Exact, case-sensitive match against fourteen ids. A null pointId returns false.
    /// </summary>
    public static bool IsInNonLithiumBatteryPoints(this string pointId) {
        return "VLEVEL".Equals(pointId)
            || "VTYPE".Equals(pointId)
            || "OVD".Equals(pointId)
            || "CLV".Equals(pointId)
            || "OVR".Equals(pointId)
            || "ECV".Equals(pointId)
            || "BCV".Equals(pointId)
            || "FCV".Equals(pointId)
            || "BVR".Equals(pointId)
            || "LVR".Equals(pointId)
            || "UVR".Equals(pointId)
            || "UVW".Equals(pointId)
            || "LVD".Equals(pointId)
            || "DLV".Equals(pointId);
            
    }
    /// <summary>
    /// The same fourteen ids plus "tempcmpcoe" and "sysdeviceparareservel", so every id accepted by
    /// IsInNonLithiumBatteryPoints is also accepted here.
    /// </summary>
    public static bool IsInLithiumBatteryPoints(this string pointId) {
        return "VLEVEL".Equals(pointId)
            || "VTYPE".Equals(pointId)
            || "OVD".Equals(pointId)
            || "CLV".Equals(pointId)
            || "OVR".Equals(pointId)
            || "ECV".Equals(pointId)
            || "BCV".Equals(pointId)
            || "FCV".Equals(pointId)
            || "BVR".Equals(pointId)
            || "LVR".Equals(pointId)
            || "UVR".Equals(pointId)
            || "UVW".Equals(pointId)
            || "LVD".Equals(pointId)
            || "DLV".Equals(pointId)
            || "tempcmpcoe".Equals(pointId)
            || "sysdeviceparareservel".Equals(pointId)
            ;

    }
}

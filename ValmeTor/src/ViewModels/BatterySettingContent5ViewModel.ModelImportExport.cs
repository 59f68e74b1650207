/*
 * Moves battery parameters between a flat string dictionary of settings and the view model's point
 * cells. The export path takes the voltage level and battery type from the first "测点" entries that
 * resolve to a collection point, records them under "vlevel_set" and "btype_desc", narrows the
 * cells' value lists with the shared vlevel_filter field, and fills the remaining cells and alarm
 * values. The import path reads those same keys back, resets and refilters the level and type
 * cells, then writes each limit to its device point in its own try block. Config is saved only
 * after that write succeeds. Each packed value is built from the battery type, so the type cell is
 * set before the writes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CoreLib.Wpf.ComponentModel;
using CoreLib.Wpf.Mvvm.Models;
using CoreLib.Wpf.Mvvm.ViewModels;
using ValmeTor.Abstractions;
using ValmeTor.Clients.MidazaModbus;
using ValmeTor.Internals;
using ValmeTor.Models;
using ValmeTor.Mvvm.Modules;
using ValmeTor.Mvvm.Modules.Settings.StandardProtocol;
using ValmeTor.Mvvm.Services.Domains.PointNumberSetting;
using Microsoft.Extensions.Logging;
using PeanutButter.INI;
using System.Runtime.CompilerServices;

namespace ValmeTor.ViewModels
{
    // 电池参数
    internal partial class BatterySettingContent5ViewModel : BaseContentViewModel, ISettingContentViewModel, IExportSettingContentViewModel, IImportSettingContentViewModel
    {
        // 导出参数设置
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        async ValueTask IExportSettingContentViewModel.ReadFromModelAsync(IDictionary<string, string> values, string language, IProgress<NoticeModel> notice)
        {
            // 电池电压等级
            if (AddressGroup.FirstOrDefault(i => i.Field == 82149) is PointCell cpLevelCell)
            {
                // The filter text is kept in the shared field as well as in the dictionary,
                // because the type filtering below and the import method both read vlevel_filter.
                values["vlevel_filter"] = vlevel_filter = cpLevelCell.Text; // 用于过滤电池类型
                if (!string.IsNullOrWhiteSpace(vlevel_filter))
                {
                    cpLevelCell.ValueDescriptions?.RePresent(i => PointMapper.VoltageLevelFilter(i.CaptionZHCN, vlevel_filter));
                }

                // Task.FromResult only wraps a synchronous LINQ query, so the await finishes at
                // once. Entries whose point cannot be mapped give a null "from" and are skipped.
                // When nothing matches, FirstOrDefault yields a default tuple whose "to" is null,
                // and the level falls back to "交流220".
                var voltageLevel = await Task.FromResult(values
                    .Where(v => v.Key.StartsWith("测点"))
                    .Select(v =>
                    {
                        return (key: v.Key, value: v.Value, point: PointMapper.GetCollectionPoint(v.Value));
                    }).Select(i =>
                    {
                        if (string.IsNullOrEmpty(i.key) || i.point == null)
                        {
                            return (from: (double?)null, to: string.Empty);
                        }

                        // A mapped point counts only if the same key also has a value in Points,
                        // so the level comes from the first key present in both.
                        return (from: Points.TryGetValue(i.key, out var val) ? val : null, to: i.point.Description);
                    }).FirstOrDefault(i => i.from != null).to ?? "交流220");

                // "vlevel_set" is the key the import method checks to decide whether to clear the
                // type cell.
                cpLevelCell.Value = values["vlevel_set"] = voltageLevel!;
            }

            // 电池类型
            if (AddressGroup.FirstOrDefault(i => i.Field == 82150) is PointCell cpTypeCell)
            {
                // This follows the same pattern as the level lookup, but the point is resolved
                // with the language. An entry counts only when both its key and its point are set.
                var i_data = await Task.FromResult(values
                    .Where(v => v.Key.StartsWith("测点"))
                    .Select(v =>
                    {
                        return (key: v.Key, value: v.Value, point: PointMapper.GetCollectionPoint2(v.Value, language));
                    })
                    .Select(i =>
                    {
                        if (string.IsNullOrEmpty(i.key) || i.point == null)
                        {
                            return (key: (string)null!, point: (RawPointData)null!);
                        }

                        return (i.key, i.point);
                    })
                    .FirstOrDefault(i => i.key != null && i.point != default));

                // If no entry matched, the default tuple has a null point, so batteryType is null
                // and "btype_desc" becomes an empty string.
                var batteryType = i_data.point?.Read();
                values["btype_desc"] = $"{batteryType}";
                   
                if (!string.IsNullOrWhiteSpace(vlevel_filter))
                {
                    // The filter with false runs only when a level filter exists. The filter with
                    // true always runs after it, so the order of the two calls is fixed.
                    cpTypeCell.ValueDescriptions?.RePresent(i => PointMapper.BatteryTypeFilter(i.CaptionZHCN, vlevel_filter, false));
                }

                cpTypeCell.ValueDescriptions?.RePresent(i => PointMapper.BatteryTypeFilter(i.CaptionZHCN, vlevel_filter, true));
                // An empty interpolation means no type was found, which leaves the cell untouched.
                if (!string.IsNullOrEmpty($"{batteryType}"))
                {
                    cpTypeCell.Value = batteryType;
                    // When no description has an Id equal to the type text, the raw text is also
                    // put in ValueText.
                    if (cpTypeCell.ValueDescriptions?.Count(i => i.Id == $"{batteryType}") == 0)
                    {
                        cpTypeCell.ValueText = $"{batteryType}";
                    }
                }

                // 聚光镜面清洁周期
                if (AddressGroup.FirstOrDefault(i => i.Field == 82152) is PointCell pointCell0
                    && values.TryGetValue("tsystemcfg_高侧电池_聚光镜面清洁周期", out var value0))
                {
                    pointCell0.Value = value0;
                }

                // value0 is reused as the out target for each of the following lookups.
                if (AddressGroup.FirstOrDefault(i => i.Field == 82161) is PointCell pointCell1
                && values.TryGetValue("tbtvoltreal计", out value0) && !string.IsNullOrEmpty($"{value0}"))
                {
                    pointCell1.Value = value0;
                }

                if (AddressGroup.FirstOrDefault(i => i.Field == 82162) is PointCell pointCell2
                && values.TryGetValue("tbtvoltreal计_Imax", out value0) && !string.IsNullOrEmpty($"{value0}"))
                {
                    pointCell2.Value = value0;
                }

                if(values.TryGetValue("voltage_min", out value0) && !string.IsNullOrEmpty($"{value0}"))
                {// V_BatMin.ini
                    VoltageMin = $"{value0}";
                    // The displayed limit keeps the raw text, while the alarm value gets the
                    // packed form built from the text and the battery type.
                    vbat_low_alarm_value.Value = PointMapper.GetValue((value0!, batteryType)!).PackValue;
                }

                if (values.TryGetValue("voltage_max", out value0) && !string.IsNullOrEmpty($"{value0}"))
                {// V_BatMax.ini
                    VoltageMax = $"{value0}";
                    vbat_high_alarm_value.Value = PointMapper.GetValue((value0!, batteryType)!).PackValue;
                }

                if (values.TryGetValue("tsitepara2_电池温度低告警_V0.01℃", out value0) && !string.IsNullOrEmpty($"{value0}"))
                {
                    TBatLow0 = PointMapper.ObjectToDouble(value0);
                    // The key stores hundredths of a degree, so a stored 500 shows as 5 (500 ×
                    // 0.01).
                    tbatlow_alarm_admit_inc_value.Value = TBatLow0 * 0.01;
                }
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        async ValueTask IImportSettingContentViewModel.WriteToModelAsync(IDictionary<string, string> values, string language, IProgress<NoticeModel> notice)
        {
            // This resets the shared cancellationToken field before the device writes below pass
            // it on.
            cancellationToken = default;

            var cpLevelCell = AddressGroup.FirstOrDefault(i => i.Field == 82149);
            var cpLevelDefaultCell = DefaultAddressData.FirstOrDefault(i => i.Field == 82149);
            var cpTypeCell = AddressGroup.FirstOrDefault(i => i.Field == 82150);
            if (cpLevelCell != null && cpLevelDefaultCell != null)
            {
                // A saved level clears the type cell's value and text, so a type left over from an
                // earlier level does not survive. Without a saved level, the level falls back to
                // "交流220".
                if (values.TryGetValue("vlevel_set", out var voltageLevelDisplay) && !string.IsNullOrEmpty(voltageLevelDisplay))
                {
                    cpTypeCell!.Value = null;
                    cpTypeCell.ValueText = null;
                }
                else
                {
                    voltageLevelDisplay = "交流220";
                }

                var voltageLevel = PointMapper.ObjectToDouble(voltageLevelDisplay);
                // The default cell keeps the display text, while the live cell gets its numeric
                // conversion.
                cpLevelDefaultCell!.Value = voltageLevelDisplay;
                cpLevelCell.Value = voltageLevel;
                // The three RePresent calls run in this order, and the last uses a predicate that
                // is always true.
                cpLevelCell.ValueDescriptions?.RePresent(i => PointMapper.VoltageLevelFilter(i.CaptionZHCN, vlevel_filter));
                cpLevelCell.ValueDescriptions?.RePresent(i => PointMapper.VoltageLevelFilter2(i.CaptionZHCN, vlevel_filter));
                cpLevelCell.ValueDescriptions?.RePresent(i => true);
            }

            if (cpTypeCell != null
                && values.TryGetValue("btype_desc", out var _value) && !string.IsNullOrEmpty($"{_value}"))
            {
                // The numeric form is used only to build the Id text that is compared against the
                // descriptions. The cell itself gets the original string.
                var batteryType = PointMapper.ObjectToDouble(_value);
                if (!string.IsNullOrWhiteSpace(vlevel_filter))
                {
                    cpTypeCell.ValueDescriptions?.RePresent(i => PointMapper.BatteryTypeFilter(i.CaptionZHCN, vlevel_filter, false));
                }

                cpTypeCell.ValueDescriptions?.RePresent(i => PointMapper.BatteryTypeFilter(i.CaptionZHCN, vlevel_filter, true));
                cpTypeCell.Value = _value;
                if (cpTypeCell.ValueDescriptions?.Count(i => i.Id == $"{batteryType}") == 0)
                {
                    cpTypeCell.ValueText = $"{_value}";
                }
            }

            // These three fields are only set on the cells here. Their device writes happen in the
            // try blocks below.
            if (AddressGroup.FirstOrDefault(i => i.Field == 82152) is PointCell pointCell1
              && values.TryGetValue("tsystemcfg_高侧电池_聚光镜面清洁周期", out var value1))
            {
                pointCell1.Value = value1;
            }

            if (AddressGroup.FirstOrDefault(i => i.Field == 82161) is PointCell pointCell2
            && values.TryGetValue("tbtvoltreal计", out var value2) && !string.IsNullOrEmpty($"{value2}"))
            {
                pointCell2.Value = value2;
            }

            if (AddressGroup.FirstOrDefault(i => i.Field == 82162) is PointCell pointCell3
            && values.TryGetValue("tbtvoltreal计_Imax", out var value3) && !string.IsNullOrEmpty($"{value3}"))
            {
                pointCell3.Value = value3;
            }

            // Each try block is independent, so a failed write is reported through notice and the
            // remaining parameters are still attempted.
            try
            {
                if (values.TryGetValue("voltage_min", out var value4) && !string.IsNullOrEmpty($"{value4}"))
                {// V_BatMin.ini
                    VoltageMin = $"{value4}";
                }
                // With no "voltage_min" key, VoltageMin keeps whatever value it already held,
                // which may come from an earlier export. The packing uses the type cell's current
                // value.
                var vmin = PointMapper.GetValue((VoltageMin!, cpTypeCell!.Value)!);

                if (VoltageMin != null && app_settings != null
                    && vbat_low_alarm_value.Point is var point0
                    && await point0.WriteAsync(vmin.PackValue, app_settings!, (VoltageMin!, cpTypeCell!.Value)!, cancellationToken))
                {
                    // Config is saved only when WriteAsync reports success.
                    app_settings?.SaveConfig((VoltageMin!, cpTypeCell!.Value)!, PointMapper.operators_path_xun);
                }
            }
            catch (Exception ex)
            {
                notice?.Report(new NoticeModel(ex.HResult, ex.Message, ex));
            }

            try
            {
                // A missing or empty key leaves the cleaning cycle on the device as it is.
                if (values.TryGetValue("tsystemcfg_高侧电池_聚光镜面清洁周期", out var value4) && !string.IsNullOrEmpty($"{value4}"))
                {
                    // The cycle text is converted to a number before packing. The voltage points
                    // below pack their raw text instead.
                    var tsystemcfg_高侧电池_聚光镜面清洁周期 = PointMapper.ObjectToDouble(value4);
                    var hv = PointMapper.GetValue((tsystemcfg_高侧电池_聚光镜面清洁周期, cpTypeCell!.Value)!);
                    if (app_settings != null
                        && AddressGroup.FirstOrDefault(i => i.Field == 82152) is PointCell pointCell00
                        && await pointCell00.Point!.WriteAsync(hv.PackValue, app_settings!, (tsystemcfg_高侧电池_聚光镜面清洁周期, cpTypeCell!.Value)!, cancellationToken))
                    {
                        app_settings?.SaveConfig((tsystemcfg_高侧电池_聚光镜面清洁周期, cpTypeCell!.Value)!, PointMapper.operators_path_xun);
                    }
                }
            }
            catch (Exception ex)
            {
                notice?.Report(new NoticeModel(ex.HResult, ex.Message, ex));
            }

            try
            {
                if (values.TryGetValue("tbtvoltreal计", out var value4) && !string.IsNullOrEmpty($"{value4}")
                && AddressGroup.FirstOrDefault(i => i.Field == 82161) is PointCell pointCell4)
                {
                    // The packed value and the saved config both use the same (text, battery type)
                    // pair that was written to the point.
                    var vmin = PointMapper.GetValue((value4!, cpTypeCell!.Value)!);
                    if (app_settings != null && await pointCell4.Point!.WriteAsync(vmin.PackValue, app_settings!, (value4!, cpTypeCell!.Value)!, cancellationToken))
                    {
                        app_settings?.SaveConfig((value4!, cpTypeCell!.Value)!, PointMapper.operators_path_xun);
                    }
                }

                if (values.TryGetValue("tbtvoltreal计_Imax", out var value5) && !string.IsNullOrEmpty($"{value5}")
                && AddressGroup.FirstOrDefault(i => i.Field == 82162) is PointCell pointCell5)
                {
                    var hv = PointMapper.GetValue((value5!, cpTypeCell!.Value)!);
                    if (app_settings != null && await pointCell5.Point!.WriteAsync(hv.PackValue, app_settings!, (value5!, cpTypeCell!.Value)!, cancellationToken))
                    {
                        app_settings?.SaveConfig((value5!, cpTypeCell!.Value)!, PointMapper.operators_path_xun);
                    }
                }
            }
            catch (Exception ex)
            {
                notice?.Report(new NoticeModel(ex.HResult, ex.Message, ex));
            }

            try
            {
                // This mirrors the minimum-voltage block, but for VoltageMax and the high alarm
                // point.
                if (values.TryGetValue("voltage_max", out var value4) && !string.IsNullOrEmpty($"{value4}"))
                {// V_BatMax.ini
                    VoltageMax = $"{value4}";
                }
                // With no "voltage_max" key, VoltageMax keeps its earlier value. The write is
                // skipped only when that value is null.
                var vmax = PointMapper.GetValue((VoltageMax!, cpTypeCell!.Value)!);
                if (VoltageMax != null && app_settings != null
                    && vbat_high_alarm_value.Point is var point1
                    && await point1.WriteAsync(vmax.PackValue, app_settings!, (VoltageMax!, cpTypeCell!.Value)!, cancellationToken))
                {
                    app_settings?.SaveConfig((VoltageMax!, cpTypeCell!.Value)!, PointMapper.operators_path_xun);
                }
            }
            catch (Exception ex)
            {
                notice?.Report(new NoticeModel(ex.HResult, ex.Message, ex));
            }

            try
            {
                // When the key is missing, TBatLow0 keeps its earlier value and may still be
                // written.
                if (values.TryGetValue("tsitepara2_电池温度低告警_V0.01℃", out var value6) && !string.IsNullOrEmpty($"{value6}"))
                {
                    TBatLow0 = PointMapper.ObjectToDouble(value6);
                }

                // The device gets the scaled value (e.g. 500 becomes 5), but SaveConfig stores the
                // unscaled TBatLow0 under a different path from the voltage settings.
                if (app_settings != null && TBatLow0.HasValue
                && tbatlow_alarm_admit_inc_value.Point is var point2
                && await point2.WriteAsync(TBatLow0.Value * 0.01, app_settings!, cancellationToken))
                {
                    app_settings?.SaveConfig(TBatLow0, PointMapper.operators_path_ringctmperature);
                }
            }
            catch (Exception ex)
            {
                notice?.Report(new NoticeModel(ex.HResult, ex.Message, ex));
            }
        }
    }
}

/*
 * Imports a dictionary of battery settings into the view model, checks the result, writes it, then
 * reloads. Each value has its unit suffix stripped and is mapped from its description back to a
 * raw value. It is then validated with VerifyHelper.VerifyUpLo3 and loaded into its "current_"
 * cell. The battery type is handled first, because it decides the voltage-level layout, which
 * controls are enabled and which lithium defaults apply. The voltage level comes next, followed by
 * the rest of the lithium-group points. The four CanUpdate flags stay false while cells are filled
 * and again during the reload, and finally blocks restore them.
 */
using CoreLib.Exceptions;
using ValmeTor.Abstractions;
using ValmeTor.Internals;
using ValmeTor.Models;
using ValmeTor.ViewModels.Extension;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Transactions;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.Concurrent;
using System.Windows;
using CoreLib.Wpf;

namespace ValmeTor.ViewModels
{
    internal partial class BatterySettingContent5ViewModel : BaseContentViewModel, ISettingContentViewModel, IExportSettingContentViewModel, IImportSettingContentViewModel
    {
        /// <summary>
        /// 导入设置值，校验并写入后重新读取
        /// </summary>
        public async Task InitializeAsync(IDictionary<string, string> values, string language)
        {
            // The station Id is the key for every point lookup, device read and check below.
            var guid = this.station.Id;

            // 从设备主站缓存池中得到点位
            if (!this.pointManager.TryGetPoints2(guid, out var generalCollectionPoints , out var playloadCollectionPoints, out var actionCollectionPoints, out var gridCollectionPoints, out var batteryCollectionPoints))
            {
                // Without cached points the method returns before any flag or cell is touched, so
                // nothing is imported and the caller gets no exception.
                logger.LogWarning("Station<{station}> do not has points.", this.station.Name);
                return;
            }

            // Holds the "ModelLimitations" reading, taken once and passed to every ReadCore2 call
            // below.
            double? databaseViablePool = default;
            try
            {
                // These flags are held false while cells are changed here; the matching finally
                // block sets them back even if a lookup, conversion or check throws.
                voltageLevelTextCanUpdate = false;
                batteryTypeTextCanUpdate = false;
                voltageLevelTextCanUpdate2 = false;
                batteryTypeTextCanUpdate2 = false;

                databaseViablePool = await StationManagerExtensions.ReadOne(
                    guid,
                    i => i.PointId == "ModelLimitations",
                    this.realTimeDataCenter,
                    this.pointManager,
                    this.stationManager);

                // 获取电池类型点
                var point = this.pointDict["VTYPE"];
                // Indexing the imported dictionary directly means a missing "VTYPE" key throws and
                // aborts the whole import.
                var point_vtype_value = values["VTYPE"];

                if (!String.IsNullOrEmpty(point.Unit))
                {
                    // Only the text before the first occurrence of the unit is kept. For example,
                    // "48V" with unit "V" gives index 2 and "48". If the unit is absent, the index
                    // is -1 and the whole string is kept.
                    var index = values["VTYPE"].IndexOf(point.Unit);
                    point_vtype_value = values["VTYPE"][..(index < 0 ? values["VTYPE"].Length : index)];
                }

                // Maps the description back to a raw value using the import's language, not the UI
                // language.
                point_vtype_value = point.GetValueByDescription(point_vtype_value, language);
                await VerifyHelper.VerifyUpLo3(point_vtype_value, guid, this.realTimeDataCenter, this.pointManager, this.stationManager, point);


                // Builds the raw point data from the string using the point's data type, its
                // optional bit-array item and its control and poll formulas.
                var temp = RawPointData.FromString(
                    point.DataType,
                    point_vtype_value,
                    point.BitArray == null ? null : new BitArrayBox(point.BitArray, point.BitArrayDescription2).ToItem(),
                    point.ControlFormula,
                    point.PollFormula);

                PointCell cpTypeCell = this.cellDict[$"current_VTYPE"];
                // Loads the parsed type into the "current_VTYPE" cell, subject to the model
                // limitation value.
                temp.ReadCore2(point, cpTypeCell, databaseViablePool);
                // The numeric battery type drives every layout and enablement branch below; the
                // cast throws if GetData yields something not convertible to double.
                var batteryType = (double)Convert.ChangeType(temp.GetData(out _), typeof(double))!;

                // 获取电池类型文本
                var type1 = PointMapper.BatteryTypeToDisplayOrDefault(batteryType, point, System.Windows.Application.Current.GetCurrentLang());
                // The default type text uses the current UI language, whatever language was passed
                // in.
                this.cellDict["default_VTYPE"].Value = type1;

                // 获取电压等级点
                var point2 = this.pointDict["VLEVEL"];
                var point_VLEVEL_value = values["VLEVEL"];

                if (!String.IsNullOrEmpty(point2.Unit))
                {
                    var index = values["VLEVEL"].IndexOf(point2.Unit);
                    point_VLEVEL_value = values["VLEVEL"][..(index < 0 ? values["VLEVEL"].Length : index)];
                }

                point_VLEVEL_value = point2.GetValueByDescription(point_VLEVEL_value, language);
                await VerifyHelper.VerifyUpLo3(point_VLEVEL_value, guid, this.realTimeDataCenter, this.pointManager, this.stationManager, point2);

                var temp2 = RawPointData.FromString(
                    point2.DataType,
                    point_VLEVEL_value,
                    point2.BitArray == null ? null : new BitArrayBox(point2.BitArray, point2.BitArrayDescription2).ToItem(),
                    point2.ControlFormula,
                    point2.PollFormula);

                PointCell cpLevelCell = this.cellDict["current_VLEVEL"];
                // Taken from the imported VLEVEL before it is loaded into its cell; that load
                // happens only after the visibility is set.
                var voltageLevel = (double)Convert.ChangeType(temp2.GetData(out _), typeof(double))!;

                {
                    var point3 = this.pointDict["crtrattedbatvolt"];
                    var value = await this.stationManager.Read(guid, point3);
                    // The rated battery voltage is read live from the station rather than from the
                    // import and kept in a field for the display mapping below.
                    actual_voltageLevel = (double)Convert.ChangeType(value.GetData(out _), typeof(double))!;
                }

                {
                    var point3 = this.pointDict["VLEVELFilter"];
                    var value = await this.stationManager.Read(guid, point3);
                    // The VLEVEL filter is likewise read from the station, not from the imported
                    // values.
                    vlevel_filter = (double)Convert.ChangeType(value.GetData(out _), typeof(double))!;
                }

                // A normal type shows only the combo box, and a custom type shows only the two
                // keyboard entries. Any other type gets the same layout as a normal one.
                if (PointMapper.CheckIsNomalBattery(batteryType, point))
                {
                    Application.Current.Invoke(() => { this.voltageLevelComboBoxVisibility = Visibility.Visible; this.voltageLevelKeyBoardVisibility = Visibility.Collapsed; this.voltageLevelFilterKeyBoardVisibility = Visibility.Collapsed; });
                }
                else if (PointMapper.CheckIsCustomBatteryType(batteryType, point))
                {
                    Application.Current.Invoke(() => { this.voltageLevelComboBoxVisibility = Visibility.Collapsed; this.voltageLevelKeyBoardVisibility = this.voltageLevelFilterKeyBoardVisibility = Visibility.Visible; });
                }
                else
                {
                    Application.Current.Invoke(() => { this.voltageLevelComboBoxVisibility = Visibility.Visible; this.voltageLevelKeyBoardVisibility = this.voltageLevelFilterKeyBoardVisibility = Visibility.Collapsed; });
                }

                temp2.ReadCore2(point2, cpLevelCell, databaseViablePool);
                // The false flag selects the plain level text; the same call with true below
                // produces the filter text.
                var voltageLevelDisplay = PointMapper.LevelToDisplay(voltageLevel, actual_voltageLevel, point2, System.Windows.Application.Current.GetCurrentLang(), false);

                string voltageLevelFilter = null!;
                {
                    var cpLevelDefaultCell = this.cellDict["default_VLEVEL"];

                    Application.Current.Invoke(() =>
                    {
                        // Cell values bound to the UI are assigned on the dispatcher thread.
                        cpLevelDefaultCell.Value = voltageLevelDisplay!;
                    });
                }

                var _value = this.cellDict["current_VTYPE"].Value;
                // Clears the filter default before the new filter display is set.
                Application.Current.Invoke(() => { this.voltageLevelFilterDefault = ""; });

                voltageLevelFilter = PointMapper.LevelToDisplay(voltageLevel, actual_voltageLevel, point2, System.Windows.Application.Current.GetCurrentLang(), true);

                // The level and filter text blocks are shown only when the imported level is the
                // automatic one.
                if (PointMapper.CheckIsAutoLevel(voltageLevel, point2))
                {
                    Application.Current.Invoke(() => { this.voltageLevelTextBlockVisibility = Visibility.Visible; this.voltageLevelFilterTextBlockVisibility = Visibility.Visible; });
                }
                else
                {
                    Application.Current.Invoke(() => { this.voltageLevelTextBlockVisibility = Visibility.Collapsed; this.voltageLevelFilterTextBlockVisibility = Visibility.Collapsed; });
                }


                Application.Current.Invoke(() =>
                {
                    this.voltageLevelFilterDisplay = voltageLevelFilter;
                });

                // Lithium disables all five groups, and custom enables all of them. Normal enables
                // only the voltage level and temperature compensation. A type matching none of
                // these leaves the enablement unchanged.
                if (PointMapper.CheckIsLithium(batteryType, point))
                {
                    SetVoltageLevelEnable(false);
                    Set12BatteryEnable(false);
                    SetTempCmpcoeEnable(false);
                    SetSysDeviceParaReservelEnable(false);
                    SetSysDeviceParaReservelVisability(false);
                }
                else if (PointMapper.CheckIsCustomBatteryType(batteryType, point))
                {
                    SetVoltageLevelEnable(true);
                    Set12BatteryEnable(true);
                    SetTempCmpcoeEnable(true);
                    SetSysDeviceParaReservelEnable(true);
                    SetSysDeviceParaReservelVisability(true);
                }
                else if (PointMapper.CheckIsNomalBattery(batteryType, point))
                {
                    SetVoltageLevelEnable(true);
                    Set12BatteryEnable(false);
                    SetTempCmpcoeEnable(true);
                    SetSysDeviceParaReservelEnable(false);
                    SetSysDeviceParaReservelVisability(false);
                }

                // When the voltage level is not editable, SetVoltageLevelFromBattery is called.
                if (!this.voltageLevelEnable)
                {
                    SetVoltageLevelFromBattery();
                }

                // Defaults are looked up by the type's "zh-Hans" display name and the level
                // display text, whatever the UI language is.
                var lithiumDefaults = PointMapper.GetDefaultValues(PointMapper.BatteryTypeToDisplay(batteryType, point, "zh-Hans"), voltageLevelDisplay);

                // 填充锂电池参数
                var points = this.pointDict.Values;
                // VTYPE and VLEVEL are already loaded; only lithium-group points that have
                // matching cells are touched here.
                foreach (var temp5 in points)
                {
                    if (temp5.PointId == "VLEVEL" || temp5.PointId == "VTYPE")
                    {
                        continue;
                    }

                    // 设置默认值
                    if (temp5.PointId.IsInLithiumBatteryPoints() && this.cellDict.TryGetValue($"default_{temp5.PointId}", out PointCell? cell))
                    {
                        // The default is formatted with the point's decimals; a null default
                        // leaves the cell null.
                        cell.Value = lithiumDefaults[temp5.PointId]?.ToString(temp5.Decimals.DecimalsToFormatString());
                    }

                    if (temp5.PointId.IsInLithiumBatteryPoints() && this.cellDict.TryGetValue($"current_{temp5.PointId}", out PointCell? current))
                    {
                        // For lithium, temperature compensation is forced to 0 and the imported
                        // value is ignored.
                        if (temp5.PointId == "tempcmpcoe" && PointMapper.CheckIsLithium(batteryType, point))
                        {
                            this.cellDict[$"current_tempcmpcoe"].Value = 0d.ToString(temp5.Decimals.DecimalsToFormatString());
                            continue;
                        }

                        // The reserve parameter always gets its defaults. Lithium enables its
                        // value and non-custom types disable it, and both skip the import. Only a
                        // custom type falls through to load the imported value.
                        if (temp5.PointId == "sysdeviceparareservel")
                        {
                            this.SetSysDeviceParaReservelDefaultValue(lithiumDefaults);

                            if (PointMapper.CheckIsLithium(batteryType, point))
                            {
                                this.SetSysDeviceParaReservelValueEnable();
                                continue;
                            }
                            else if (!PointMapper.CheckIsCustomBatteryType(batteryType, point))
                            {
                                this.SetSysDeviceParaReservelValueDisable();
                                continue;
                            }
                        }


                        // A lithium point whose cell exists but whose key is missing from the
                        // import throws here.
                        string point_value = values[temp5.PointId];

                        if (!String.IsNullOrEmpty(temp5.Unit))
                        {
                            var index = values[temp5.PointId].IndexOf(temp5.Unit);
                            point_value = values[temp5.PointId][..(index < 0 ? values[temp5.PointId].Length : index)];
                        }

                        point_value = temp5.GetValueByDescription(point_value, language);

                        await VerifyHelper.VerifyUpLo3(point_value, guid, this.realTimeDataCenter, this.pointManager, this.stationManager, temp5);

                        var temp6 = RawPointData.FromString(
                            temp5.DataType,
                            point_value,
                            temp5.BitArray == null ? null : new BitArrayBox(temp5.BitArray, temp5.BitArrayDescription2).ToItem(),
                            temp5.ControlFormula,
                            temp5.PollFormula);

                        // Loads the converted value into the point's "current_" cell, bounded by
                        // the model limitation value.
                        temp6.ReadCore2(temp5, current, databaseViablePool);
                    }
                }
            }
            finally
            {
                // Restores the flags on both success and failure of the load phase.
                voltageLevelTextCanUpdate = true;
                batteryTypeTextCanUpdate = true;
                voltageLevelTextCanUpdate2 = true;
                batteryTypeTextCanUpdate2 = true;
            }

            try
            {
                // VerifyCore4 runs only when VerifyCore passes. On failure a localized
                // VerifyException is thrown before anything is written, and the cells keep the
                // imported values.
                if (!await this.VerifyCore() || !await this.VerifyCore4())
                {
                    throw new VerifyException(ValmeTor.Resources.Language.Resources.Error_Settings_Verify);
                }

                // Writes the verified cell values through WriteCore, passing false.
                await this.WriteCore(false);

                // The flags are held false again so that the reload below fills the cells with the
                // flags off.
                voltageLevelTextCanUpdate = false;
                batteryTypeTextCanUpdate = false;
                voltageLevelTextCanUpdate2 = false;
                batteryTypeTextCanUpdate2 = false;

                // Clearing first means the cells show only what ReadCore returns after the write.
                this.cellDict.CleanValues();
                await this.ReadCore();
            }
            finally
            {
                // Restores the flags even when verification, writing or reading throws.
                voltageLevelTextCanUpdate = true;
                batteryTypeTextCanUpdate = true;
                voltageLevelTextCanUpdate2 = true;
                batteryTypeTextCanUpdate2 = true;
            }
        }
    }
}

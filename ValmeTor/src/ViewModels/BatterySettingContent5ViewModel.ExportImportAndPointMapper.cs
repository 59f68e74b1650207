/*
 * Exports and imports a station's battery settings and maps battery type and voltage level codes
 * to the captions the settings cells show. Export reads the type, level, measured rated voltage
 * and level filter points, narrows the choices of the type and level cells on the UI thread, and
 * turns dependent cells on or off by battery family. It then reads each remaining battery point
 * into rows of point id, name, readback text and unit. Import takes point ids mapped to text,
 * turns the type and level codes into captions, and writes each cell, with fixed rules for the
 * temperature coefficient and reserved points. PointMapper classifies types as normal, lithium or
 * User through the descriptions attached to the points, and Export clears four update flags while
 * it runs and restores them in its finally block.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using AutoMapper;
using CoreLib.Wpf;
using CoreLib.Wpf.Mvvm.Models;
using ValmeTor.Abstractions;
using ValmeTor.Internals;
using ValmeTor.Models;
using ValmeTor.Resources.Language;
using ValmeTor.ViewModels.Extension;
using PeanutButter.INI;
using CoreLib;
using System;
using System.Threading.Tasks;
using CoreLib.Exceptions;
using System.Windows.Threading;

namespace ValmeTor.ViewModels
{
    /// <summary>
    /// 电池参数设置
    /// </summary>
    internal partial class BatterySettingContent5ViewModel
        : BaseContentViewModel,
          ISettingContentViewModel,
          IExportSettingContentViewModel,
          IImportSettingContentViewModel
    {

        /// <summary>
        /// 导出功能
        /// </summary>
        /// <returns></returns>
        public async Task<List<(string title, string value, string description, string defaultValue)>> Export()
        {
            // The try/finally pairs the four flag clears below with their restore, so a failed
            // read or a VerifyException thrown from PointMapper still sets all four back to true.
            try
            {
                //不主动更新Cell
                voltageLevelTextCanUpdate = false;
                batteryTypeTextCanUpdate = false;
                voltageLevelTextCanUpdate2 = false;
                batteryTypeTextCanUpdate2 = false;
                var id = station.Id;
                // Rows are built with these element names but returned as (title, value,
                // description, defaultValue); tuple conversion is positional, so only the order of
                // the four strings matters.
                var list = new List<(string pointId, string captionZHCN, string readbackvalue, string unit)>();
                // The ModelLimitations reading is taken once here and handed to every
                // ReadCore2ToString call below, so all exported rows are formatted against the
                // same value.
                double? productValue = await id.ReadOne(i => { return i.PointId == "ModelLimitations"; }, realTimeDataCenter, pointManager, stationManager);

                //电池类型
                var cpType = pointDict["VTYPE"];
                var rData = await stationManager.Read(id, cpType);
                var cpTypeCell = cellDict["current_VTYPE"];
                // The VTYPE row is always the first row of the result.
                list.Add((cpType.PointId, cpType.Name, rData.ReadCore2ToString(cpType, cpTypeCell, productValue), cpType.Unit));
                DataType dataType;
                var batteryType = (double)Convert.ChangeType(rData.GetData(out dataType), typeof(double));
                // The default type cell shows the localized type caption, with User shown as SLA
                // because BatteryTypeToDisplayOrDefault swaps it.
                var typeDisplay = PointMapper.BatteryTypeToDisplayOrDefault(batteryType, cpType, Application.Current.GetCurrentLang());
                cellDict["default_VTYPE"].Value = typeDisplay;


                //电压等级
                var cpLevel = pointDict["VLEVEL"];
                var cpLevelRdata = await stationManager.Read(id, cpLevel);
                var cpLevelCell = cellDict["current_VLEVEL"];
                var voltageLevel = (double)Convert.ChangeType(cpLevelRdata.GetData(out dataType), typeof(double));

                //实测电池
                var crto_cp = pointDict["crtrattedbatvolt"];
                var crt_rdata = await stationManager.Read(id, crto_cp);
                // Stored in a field rather than a local because LevelToDisplay needs it to resolve
                // an Auto level to the level actually measured.
                actual_voltageLevel = (double)Convert.ChangeType(crt_rdata.GetData(out dataType), typeof(double));

                var vlevel_filter_cp = pointDict["VLEVELFilter"];
                var vlevel_filter_rdata = await stationManager.Read(id, vlevel_filter_cp);
                // Also kept in a field; the level filters below use it as the highest level
                // allowed.
                vlevel_filter = (double)Convert.ChangeType(vlevel_filter_rdata.GetData(out dataType), typeof(double));

                //对于正常的蓄电池以及用户配置,计算
                if (PointMapper.CheckIsNomalBattery(batteryType, cpType))
                {
                    // For SLA, GEL or FLD the level choices keep Auto and every level at or below
                    // the filter; with a filter of 48, "12V", "24V", "48V" and "Auto" stay and
                    // "96V" is hidden.
                    Application.Current.Invoke(() =>
                    {
                        cpLevelCell.ValueDescriptions?.RePresent(i => PointMapper.VoltageLevelFilter(i.CaptionZHCN, vlevel_filter));
                    }, DispatcherPriority.Normal);
                }
                else if (PointMapper.CheckIsCustomBatteryType(batteryType, cpType))
                {
                    // For User the same ceiling applies, but VoltageLevelFilter2 also drops Auto,
                    // so a custom battery needs a fixed level.
                    Application.Current.Invoke(() =>
                    {
                        cpLevelCell.ValueDescriptions?.RePresent(i => PointMapper.VoltageLevelFilter2(i.CaptionZHCN, vlevel_filter));

                    }, DispatcherPriority.Normal);
                }
                else
                {
                    // Any other type, lithium included, gets every level choice back, undoing a
                    // narrower list left by an earlier export.
                    Application.Current.Invoke(() =>
                    {
                        cpLevelCell.ValueDescriptions?.RePresent(i => true);
                    }, DispatcherPriority.Normal);
                }
                // The VLEVEL row is added second, after the level choices have been narrowed.
                list.Add((cpLevel.PointId, cpLevel.Name, cpLevelRdata.ReadCore2ToString(cpLevel, cpLevelCell, productValue), cpLevel.Unit));
                // With notActual false an Auto level is replaced by the measured one: level Auto
                // and measured 24 give "24V" when the level point has that caption, otherwise an
                // empty string.
                var voltageLevelDisplay = PointMapper.LevelToDisplay(voltageLevel, actual_voltageLevel, cpLevel, Application.Current.GetCurrentLang(), false);
                var cpLevelDefaultCell = cellDict["default_VLEVEL"];
                Application.Current.Invoke(() =>
                {
                    cpLevelDefaultCell.Value = voltageLevelDisplay;
                    cpLevelCell.Value = voltageLevel;
                }, DispatcherPriority.Normal);

                // The type selection is set aside and the cell cleared before its choices are
                // replaced, then written back afterwards, so the list is swapped while nothing is
                // selected.
                var _value = cpTypeCell.Value;
                Application.Current.Invoke(() =>
                {
                    cpTypeCell.Value = null;
                    cpTypeCell.ValueText = null;
                }, DispatcherPriority.Normal);
                // With notActual true an Auto level stays "Auto", which GetBatteryTypes reads as
                // the SLA, GEL and FLD list.
                var voltageLevelFilter = PointMapper.LevelToDisplay(voltageLevel, actual_voltageLevel, cpLevel, Application.Current.GetCurrentLang(), true);

                // On an Auto level User is hidden; on a fixed level it is allowed. For "24V" the
                // choices are SLA, GEL, FLD, LFP8S, LNCM6S, LNCM7S and User.
                if (PointMapper.CheckIsAutoLevel(voltageLevel, cpLevel))
                {
                    Application.Current.Invoke(() =>
                    {
                        cpTypeCell.ValueDescriptions?.RePresent(i => PointMapper.BatteryTypeFilter(i.CaptionZHCN, voltageLevelFilter, false));
                    }, DispatcherPriority.Normal);
                }
                else
                {
                    Application.Current.Invoke(() =>
                    {
                        cpTypeCell.ValueDescriptions?.RePresent(i => PointMapper.BatteryTypeFilter(i.CaptionZHCN, voltageLevelFilter, true));
                    }, DispatcherPriority.Normal);
                }
                Application.Current.Invoke(() =>
                {
                    cpTypeCell.Value = _value;
                }, DispatcherPriority.Normal);

                // Lithium turns off the level, 12V battery and temperature cells and hides the
                // reserved cell; User turns all of them on; SLA, GEL and FLD keep level and
                // temperature on. A type in none of these families leaves the states unchanged.
                if (PointMapper.CheckIsLithium(batteryType, cpType))
                {
                    SetVoltageLevelEnable(false);
                    Set12BatteryEnable(false);
                    SetTempCmpcoeEnable(false);

                    //隐藏显示
                    SetSysDeviceParaReservelEnable(false);
                    SetSysDeviceParaReservelVisability(false);
                }
                else if (PointMapper.CheckIsCustomBatteryType(batteryType, cpType))
                {
                    SetVoltageLevelEnable(true);
                    Set12BatteryEnable(true);
                    SetTempCmpcoeEnable(true);
                    SetSysDeviceParaReservelEnable(true);
                    SetSysDeviceParaReservelVisability(true);
                }
                else if (PointMapper.CheckIsNomalBattery(batteryType, cpType))
                {
                    SetVoltageLevelEnable(true);
                    Set12BatteryEnable(false);
                    SetTempCmpcoeEnable(true);
                    SetSysDeviceParaReservelEnable(false);
                    SetSysDeviceParaReservelVisability(false);
                }


                #region 电压等级 eg:12V 24V ...



                if (!voltageLevelEnable)
                    SetVoltageLevelFromBattery();
                #endregion

                // The type part of the key is always the Chinese caption, whatever the UI
                // language, while voltageLevelDisplay is in the current language.
                var defaultValues = PointMapper.GetDefaultValues(PointMapper.BatteryTypeToDisplay(batteryType, cpType, "zh-Hans"), voltageLevelDisplay);
                var def = pointDict.Values;




                // Only points in the lithium battery point set that also have a current_ cell are
                // exported; VTYPE and VLEVEL are skipped because they were added first.
                foreach (var point in def)
                {
                    //跳过非相关点位
                    if (point.PointId == "VLEVEL" || point.PointId == "VTYPE") continue;
                    if (point.PointId.IsInLithiumBatteryPoints() && cellDict.TryGetValue($"current_{point.PointId}", out var cell))
                    {

                        if (point.PointId == "tempcmpcoe" && PointMapper.CheckIsLithium(batteryType, cpType))
                        {
                            // For lithium the temperature coefficient cell is forced to 0,
                            // formatted with the point's decimals, and no row is written for it.
                            cellDict["current_tempcmpcoe"].Value = (0d).ToString(point.Decimals.DecimalsToFormatString());
                        }
                        else if (point.PointId == "sysdeviceparareservel")
                        {
                            // The reserved point's defaults are applied for every type, but a row
                            // is exported only for User; lithium enables the value and the normal
                            // types disable it.
                            SetSysDeviceParaReservelDefaultValue(defaultValues);
                            if (PointMapper.CheckIsLithium(batteryType, cpType))
                            {
                                SetSysDeviceParaReservelValueEnable();
                            }
                            else if (!PointMapper.CheckIsCustomBatteryType(batteryType, cpType))
                            {
                                SetSysDeviceParaReservelValueDisable();
                            }
                            else
                            {
                                var data = await stationManager.Read(id, point);
                                list.Add((point.PointId, point.Name, data.ReadCore2ToString(point, cell, productValue), point.Unit));
                            }
                        }
                        else
                        {
                            var data = await stationManager.Read(id, point);
                            list.Add((point.PointId, point.Name, data.ReadCore2ToString(point, cell, productValue), point.Unit));
                        }
                    }
                }
                // Rows come out as VTYPE, then VLEVEL, then the remaining points in the order
                // pointDict.Values gives them.
                return list;
            }
            finally
            {
                voltageLevelTextCanUpdate = true;
                batteryTypeTextCanUpdate = true;

                voltageLevelTextCanUpdate2 = true;
                batteryTypeTextCanUpdate2 = true;
            }
        }
        /// <summary>
        /// 导入功能
        /// </summary>
        /// <param name="Language"></param>
        /// <param name="values"></param>
        /// <returns></returns>

        public async Task Import(string language, IDictionary<string, string> values)
        {
            // All import work depends on VTYPE: without it nothing is written. A VTYPE that does
            // not parse leaves batteryType at 0, and that code is looked up instead.
            if (values.TryGetValue("VTYPE", out var batteryTypeValue))
            {
                batteryTypeValue = batteryTypeValue.Trim();
                var cpType = pointDict["VTYPE"];
                double.TryParse(batteryTypeValue, out var batteryType);
                // Item2 is the Chinese caption, the same element LevelToDisplay names levelZHCN,
                // so the cell gets text such as "SLA", or null when the code has no description.
                var batteryTypeDisplay = cpType.GetDisplayValue(batteryType)?.Item2;

                cellDict["current_VTYPE"].Value = batteryTypeDisplay;

                #region 14V 电池类型为LNCM7S 电压等级是24V 需要跳过
                // This compares the raw, untrimmed strings, so only "18" and "0 " with its
                // trailing space match; the import then stops before the level and every other
                // point are written.
                if (values.TryGetValue("VTYPE", out var batteryTypeName))
                {
                    if (values.TryGetValue("VLEVEL", out var voltageLeveleValue))
                    {
                        if (batteryTypeName == "18" && voltageLeveleValue == "0 ")
                        {
                            return;
                        }
                    }
                }
                #endregion

                if (values.TryGetValue("VLEVEL", out var voltageLevelValue))
                {
                    voltageLevelValue = voltageLevelValue.Trim();

                    // Level codes are not in voltage order: "2" is 48V and "4" is 36V. An unknown
                    // code stays as its trimmed text and is passed on as the level.
                    switch (voltageLevelValue)
                    {
                        case "3":
                            voltageLevelValue = "Auto"; break;
                        case "0":
                            voltageLevelValue = "12V";
                            // Only code 0 calls SetVoltageLevelFromBattery, and only while
                            // voltageLevelEnable is false.
                            if (!voltageLevelEnable)
                                SetVoltageLevelFromBattery();
                            break;
                        case "1":
                            voltageLevelValue = "24V"; ; break;
                        case "4":
                            voltageLevelValue = "36V"; ; break;
                        case "2":
                            voltageLevelValue = "48V"; ; break;
                        case "5":
                            voltageLevelValue = "96V"; ; break;
                        case "6":
                            voltageLevelValue = "110V"; ; break;
                        case "7":
                            voltageLevelValue = "220V"; ; break;
                        case "12":
                            voltageLevelValue = "240V"; ; break;
                        default:
                            break;
                    }
                    // The level cell is written on the UI thread at Loaded priority, and the
                    // import waits for it before reading defaults.
                    await Application.Current.Invoke(async () =>
                    {
                        cellDict["current_VLEVEL"].Value = voltageLevelValue;
                    }, DispatcherPriority.Loaded);
                }
                else
                {
                    // Without VLEVEL the level cell is cleared, and voltageLevelValue reaches
                    // GetDefaultValues as null.
                    cellDict["current_VLEVEL"].Value = null;
                }

                // The defaults are used only by the reserved point branch below.
                var defaultValues = PointMapper.GetDefaultValues(batteryTypeDisplay, voltageLevelValue);
                foreach (var point in pointDict.Values)
                {
                    if (point.PointId == "VLEVEL" || point.PointId == "VTYPE") continue;
                    // Points missing from the input keep their cells. For a point that is present,
                    // the indexer below throws KeyNotFoundException unless a current_ cell exists
                    // for it.
                    if (values.TryGetValue(point.PointId, out var value))
                    {
                        var cell = cellDict["current_" + point.PointId];

                        #region 异常处理
                        // For battery code 24 with a reserved point named 铅碳类型, the cell is
                        // cleared and defaults are applied first. The imported value is written
                        // back only when it is a number from 10 to 255 inclusive, so "120" is kept
                        // while "5" or "abc" leave the cell cleared.
                        if (point.PointId == "sysdeviceparareservel" && batteryType == 24.00 && point.Name == "铅碳类型")
                        {
                            await Application.Current.Invoke(async () =>
                            {
                                cell.Value = "";
                            }, DispatcherPriority.Loaded);

                            SetSysDeviceParaReservelDefaultValue(defaultValues);

                            //过滤范围合理的数据
                            if (double.TryParse(value, out var reserveValue) && reserveValue >= 10 && reserveValue <= 255)
                            {
                                await Application.Current.Invoke(async () =>
                                {
                                    cell.Value = value;
                                }, DispatcherPriority.Loaded);
                            }
                            continue;
                        }

                        //读取用户类中的值
                        if (point.PointId == "sysdeviceparareservel" && (value.Trim() == "1" || value == "0"))
                        {
                            var customValue = value switch
                            {
                                "0" => ValmeTor.Resources.Language.Resources.Dropdown_Disable,
                                _ => ValmeTor.Resources.Language.Resources.Dropdown_Enable,
                            };
                            await Application.Current.Invoke(async () =>
                            {
                                cell.Value = customValue;
                            }, DispatcherPriority.Loaded);
                            continue;
                        }

                        // The imported temperature coefficient is ignored: lithium gets 0 and
                        // every other type -3. The last two branches cover all non-lithium cases,
                        // so the generic write below never handles tempcmpcoe.
                        if (point.PointId == "tempcmpcoe" && PointMapper.CheckIsLithium(batteryType, cpType))
                        {
                            value = "0";
                            await Application.Current.Invoke(async () =>
                            {
                                cell.Value = double.Parse(value).ToString(point.Decimals.DecimalsToFormatString());
                            }, DispatcherPriority.Loaded);
                            continue;
                        }
                        else if (point.PointId == "tempcmpcoe" && PointMapper.CheckIsCustomBatteryType(batteryType, cpType))
                        {
                            value = "-3";

                            await Application.Current.Invoke(async () =>
                            {
                                cell.Value = double.Parse(value).ToString(point.Decimals.DecimalsToFormatString());
                            }, DispatcherPriority.Loaded);
                            continue;
                        }
                        else if (point.PointId == "tempcmpcoe" && !PointMapper.CheckIsCustomBatteryType(batteryType, cpType))
                        {
                            value = "-3";

                            await Application.Current.Invoke(async () =>
                            {
                                cell.Value = double.Parse(value).ToString(point.Decimals.DecimalsToFormatString());
                            }, DispatcherPriority.Loaded);
                            continue;
                        }
                        #endregion

                        //过滤不是数字的值
                        if (double.TryParse(value, out var number))
                        {
                            await Application.Current.Invoke(async () =>
                            {
                                cell.Value = number;
                            }, DispatcherPriority.Loaded);

                        }


                    }
                }
            }

        }

        /// <summary>
        /// 过滤掉组不匹配的点位
        /// </summary>
        /// <returns></returns>
        private bool IsVisable(CollectionPoint2 i) => this.group == null || (this.group != null && i.GroupName.Equals(this.group));

        /// <summary>
        /// 检查 蓄电池组总电压 比对是否范围错误
        /// </summary>
        internal static async Task<bool> CheckGreatThanZero(string value, Guid id, RealTimeDataCenter realTimeDataCenter, PointManager pointManager, IStationManager stationManager, string pointId, Dictionary<string, CollectionPoint2> pointDict, Dictionary<string, PointCell> cellDict)
        {
            // Runs VerifyHelper.VerifyUpLo3 and returns true when it threw VerifyException,
            // putting the message into the point's info_ cell if one exists; any other exception
            // reaches the caller.
            bool hasError = false;
            try
            {
                await VerifyHelper.VerifyUpLo3(
                    value,
                    id,
                    realTimeDataCenter,
                    pointManager,
                    stationManager,
                    pointId,
                    pointDict);
            }
            catch (VerifyException e)
            {
                hasError = true;
                if (cellDict.TryGetValue("info_" + pointId, out var infoCell))
                {
                    infoCell.Value = e.Message;
                }
            }
            return hasError;
        }

        /// <summary>
        /// Does the same as CheckGreatThanZero: true means verification failed, and the
        /// VerifyException message goes to the info_ cell.
        /// </summary>
        internal static async Task<bool> VerifyUpLo4(string value, Guid id, RealTimeDataCenter realTimeDataCenter, PointManager pointManager, IStationManager stationManager, string pointId, Dictionary<string, CollectionPoint2> pointDict, Dictionary<string, PointCell> cellDict)
        {
            bool hasError = false;
            try
            {
                await VerifyHelper.VerifyUpLo3(
                    value,
                    id,
                    realTimeDataCenter,
                    pointManager,
                    stationManager,
                    pointId,
                    pointDict);
            }
            catch (VerifyException e)
            {
                hasError = true;
                if (cellDict.TryGetValue("info_" + pointId, out var infoCell))
                {
                    infoCell.Value = e.Message;
                }
            }
            return hasError;
        }


        /// <summary>
        /// Static helpers that map the numeric type and level codes to the captions in the points'
        /// descriptions; most classify by the Chinese caption, such as "SLA", "User" or "Auto".
        /// </summary>
        internal static class PointMapper
        {
            /// <summary>
            /// Gives the type captions allowed for a level caption; an unmatched level such as
            /// "60V" gives an empty array, so BatteryTypeFilter then rejects every non-User type.
            /// </summary>
            private static string[] GetBatteryTypes(string level)
            {
                var list = new List<string>();
                if (level.Equals("Auto"))
                    list = new() { "SLA", "GEL", "FLD" };
                if (level.Equals("12V"))
                    list = new() { "SLA", "GEL", "FLD", "LFP4S", "LNCM3S" };
                if (level.Equals("24V"))
                    list = new() { "SLA", "GEL", "FLD", "LFP8S", "LNCM6S", "LNCM7S" };
                if (level.Equals("36V"))
                    list = new() { "SLA", "GEL", "FLD" };
                if (level.Equals("48V"))
                    list = new() { "SLA", "GEL", "FLD", "LFP15S", "LFP16S", "LNCM13S", "LNCM14S" };
                if (level.Equals("96V"))
                    list = new() { "SLA", "GEL", "FLD" };
                if (level.Equals("110V"))
                    list = new() { "SLA", "GEL", "FLD" };
                if (level.Equals("220V"))
                    list = new() { "SLA", "GEL", "FLD" };
                if (level.Equals("240V"))
                    list = new() { "SLA", "GEL", "FLD" };
                return list.ToArray();
            }


            /// <summary>
            /// User reads the SLA table but keeps its own extras, so (User, 24V) gives the SLA 24V
            /// values plus tempcmpcoe -3 and sysdeviceparareservel 1. Dictionary.Add throws if the
            /// BatteryHelper result already holds either key.
            /// </summary>
            public static Dictionary<string, double?> GetDefaultValues(string type, string level)
            {
                var _type = type;
                if (_type == "User")
                    _type = "SLA";
                var values = BatteryHelper.GetDefaultValues(_type, level);
                if ((new string[] { "LFP4S", "LFP8S", "LFP15S", "LFP16S", "LNCM3S", "LNCM6S", "LNCM7S", "LNCM13S", "LNCM14S" }.Contains(type)))
                {
                    values.Add("tempcmpcoe", 0);
                    values.Add("sysdeviceparareservel", 1);
                }
                else if (type == "User")
                {
                    values.Add("tempcmpcoe", -3);
                    values.Add("sysdeviceparareservel", 1);
                }
                else
                {
                    //下面两个门限值为禁用不用
                    values.Add("tempcmpcoe", -3);
                    // default of double? is null, so the normal types get no value for the
                    // reserved point.
                    values.Add("sysdeviceparareservel", default);
                }
                return values;
            }
            /// <summary>
            /// Returns an empty string when the point is missing and throws VerifyException when
            /// the code has no description; only "zh-Hans" picks the Chinese caption, and any other
            /// locale gets the English one.
            /// </summary>
            public static string LevelToDisplay(double? voltageLevel, double? actual_voltageLevel, CollectionPoint2 cpLevel, string locale, bool notActual)
            {
                if (cpLevel == null) return string.Empty;
                var display = cpLevel.GetDisplayValue(voltageLevel);
                if (!display.HasValue)
                    throw new VerifyException(ValmeTor.Resources.Language.Resources.Err_Voltage_Level_Invalid);
                else
                {
                    var (_, levelZHCN, levelEN) = display.Value;
                    //处理噢Auto eg: 3 Auto
                    if (levelZHCN == "Auto")
                    {
                        //过滤掉Auto
                        if (notActual)
                        {
                            return levelZHCN;
                        }
                        if (actual_voltageLevel == null)
                            return string.Empty;
                        // The measured value is matched by text: 24 looks for "24V" and 24.5 for
                        // "24.5V"; with no match the result is empty.
                        var item = cpLevel.GetDescription().Values.FirstOrDefault(i => i.CH == $"{actual_voltageLevel}V");
                        if (item != null)
                        {
                            levelZHCN = item.CH;
                            levelEN = item.EN;
                        }
                        else
                        {
                            return string.Empty;
                        }
                    }
                    var text = locale switch
                    {
                        "zh-Hans" => levelZHCN,
                        "en" => levelEN,
                        _ => levelEN,
                    };
                    // If the chosen caption is null, the raw code is shown instead, so code 5
                    // displays as "5".
                    return text ?? $"{voltageLevel}";
                }
            }

            /// <summary>
            /// Works like LevelToDisplay without the Auto case: an empty string for a missing
            /// point, VerifyException for an unknown code, and the raw code when the caption is
            /// null.
            /// </summary>
            public static string BatteryTypeToDisplay(double? batteryType, CollectionPoint2 cpType, string locale)
            {
                if (cpType == null) return string.Empty;
                var display = cpType.GetDisplayValue(batteryType);
                if (!display.HasValue)
                    throw new VerifyException(ValmeTor.Resources.Language.Resources.Err_Battery_Type_Not_Matched);
                else
                {
                    var (_, typeZHCN, typeEN) = display.Value;
                    var text = locale switch
                    {
                        "zh-Hans" => typeZHCN,
                        "en" => typeEN,
                        _ => typeEN,
                    };
                    return text ?? $"{batteryType}";
                }
            }

            /// <summary>
            /// 获取电池类型，Key
            /// </summary>
            /// <param name="batteryType"></param>
            /// <param name="cpType"></param>
            /// <param name="locale"></param>
            /// <returns></returns>
            /// <exception cref="VerifyException"></exception>
            public static string BatteryTypeToDisplayOrDefault(double? batteryType, CollectionPoint2 cpType, string locale)
            {
                var value = BatteryTypeToDisplay(batteryType, cpType, locale);
                if (value == "User")
                    value = "SLA";
                return value;
            }

            /// <summary>
            /// Finds the type's description by the code's text (5.0 gives "5"), maps a lithium
            /// caption to its level caption, then returns that level's key as a double. It returns
            /// null for a non-lithium type or a level the level point lacks.
            /// </summary>
            public static double? LithiumBatteryToLevel(double batteryType, CollectionPoint2 cpLevel, CollectionPoint2 cpType)
            {
                if (cpType?.GetDescription()?.TryGetValue(batteryType.ToString(), out var value) == true)
                {
                    var level = value.CH switch
                    {
                        "LFP4S" => "12V",
                        "LNCM3S" => "12V",
                        "LFP8S" => "24V",
                        "LNCM6S" => "24V",
                        "LNCM7S" => "24V",
                        "LFP15S" => "48V",
                        "LFP16S" => "48V",
                        "LNCM13S" => "48V",
                        "LNCM14S" => "48V",
                        _ => null
                    };
                    if (string.IsNullOrEmpty(level))
                    {
                        return default;
                    }
                    else
                    {
                        // With no match FirstOrDefault gives a default pair whose Key is null,
                        // which the check below turns into null.
                        var _val = cpLevel.GetDescription()?.FirstOrDefault(i => i.Value.CH == level).Key;
                        if (string.IsNullOrEmpty(_val)) return default;
                        else return double.Parse(_val);
                    }
                }
                return default;
            }


            /// <summary>
            /// Throws VerifyException when the level code has no description, otherwise compares
            /// its Chinese caption with "Auto".
            /// </summary>
            public static bool CheckIsAutoLevel(double? voltageLevel, CollectionPoint2 cpLevel)
            {
                var display = cpLevel.GetDisplayValue(voltageLevel);
                if (!display.HasValue)
                    throw new VerifyException(ValmeTor.Resources.Language.Resources.Err_Battery_Type_Not_Matched);
                var levelZHCN = display.Value.Item2;
                return levelZHCN == "Auto";
            }

            /// <summary>
            /// Unlike the two checks below it skips the HasDescription test, so a point without
            /// descriptions reaches GetDisplayValue directly.
            /// </summary>
            public static bool CheckIsCustomBatteryType(double? batteryType, CollectionPoint2 cpType)
            {
                var display = cpType.GetDisplayValue(batteryType);
                if (!display.HasValue)
                    throw new VerifyException(ValmeTor.Resources.Language.Resources.Err_Battery_Type_Not_Matched);
                var typeZHCN = display.Value.Item2;
                return typeZHCN == "User";
            }


            /// <summary>
            /// A point without descriptions gives false rather than throwing; an unknown code still
            /// throws.
            /// </summary>
            public static bool CheckIsNomalBattery(double? batteryType, CollectionPoint2 cpType)
            {
                if (!cpType.HasDescription())
                    return false;
                var display = cpType.GetDisplayValue(batteryType);
                if (!display.HasValue)
                    throw new VerifyException(ValmeTor.Resources.Language.Resources.Err_Battery_Type_Not_Matched);
                var typeId = display.Value.Item2;
                return typeId.Equals("SLA")
                    || typeId.Equals("GEL")
                    || typeId.Equals("FLD");
            }
            /// <summary>
            /// Lithium means any caption starting with LFP or LNCM, so every cell count in
            /// GetBatteryTypes counts.
            /// </summary>
            public static bool CheckIsLithium(double? batteryType, CollectionPoint2 cpType)
            {
                if (!cpType.HasDescription())
                    return false;
                var display = cpType.GetDisplayValue(batteryType);
                if (!display.HasValue)
                    throw new VerifyException(ValmeTor.Resources.Language.Resources.Err_Battery_Type_Not_Matched);
                var typeId = display.Value.Item2;
                return typeId.StartsWith("LFP")
                    || typeId.StartsWith("LNCM");
            }
            /// <summary>
            /// A null filter keeps every level and Auto is always kept. Otherwise the trailing v or
            /// V is trimmed and the number compared: "110V" with filter 48 is dropped, and text
            /// that is not an integer is dropped too.
            /// </summary>
            public static bool VoltageLevelFilter(string level, double? filter)
            {
                if (filter.HasValue)
                {
                    if ("Auto".Equals(level))
                        return true;
                    if (int.TryParse(level.TrimEnd('v', 'V'), out var res))
                        return res <= filter;
                    return false;
                }
                else
                    return true;
            }
            /// <summary>
            /// Same as VoltageLevelFilter except that Auto is always dropped.
            /// </summary>
            public static bool VoltageLevelFilter2(string level, double? filter)
            {
                if ("Auto".Equals(level))
                    return false;
                return VoltageLevelFilter(level, filter);
            }
            // The type point's choices of one family: normal (SLA/GEL/FLD), custom (User) or all.
            public static ComboxItemViewModel<string>[] BatteryTypes(CollectionPoint2 cpType) => cpType.GetDisplayValueViewModel() ?? [];
            public static ComboxItemViewModel<string>[] NormalBatteryTypes(CollectionPoint2 cpType) => BatteryTypes(cpType).Where(i => i.CaptionZHCN is "SLA" or "GEL" or "FLD").ToArray();
            public static ComboxItemViewModel<string>[] CustomBatteryTypes(CollectionPoint2 cpType) => BatteryTypes(cpType).Where(i => i.CaptionZHCN == "User").ToArray();
            /// <summary>
            /// User depends only on allowUser; other types must appear in the level's list, so
            /// ("LFP8S", "24V") is true and ("LFP8S", "12V") is false.
            /// </summary>
            public static bool BatteryTypeFilter(string type, string level, bool allowUser)
            {
                if ("User".Equals(type))
                    return allowUser;
                return GetBatteryTypes(level).Contains(type);
            }
        }

    }
}

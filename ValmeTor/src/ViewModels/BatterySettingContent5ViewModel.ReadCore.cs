/*
 * Loads one station's battery settings into the shared cell dictionary and checks them before they
 * are written. ReadCore reads the product limits point first. It then reads the battery type,
 * voltage level and related points, fills the default and current cells, picks the type choice
 * list and turns cells on or off by battery category. VerifyCore3 looks up the factory defaults
 * using the default level text that ReadCore leaves in the default_VLEVEL cell, and checks each
 * default against its point's limits. VerifyCore4 checks the temperature compensation value alone.
 * The reserved device parameter helpers convert between its description items, bit types and plain
 * "1"/"0" strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

using CoreLib;
using CoreLib.Exceptions;
using CoreLib.Wpf;
using CoreLib.Wpf.ComponentModel;
using CoreLib.Wpf.Mvvm.Models;

using ValmeTor.Abstractions;
using ValmeTor.Internals;
using ValmeTor.Models;
using ValmeTor.ViewModels.Extension;

namespace ValmeTor.ViewModels
{
    partial class BatterySettingContent5ViewModel : BaseContentViewModel, ISettingContentViewModel, IExportSettingContentViewModel, IImportSettingContentViewModel
    {
        /// <summary>
        /// Checks the factory defaults that match the current battery type and level, and returns
        /// true when no check throws. Failures come out as exceptions, either VerifyException here
        /// or whatever VerifyUpLo2 raises.
        /// </summary>
        private async Task<bool> VerifyCore3()
        {
            // battery type
            string displayLevel = cellDict["default_VLEVEL"].Value?.ToString();
            CollectionPoint2 cpType = pointDict[SpecialIds.VTYPE];
            // double.Parse throws on a null or non-numeric cell value and uses the current
            // culture, so the current_VTYPE cell must hold a plain number.
            double currentCpTypeValue = double.Parse(cellDict.GetValueFromCellDict("current_VTYPE")?.ToString());
            // The type is turned into its zh-Hans display text whatever the UI language is,
            // because the default table is looked up by that form. ReadCore builds its lookup the
            // same way.
            var values = PointMapper.GetDefaultValues(PointMapper.BatteryTypeToDisplay(currentCpTypeValue, cpType, "zh-Hans"), displayLevel);

            // Custom and lithium types need 14 non-null defaults and other types need 13. For
            // example, a lithium lookup with 14 entries, one of them null, counts 13 and throws.
            if(PointMapper.CheckIsCustomBatteryType(currentCpTypeValue, cpType) || PointMapper.CheckIsLithium(currentCpTypeValue, cpType))
            {
                if(values.Values.Count(i => i != null) != 14)
                    throw new VerifyException(Resources.Language.Resources.Err_Not_Have_Default_Value_In_Current_Battery_Settings);
            }
            else
            {
                if(values.Values.Count(i => i != null) != 13)
                    throw new VerifyException(Resources.Language.Resources.Err_Not_Have_Default_Value_In_Current_Battery_Settings);
            }

            if (PointMapper.CheckIsCustomBatteryType(currentCpTypeValue, cpType) || PointMapper.CheckIsLithium(currentCpTypeValue, cpType))
            {
                if (values.Values.Count(i => i != null) != 14)
                    throw new VerifyException(Resources.Language.Resources.Err_Not_Have_Default_Value_In_Current_Battery_Settings);
            }
            else
            {
                if (values.Values.Count(i => i != null) != 13)
                    throw new VerifyException(Resources.Language.Resources.Err_Not_Have_Default_Value_In_Current_Battery_Settings);
            }

            // Each await checks one default against the point's limits in turn, so the first
            // failing point stops the rest. The 13 ids run from OVD to tempcmpcoe. Interpolating a
            // null double? gives an empty string. A key that is absent from the table makes the
            // indexer throw.
            await
            VerifyHelper.VerifyUpLo2(
                $"{values[SpecialIds.OVD]}",
                station.Id,
                realTimeDataCenter,
                pointManager,
                stationManager,
                SpecialIds.OVD,
                pointDict);

            await
            VerifyHelper.VerifyUpLo2(
                $"{values[SpecialIds.CLV]}",
                station.Id,
                realTimeDataCenter,
                pointManager,
                stationManager,
                SpecialIds.CLV,
                pointDict);

            await
            VerifyHelper.VerifyUpLo2(
                $"{values[SpecialIds.OVR]}",
                station.Id,
                realTimeDataCenter,
                pointManager,
                stationManager,
                SpecialIds.OVR,
                pointDict);

            await
            VerifyHelper.VerifyUpLo2(
                $"{values[SpecialIds.ECV]}",
                station.Id,
                realTimeDataCenter,
                pointManager,
                stationManager,
                SpecialIds.ECV,
                pointDict);

            await
            VerifyHelper.VerifyUpLo2(
                $"{values[SpecialIds.BCV]}",
                station.Id,
                realTimeDataCenter,
                pointManager,
                stationManager,
                SpecialIds.BCV,
                pointDict);

            await
           VerifyHelper.VerifyUpLo2(
               $"{values[SpecialIds.FCV]}",
               station.Id,
               realTimeDataCenter,
               pointManager,
               stationManager,
               SpecialIds.FCV,
               pointDict);

            await
            VerifyHelper.VerifyUpLo2(
                $"{values[SpecialIds.BVR]}",
                station.Id,
                realTimeDataCenter,
                pointManager,
                stationManager,
                SpecialIds.BVR,
                pointDict);

            await
            VerifyHelper.VerifyUpLo2(
                $"{values[SpecialIds.LVR]}",
                station.Id,
                realTimeDataCenter,
                pointManager,
                stationManager,
                SpecialIds.LVR,
                pointDict);

            await
            VerifyHelper.VerifyUpLo2(
                $"{values[SpecialIds.UVR]}",
                station.Id,
                realTimeDataCenter,
                pointManager,
                stationManager,
                SpecialIds.UVR,
                pointDict);

            await
            VerifyHelper.VerifyUpLo2(
                $"{values[SpecialIds.UVW]}",
                station.Id,
                realTimeDataCenter,
                pointManager,
                stationManager,
                SpecialIds.UVW,
                pointDict);

            await
            VerifyHelper.VerifyUpLo2(
                $"{values[SpecialIds.LVD]}",
                station.Id,
                realTimeDataCenter,
                pointManager,
                stationManager,
                SpecialIds.LVD,
                pointDict);

            await
            VerifyHelper.VerifyUpLo2(
                $"{values[SpecialIds.DLV]}",
                station.Id,
                realTimeDataCenter,
                pointManager,
                stationManager,
                SpecialIds.DLV,
                pointDict);

            await
            VerifyHelper.VerifyUpLo2(
                $"{values[SpecialIds.tempcmpcoe]}",
                station.Id,
                realTimeDataCenter,
                pointManager,
                stationManager,
                SpecialIds.tempcmpcoe,
                pointDict);

            return true;
        }

        /// <summary>
        /// Checks the current temperature compensation cell. It must be non-empty and numeric
        /// before the greater-than-zero check runs against the station's data.
        /// </summary>
        private async Task<bool> VerifyCore4()
        {
            var point = pointDict[SpecialIds.tempcmpcoe];

            var currentValue = cellDict.GetValueFromCellDict("current_tempcmpcoe")?.ToString();
            // The empty-value message names the point, while the non-number message on the next
            // line uses the localized field caption instead.
            ThrowHelper.CheckNull(currentValue, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty"), point.Name));
            ThrowHelper.CheckNumber(currentValue, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_Must_Be_Number"), Application.Current.FindResourceSafe<string>("Text_BatteryContent_Temperature_Compensation_Factor")));

            // This flag starts false and takes the result of the single check through |=, so the
            // method returns the inverse of that check.
            bool valueChanged = false;

            // 温补系数
            valueChanged |= await CheckGreatThanZero(
                currentValue,
                station.Id,
                realTimeDataCenter,
                pointManager,
                stationManager,
                SpecialIds.tempcmpcoe,
                pointDict,
                cellDict);

            // Returns true only when the limit check found no error.
            return !valueChanged;
        }

        /// <summary>
        /// Reads every battery point of the station and sets the dictionary cells in a fixed order.
        /// The type must be read before the level, and both must be read before the defaults loop,
        /// because each later step uses the values read earlier.
        /// </summary>
        private async Task ReadCore()
        {
            Guid stationId = station.Id;
            // The model limitations value is read once and passed as productValue to every
            // ReadCore2 call below.
            var productValue = await stationId.ReadOne(
                   (i) => i.PointId == SpecialIds.MODEL_LIMITATIONS,
                   realTimeDataCenter,
                   pointManager,
                   stationManager);

            {
                double batteryType;
                double voltageLevel;
                string voltageLevelDisplay;

                // 电池类型
                var cpType = pointDict[SpecialIds.VTYPE];
                var cpTypeRdata = await stationManager.Read(stationId, cpType);
                var cpTypeCell = cellDict[CellPrefix.Current + SpecialIds.VTYPE];
                cpTypeRdata.ReadCore2(cpType, cpTypeCell, productValue);
                // A null reading makes Convert.ChangeType throw InvalidCastException, which ends
                // the whole read.
                batteryType = (double)Convert.ChangeType(cpTypeRdata.GetData(out DataType _), typeof(double))!;

                // 显示的类型
                var displayBatteryType = PointMapper.BatteryTypeToDisplayOrDefault(batteryType, cpType, CoreLib.Wpf.ApplicationExtensions.GetCurrentLang(Application.Current));
                // Unlike the zh-Hans text used for the default lookup, this default cell shows the
                // type in the current UI language.
                cellDict["default_" + SpecialIds.VTYPE].Value = displayBatteryType;


                // 电池电压等级
                var cpLevel = pointDict[SpecialIds.VLEVEL];
                RawPointData cpLevelRdata = await stationManager.Read(stationId, cpLevel);
                var cpLevelCell = cellDict[CellPrefix.Current + SpecialIds.VLEVEL];
                voltageLevel = (double)Convert.ChangeType(cpLevelRdata.GetData(out DataType _), typeof(double))!;

                // 自动等级的实际电压
                var cpAuto = pointDict[SpecialIds.crtrattedbatvolt];
                RawPointData cpAutoRdata = await stationManager.Read(stationId, cpAuto);
                // Stored in a field, because LevelToDisplay below needs the actual voltage when
                // the level is automatic.
                actual_voltageLevel = (double)Convert.ChangeType(cpAutoRdata.GetData(out DataType _), typeof(double))!;

                // 电池电压等级 转 浮点放电电压值
                var cpLevelFilter = pointDict[SpecialIds.VLEVELFilter];
                RawPointData cpLevelFilterRdata = await stationManager.Read(stationId, cpLevelFilter);
                // Also kept in a field. It is not used anywhere else within ReadCore.
                vlevel_filter = (double)Convert.ChangeType(cpLevelFilterRdata.GetData(out DataType _), typeof(double))!;

                // 电池类型选择（常规电池、锂电池、自定义电池）
                if (PointMapper.CheckIsNomalBattery(batteryType, cpType))
                {
                    // The choice list for the type cell depends on the category read from the
                    // device. Each list is set through the dispatcher, and the three branches
                    // assign the same cell.
                    Application.Current.Invoke(() => cellDict["current_" + SpecialIds.VTYPE].ValueDescriptions = PointMapper.NormalBatteryTypes(cpType).ToCacheable(), DispatcherPriority.Normal);
                }
                else if (PointMapper.CheckIsCustomBatteryType(batteryType, cpType))
                {
                    Application.Current.Invoke(() => cellDict["current_" + SpecialIds.VTYPE].ValueDescriptions = PointMapper.CustomBatteryTypes(cpType).ToCacheable(), DispatcherPriority.Normal);
                }
                else
                {
                    Application.Current.Invoke(() => cellDict["current_" + SpecialIds.VTYPE].ValueDescriptions = PointMapper.BatteryTypes(cpType).ToCacheable(), DispatcherPriority.Normal);
                }

                // The level cell is filled only after the type's choice list is in place.
                cpLevelRdata.ReadCore2(cpLevel, cpLevelCell, productValue);
                voltageLevelDisplay = PointMapper.LevelToDisplay(voltageLevel, actual_voltageLevel, cpLevel, CoreLib.Wpf.ApplicationExtensions.GetCurrentLang(Application.Current), false);
                var cpLevelDefaultCell = cellDict["default_" + SpecialIds.VLEVEL];
                Application.Current.Invoke(() => cpLevelDefaultCell.Value = voltageLevelDisplay, DispatcherPriority.Normal);

                // Assigns the type cell its own value on the dispatcher after the default level is
                // set; the value does not change.
                Application.Current.Invoke(
                    () => cpTypeCell.Value = cpTypeCell.Value,
                    DispatcherPriority.Normal);

                // Auto level is shown with a percent unit and a fixed level in volts. The default
                // value is the same in both branches and only the unit differs: it stays the
                // display form, as the defaults are looked up by it.
                if (PointMapper.CheckIsAutoLevel(voltageLevel, cpLevel))
                {
                    Application.Current.Invoke(() => cellDict[$"unit_{SpecialIds.VLEVEL}"].Value = Resources.Language.Resources.Num_Percent_100_Abb, DispatcherPriority.Normal);
                    Application.Current.Invoke(() => cellDict[$"default_{SpecialIds.VLEVEL}"].Value = voltageLevelDisplay, DispatcherPriority.Normal);
                }
                else
                {
                    Application.Current.Invoke(() => cellDict[$"unit_{SpecialIds.VLEVEL}"].Value = "V", DispatcherPriority.Normal);
                    Application.Current.Invoke(() => cellDict[$"default_{SpecialIds.VLEVEL}"].Value = voltageLevelDisplay, DispatcherPriority.Normal);
                }
                // The unit cell is shown in both cases once its text has been chosen.
                Application.Current.Invoke(() => cellDict[$"unit_{SpecialIds.VLEVEL}"].Visibility = true, DispatcherPriority.Normal);

                // 当前计算完的电池类型绑定默认电池类型
                if (PointMapper.CheckIsLithium(batteryType, cpType)) // 锂电池
                {
                    // Lithium locks the level, the 12 voltage cells, the compensation factor and
                    // the reserved parameter, and hides the parameter's row. If the type matches
                    // none of the three categories, every enable state keeps its earlier value.
                    SetVoltageLevelEnable(false);
                    Set12BatteryEnable(false);
                    SetTempCmpcoeEnable(false);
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

                // 默认读取当前电池类型
                if (!voltageLevelEnable)
                {
                    // The voltageLevelEnable field is false only after a lithium type, or when an
                    // earlier call left it false. In that case the level cell is overwritten with
                    // the level derived from the battery type.
                    SetVoltageLevelFromBattery();
                }

                // 当前显示的等级
                var displayLevel = PointMapper.BatteryTypeToDisplay(batteryType, cpType, "zh-Hans");
                // The table uses the zh-Hans type text and the displayed level; for example, if
                // the level is automatic it is keyed by the same display form set above.
                var defaultValues = PointMapper.GetDefaultValues(displayLevel, voltageLevelDisplay);
                foreach (var point in pointDict.Values)
                {
                    // Type and level were already handled above, so reading them again would
                    // overwrite their cells.
                    if (point.PointId == SpecialIds.VLEVEL || point.PointId == SpecialIds.VTYPE)
                        continue;

                    if (point.PointId.IsInLithiumBatteryPoints() && cellDict.TryGetValue(CellPrefix.Default + point.PointId, out var cell2))
                    {
                        // The default cell is filled for each lithium battery point found in the
                        // dictionary. It is formatted with the point's decimals, and a null
                        // default leaves the cell null.
                        cell2.Value = defaultValues[point.PointId]?.ToString(point.Decimals.DecimalsToFormatString());
                    }

                    if (point.PointId.IsInLithiumBatteryPoints() && cellDict.TryGetValue(CellPrefix.Current + point.PointId, out var cell))
                    {
                        if (point.PointId == SpecialIds.tempcmpcoe && PointMapper.CheckIsLithium(batteryType, cpType))
                        {
                            // For lithium the compensation factor is forced to zero, using the
                            // point's decimals, and the device value is not read.
                            cellDict[CellPrefix.Current + SpecialIds.tempcmpcoe].Value = 0.0.ToString(point.Decimals.DecimalsToFormatString());
                            continue;
                        }

                        // 显示设备参数保留的特殊处理
                        if (point.PointId == SpecialIds.sysdeviceparareservel)
                        {
                            // 默认值列
                            SetSysDeviceParaReservelDefaultValue(defaultValues);

                            // 当前值列
                            // 锂电池、自定义电池允许设置
                            if (PointMapper.CheckIsLithium(batteryType, cpType))
                            {
                                SetSysDeviceParaReservelValueEnable();
                                continue;
                            }
                            else if (!PointMapper.CheckIsCustomBatteryType(batteryType, cpType))
                            {
                                // A normal type is set to the disabled value. A custom type falls
                                // through to the device read below, so the user can set it.
                                SetSysDeviceParaReservelValueDisable();
                                continue;
                            }
                        }

                        // 非特殊项目的正常设置
                        (await stationManager.Read(stationId, point)).ReadCore2(point, cell, productValue);
                    }
                }
            }
        }

        /// <summary>
        /// Besides the cell, it stores the flag that ReadCore checks to decide whether to derive
        /// the level from the battery type.
        /// </summary>
        private void SetVoltageLevelEnable(bool enable)
        {
            voltageLevelEnable = enable;
            cellDict["current_VLEVEL"].Enable = enable;
        }

        /// <summary>
        /// Reads the type back from the current_VTYPE cell, so that cell must already hold a
        /// numeric value. A null level from the mapping clears the level cell.
        /// </summary>
        private void SetVoltageLevelFromBattery()
        {
            var cpLevel = pointDict[SpecialIds.VLEVEL];
            var cpType = pointDict[SpecialIds.VTYPE];
            double batteryType = double.Parse(cellDict.GetValueFromCellDict("current_VTYPE")?.ToString());
            var levelCell = cellDict["current_VLEVEL"];
            double? level = PointMapper.LithiumBatteryToLevel(batteryType, cpLevel, cpType);
            levelCell.Value = level?.ToString();
        }

        /// <summary>
        /// These are the 12 voltage cells whose defaults VerifyCore3 checks, leaving out the
        /// compensation factor.
        /// </summary>
        private void Set12BatteryEnable(bool enable)
        {
            cellDict["current_OVD"].Enable = enable;
            cellDict["current_CLV"].Enable = enable;
            cellDict["current_OVR"].Enable = enable;
            cellDict["current_ECV"].Enable = enable;
            cellDict["current_BCV"].Enable = enable;
            cellDict["current_FCV"].Enable = enable;
            cellDict["current_BVR"].Enable = enable;
            cellDict["current_LVR"].Enable = enable;
            cellDict["current_UVR"].Enable = enable;
            cellDict["current_UVW"].Enable = enable;
            cellDict["current_LVD"].Enable = enable;
            cellDict["current_DLV"].Enable = enable;
        }

        private void SetTempCmpcoeEnable(bool enable)
        {
            cellDict["current_tempcmpcoe"].Enable = enable;
        }

        private void SetSysDeviceParaReservelEnable(bool enable)
        {
            cellDict["current_sysdeviceparareservel"].Enable = enable;
        }

        /// <summary>
        /// Stores the flag in a field and applies it to all five cells of the parameter's row:
        /// label, default, current, unit and info.
        /// </summary>
        private void SetSysDeviceParaReservelVisability(bool visability)
        {
            sysdeviceparareservel_visability = visability;
            cellDict["lb_sysdeviceparareservel"].Visibility = sysdeviceparareservel_visability;
            cellDict["default_sysdeviceparareservel"].Visibility = sysdeviceparareservel_visability;
            cellDict["current_sysdeviceparareservel"].Visibility = sysdeviceparareservel_visability;
            cellDict["unit_sysdeviceparareservel"].Visibility = sysdeviceparareservel_visability;
            cellDict["info_sysdeviceparareservel"].Visibility = sysdeviceparareservel_visability;
        }

        /// <summary>
        /// True for DT_位 and for the eight byte-bit types from bit 0 to bit 7; these are written as
        /// bool values instead of strings.
        /// </summary>
        private static bool IsBitDataType(DataType dataType)
        {
            return dataType == DataType.DT_位
                || dataType == DataType.DT_EXT_Byte_Bit_0
                || dataType == DataType.DT_EXT_Byte_Bit_1
                || dataType == DataType.DT_EXT_Byte_Bit_2
                || dataType == DataType.DT_EXT_Byte_Bit_3
                || dataType == DataType.DT_EXT_Byte_Bit_4
                || dataType == DataType.DT_EXT_Byte_Bit_5
                || dataType == DataType.DT_EXT_Byte_Bit_6
                || dataType == DataType.DT_EXT_Byte_Bit_7;
        }

        /// <summary>
        /// With descriptions, it selects the item whose CaptionZHCN matches the fixed caption. If
        /// no item matches, or the list is null, the cell keeps its value. Without descriptions, a
        /// bit type gets true and any other type gets "1".
        /// </summary>
        private void SetSysDeviceParaReservelValueEnable()
        {
            var point = pointDict[SpecialIds.sysdeviceparareservel];
            if (point.HasDescription())
            {
                var item = cellDict["current_sysdeviceparareservel"].ValueDescriptions?.FirstOrDefault(i => i.CaptionZHCN.Equals("使能"));
                if (item != null)
                {
                    cellDict["current_sysdeviceparareservel"].Value = item.Id;
                }
            }
            else
            {
                if (IsBitDataType(point.DataType))
                {
                    cellDict["current_sysdeviceparareservel"].Value = true;
                    return;
                }
                cellDict["current_sysdeviceparareservel"].Value = "1";
            }
        }

        /// <summary>
        /// Mirrors the enable setter with the other caption, false for bit types and "0" for other
        /// types.
        /// </summary>
        private void SetSysDeviceParaReservelValueDisable()
        {
            var point = pointDict[SpecialIds.sysdeviceparareservel];
            if (point.HasDescription())
            {
                var item = cellDict["current_sysdeviceparareservel"].ValueDescriptions?.FirstOrDefault(i => i.CaptionZHCN.Equals("不使能"));
                if (item != null)
                {
                    cellDict["current_sysdeviceparareservel"].Value = item.Id;
                }
            }
            else
            {
                if (IsBitDataType(point.DataType))
                {
                    cellDict["current_sysdeviceparareservel"].Value = false;
                    return;
                }
                cellDict["current_sysdeviceparareservel"].Value = "0";
            }
        }

        /// <summary>
        /// Unlike the setter, a point without descriptions returns the string "1" even for bit
        /// types. A missing caption item throws instead of being skipped.
        /// </summary>
        private string GetSysDeviceParaReservelValueEnable()
        {
            if (pointDict[SpecialIds.sysdeviceparareservel].HasDescription())
            {
                var item = cellDict["current_sysdeviceparareservel"].ValueDescriptions?.FirstOrDefault(i => i.CaptionZHCN.Equals("使能"));
                return item?.Id ?? throw new Exception("Missing SysDeviceParaReservel <使能>.");
            }
            return "1";
        }

        /// <summary>
        /// Returns the disabled form; when there are no descriptions it returns "0", and when the
        /// caption item is missing it throws.
        /// </summary>
        private string GetSysDeviceParaReservelValueDisable()
        {
            if (pointDict[SpecialIds.sysdeviceparareservel].HasDescription())
            {
                var item = cellDict["current_sysdeviceparareservel"].ValueDescriptions?.FirstOrDefault(i => i.CaptionZHCN.Equals("不使能"));
                return item?.Id ?? throw new Exception("Missing SysDeviceParaReservel <不使能>.");
            }
            return "0";
        }

        /// <summary>
        /// Maps the default to display text: 0 gives the disabled text and 1 the enabled text. Null
        /// or any other value, such as 2, falls to the discard arm and also shows disabled.
        /// </summary>
        private void SetSysDeviceParaReservelDefaultValue(Dictionary<string, double?> defaultValues)
        {
            var cell = cellDict["default_sysdeviceparareservel"];
            cell.Value = defaultValues[SpecialIds.sysdeviceparareservel] switch
            {
                0 => Application.Current.FindResourceStringSafe("Text_BatteryContent_Lithium_Battery_Enable_Disable"),
                1 => Application.Current.FindResourceStringSafe("Text_BatteryContent_Lithium_Battery_Enable_Enable"),
                _ => Application.Current.FindResourceStringSafe("Text_BatteryContent_Lithium_Battery_Enable_Disable"),
            };
        }

        /// <summary>
        /// The explicit interface member forwards to the view model's own Loaded method.
        /// </summary>
        Task ISettingContentViewModel.Loaded()
        {
            return Loaded();
        }
    }
}

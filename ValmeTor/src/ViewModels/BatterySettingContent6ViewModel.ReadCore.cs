/*
 * Reads the battery settings of one station device into the page's cell dictionary, and checks
 * them before they are written. ReadCore reads the battery type and the voltage level first. It
 * then fills the current and default columns and shows, hides, enables or disables rows by battery
 * type. Last, it reads each lithium-list point into its current cell. The private setters keep the
 * voltageLevelEnable and sysdeviceparareservel_visability fields in step with the cells they
 * change. VerifyCore3 finds its default table from the type and from the level string that
 * ReadCore left in default_VLEVEL, so a read must run first; VerifyCore4 checks only the
 * temperature compensation entry.
 */
using CoreLib.Events;
using CoreLib.IO;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using CoreLib.Exceptions;
using CoreLib.Wpf;
using ValmeTor.Abstractions;
using ValmeTor.Events;
using ValmeTor.Internals;
using ValmeTor.Models;
using ValmeTor.Resources.Language;
using ValmeTor.ViewModels.Extension;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using CoreLib.Wpf.Mvvm.Models;
using System.Windows;
using System.Windows.Controls;
using ValmeTor.Views.Controls;
using System.Windows.Data;

namespace ValmeTor.ViewModels
{
    internal partial class BatterySettingContent6ViewModel : BaseContentViewModel, ISettingContentViewModel, IExportSettingContentViewModel, IImportSettingContentViewModel
    {
        #region private method
        /// <summary>
        /// Checks that the default table for the current type and level is complete, and that each
        /// of its thirteen checked values passes the station's limits for its point. It returns
        /// true once nothing has thrown; every failure surfaces as an exception, never as false.
        /// </summary>
        private async Task<bool> VerifyCore3()
        {
            // The level is the display string that ReadCore wrote into the default column and also
            // passed to GetDefaultValues, so both lookups reach the same table entry. A null cell
            // value gives a null level.
            string vlevel = cellDict["default_VLEVEL"].Value?.ToString();
            var cpType = pointDict["VTYPE"];
            string current_VType = PointsViewModelExtensions.GetValueFromCellDict(cellDict, "current_VTYPE")?.ToString();
            // double.Parse throws when the current type cell is empty or not numeric, so a type
            // must already have been read into that cell.
            var current_Type = double.Parse(current_VType);
            // The type is mapped to its zh-Hans display, as in ReadCore's default lookup, so the
            // table key does not change with the UI language.
            var batteryType = PointMapper.BatteryTypeToDisplay(current_Type, cpType, "zh-Hans");
            var defaultValues = PointMapper.GetDefaultValues(batteryType, vlevel);
            // Custom and lithium types need fourteen non-null defaults and every other type needs
            // thirteen. A table with a missing or extra value is rejected before any limit check
            // runs. Example: a normal type whose table has twelve filled values throws here.
            if (PointMapper.CheckIsCustomBatteryType(current_Type, cpType) || PointMapper.CheckIsLithium(current_Type, cpType))
            {
                if (defaultValues.Values.Count(i => i != null) != 14)
                    throw new VerifyException(Resources.Language.Resources.Err_Not_Have_Default_Value_In_Current_Battery_Settings);
            }
            else
            {
                if (defaultValues.Values.Count(i => i != null) != 13)
                    throw new VerifyException(Resources.Language.Resources.Err_Not_Have_Default_Value_In_Current_Battery_Settings);
            }
            if (PointMapper.CheckIsCustomBatteryType(current_Type, cpType) || PointMapper.CheckIsLithium(current_Type, cpType))
            {
                if (defaultValues.Values.Count(i => i != null) != 14)
                    throw new VerifyException(Resources.Language.Resources.Err_Not_Have_Default_Value_In_Current_Battery_Settings);
            }
            else
            {
                if (defaultValues.Values.Count(i => i != null) != 13)
                    throw new VerifyException(Resources.Language.Resources.Err_Not_Have_Default_Value_In_Current_Battery_Settings);
            }
            // Each default is passed as text, and a null default interpolates to an empty string.
            // The checks are awaited one after another, so the first point that fails stops the
            // rest. sysdeviceparareservel is not among the thirteen points checked.
            await VerifyHelper.VerifyUpLo2($"{defaultValues["OVD"]}", station.Id, realTimeDataCenter, pointManager, stationManager, "OVD", pointDict);
            await VerifyHelper.VerifyUpLo2($"{defaultValues["CLV"]}", station.Id, realTimeDataCenter, pointManager, stationManager, "CLV", pointDict);
            await VerifyHelper.VerifyUpLo2($"{defaultValues["OVR"]}", station.Id, realTimeDataCenter, pointManager, stationManager, "OVR", pointDict);
            await VerifyHelper.VerifyUpLo2($"{defaultValues["ECV"]}", station.Id, realTimeDataCenter, pointManager, stationManager, "ECV", pointDict);
            await VerifyHelper.VerifyUpLo2($"{defaultValues["BCV"]}", station.Id, realTimeDataCenter, pointManager, stationManager, "BCV", pointDict);
            await VerifyHelper.VerifyUpLo2($"{defaultValues["FCV"]}", station.Id, realTimeDataCenter, pointManager, stationManager, "FCV", pointDict);
            await VerifyHelper.VerifyUpLo2($"{defaultValues["BVR"]}", station.Id, realTimeDataCenter, pointManager, stationManager, "BVR", pointDict);
            await VerifyHelper.VerifyUpLo2($"{defaultValues["LVR"]}", station.Id, realTimeDataCenter, pointManager, stationManager, "LVR", pointDict);
            await VerifyHelper.VerifyUpLo2($"{defaultValues["UVR"]}", station.Id, realTimeDataCenter, pointManager, stationManager, "UVR", pointDict);
            await VerifyHelper.VerifyUpLo2($"{defaultValues["UVW"]}", station.Id, realTimeDataCenter, pointManager, stationManager, "UVW", pointDict);
            await VerifyHelper.VerifyUpLo2($"{defaultValues["LVD"]}", station.Id, realTimeDataCenter, pointManager, stationManager, "LVD", pointDict);
            await VerifyHelper.VerifyUpLo2($"{defaultValues["DLV"]}", station.Id, realTimeDataCenter, pointManager, stationManager, "DLV", pointDict);
            await VerifyHelper.VerifyUpLo2($"{defaultValues["tempcmpcoe"]}", station.Id, realTimeDataCenter, pointManager, stationManager, "tempcmpcoe", pointDict);
            // Reaching this line means every count and limit check above passed.
            return true;
        }
        private async Task<bool> VerifyCore4()
        {
            // Only the temperature compensation factor is written here. It must be non-empty and
            // numeric before the limit check runs, and either failed check throws before the device is
            // touched.
            var cpTemperatureCompensationCoefficient = pointDict["tempcmpcoe"];
            // The value comes from the current column cell, not from the default column or from a
            // fresh device read.
            var value = PointsViewModelExtensions.GetValueFromCellDict(cellDict, "current_tempcmpcoe")?.ToString();
            // The empty-value message names the point by its Name, while the number message below
            // uses a resource label for the same entry.
            ThrowHelper.CheckNull(value, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty"), cpTemperatureCompensationCoefficient.Name));
            ThrowHelper.CheckNumber(value, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_Must_Be_Number"), Application.Current.FindResourceSafe<string>("Text_BatteryContent_Temperature_Compensation_Factor")));
            // The limit check's result is OR-ed into the flag and then negated. The method returns true
            // only when the check reported no error.
            bool flag = false;
            flag |= await BatterySettingContent5ViewModel.CheckGreatThanZero(value, station.Id, realTimeDataCenter, pointManager, stationManager, "tempcmpcoe", pointDict, cellDict);
            return !flag;
        }
        /// <summary>
        /// Refreshes the page from the device. The type is read first because every later branch,
        /// enable state and default lookup keys on batteryType. The device reads are awaited one at
        /// a time.
        /// </summary>
        private async Task ReadCore()
        {
            // The model limitation value is read once and handed to every ReadCore2 call below, so
            // each cell is filled under the same product limits.
            var productValue = await StationManagerExtensions.ReadOne(station.Id, i => i.PointId == "ModelLimitations", realTimeDataCenter, pointManager, stationManager);
            var cpType = pointDict["VTYPE"];
            var t = await stationManager.Read(station.Id, cpType);
            var cellDict_bind1 = cellDict["current_VTYPE"];
            // ReadCore2 fills the current type cell from the raw read. The same raw data is then
            // converted to double for the type checks that follow.
            PointsViewModelExtensions.ReadCore2(t, cpType, cellDict_bind1, productValue);
            // Convert.ChangeType throws if the device data cannot become a double, which aborts
            // the whole read before any row changes.
            var batteryType = (double)Convert.ChangeType(t.GetData(out _), typeof(double));
            // The default column shows the type in the current UI language, unlike the zh-Hans
            // name used as the key for table lookups.
            var current_display_bindding = PointMapper.BatteryTypeToDisplayOrDefault(batteryType, cpType, Application.Current.GetCurrentLang());
            cellDict["default_VTYPE"].Value = current_display_bindding;
            var cpLevel = pointDict["VLEVEL"];
            var cpLevelRdata = await stationManager.Read(station.Id, cpLevel);
            var cellDict_bind2 = cellDict["current_VLEVEL"];
            var voltageLevel = (double)Convert.ChangeType(cpLevelRdata.GetData(out _), typeof(double));
            // The rated voltage and the level filter are kept in fields instead of locals;
            // actual_voltageLevel also feeds both LevelToDisplay calls below.
            actual_voltageLevel = (double)Convert.ChangeType((await stationManager.Read(station.Id, pointDict["crtrattedbatvolt"])).GetData(out _), typeof(double));
            vlevel_filter = (double)Convert.ChangeType((await stationManager.Read(station.Id, pointDict["VLEVELFilter"])).GetData(out _), typeof(double));
            // Normal and custom batteries show the twelve voltage rows in both the default and
            // current columns. Every other type, lithium included, hides all of them.
            // The three branches must stay in step, or rows leak between types.
            if (PointMapper.CheckIsNomalBattery(batteryType, cpType))
            {
                // All twenty-four visibility changes run in a single Invoke call, so the rows
                // switch together.
                Application.Current.Invoke(() =>
                {
                    cellDict[PointMapper.Default + PointMapper.OVD].Visibility = true;
                    cellDict[PointMapper.Default + PointMapper.CLV].Visibility = true;
                    cellDict[PointMapper.Default + PointMapper.OVR].Visibility = true;
                    cellDict[PointMapper.Default + PointMapper.ECV].Visibility = true;
                    cellDict[PointMapper.Default + PointMapper.BCV].Visibility = true;
                    cellDict[PointMapper.Default + PointMapper.FCV].Visibility = true;
                    cellDict[PointMapper.Default + PointMapper.BVR].Visibility = true;
                    cellDict[PointMapper.Default + PointMapper.LVR].Visibility = true;
                    cellDict[PointMapper.Default + PointMapper.UVR].Visibility = true;
                    cellDict[PointMapper.Default + PointMapper.UVW].Visibility = true;
                    cellDict[PointMapper.Default + PointMapper.LVD].Visibility = true;
                    cellDict[PointMapper.Default + PointMapper.DLV].Visibility = true;

                    cellDict["current_" + PointMapper.OVD].Visibility = true;
                    cellDict["current_" + PointMapper.CLV].Visibility = true;
                    cellDict["current_" + PointMapper.OVR].Visibility = true;
                    cellDict["current_" + PointMapper.ECV].Visibility = true;
                    cellDict["current_" + PointMapper.BCV].Visibility = true;
                    cellDict["current_" + PointMapper.FCV].Visibility = true;
                    cellDict["current_" + PointMapper.BVR].Visibility = true;
                    cellDict["current_" + PointMapper.LVR].Visibility = true;
                    cellDict["current_" + PointMapper.UVR].Visibility = true;
                    cellDict["current_" + PointMapper.UVW].Visibility = true;
                    cellDict["current_" + PointMapper.LVD].Visibility = true;
                    cellDict["current_" + PointMapper.DLV].Visibility = true;
                });
            }
            else if (PointMapper.CheckIsCustomBatteryType(batteryType, cpType))
            {
                Application.Current.Invoke(() =>
                {
                    cellDict[PointMapper.Default + PointMapper.OVD].Visibility = true;
                    cellDict[PointMapper.Default + PointMapper.CLV].Visibility = true;
                    cellDict[PointMapper.Default + PointMapper.OVR].Visibility = true;
                    cellDict[PointMapper.Default + PointMapper.ECV].Visibility = true;
                    cellDict[PointMapper.Default + PointMapper.BCV].Visibility = true;
                    cellDict[PointMapper.Default + PointMapper.FCV].Visibility = true;
                    cellDict[PointMapper.Default + PointMapper.BVR].Visibility = true;
                    cellDict[PointMapper.Default + PointMapper.LVR].Visibility = true;
                    cellDict[PointMapper.Default + PointMapper.UVR].Visibility = true;
                    cellDict[PointMapper.Default + PointMapper.UVW].Visibility = true;
                    cellDict[PointMapper.Default + PointMapper.LVD].Visibility = true;
                    cellDict[PointMapper.Default + PointMapper.DLV].Visibility = true;

                    cellDict["current_" + PointMapper.OVD].Visibility = true;
                    cellDict["current_" + PointMapper.CLV].Visibility = true;
                    cellDict["current_" + PointMapper.OVR].Visibility = true;
                    cellDict["current_" + PointMapper.ECV].Visibility = true;
                    cellDict["current_" + PointMapper.BCV].Visibility = true;
                    cellDict["current_" + PointMapper.FCV].Visibility = true;
                    cellDict["current_" + PointMapper.BVR].Visibility = true;
                    cellDict["current_" + PointMapper.LVR].Visibility = true;
                    cellDict["current_" + PointMapper.UVR].Visibility = true;
                    cellDict["current_" + PointMapper.UVW].Visibility = true;
                    cellDict["current_" + PointMapper.LVD].Visibility = true;
                    cellDict["current_" + PointMapper.DLV].Visibility = true;
                });
            }
            else
            {
                // This branch also catches a type value that neither check recognizes, so unknown
                // types show no voltage rows.
                Application.Current.Invoke(() =>
                {
                    cellDict[PointMapper.Default + PointMapper.OVD].Visibility = false;
                    cellDict[PointMapper.Default + PointMapper.CLV].Visibility = false;
                    cellDict[PointMapper.Default + PointMapper.OVR].Visibility = false;
                    cellDict[PointMapper.Default + PointMapper.ECV].Visibility = false;
                    cellDict[PointMapper.Default + PointMapper.BCV].Visibility = false;
                    cellDict[PointMapper.Default + PointMapper.FCV].Visibility = false;
                    cellDict[PointMapper.Default + PointMapper.BVR].Visibility = false;
                    cellDict[PointMapper.Default + PointMapper.LVR].Visibility = false;
                    cellDict[PointMapper.Default + PointMapper.UVR].Visibility = false;
                    cellDict[PointMapper.Default + PointMapper.UVW].Visibility = false;
                    cellDict[PointMapper.Default + PointMapper.LVD].Visibility = false;
                    cellDict[PointMapper.Default + PointMapper.DLV].Visibility = false;

                    cellDict["current_" + PointMapper.OVD].Visibility = false;
                    cellDict["current_" + PointMapper.CLV].Visibility = false;
                    cellDict["current_" + PointMapper.OVR].Visibility = false;
                    cellDict["current_" + PointMapper.ECV].Visibility = false;
                    cellDict["current_" + PointMapper.BCV].Visibility = false;
                    cellDict["current_" + PointMapper.FCV].Visibility = false;
                    cellDict["current_" + PointMapper.BVR].Visibility = false;
                    cellDict["current_" + PointMapper.LVR].Visibility = false;
                    cellDict["current_" + PointMapper.UVR].Visibility = false;
                    cellDict["current_" + PointMapper.UVW].Visibility = false;
                    cellDict["current_" + PointMapper.LVD].Visibility = false;
                    cellDict["current_" + PointMapper.DLV].Visibility = false;
                });
            }
            // The level cell is filled from the read taken earlier; voltageLevel above was
            // converted from that same data.
            PointsViewModelExtensions.ReadCore2(cpLevelRdata, cpLevel, cellDict_bind2, productValue);
            // With false as the last argument this gives the plain level display. That string is
            // shown in the default column and is also the level key for the default table below
            // and in VerifyCore3.
            var voltageLevelDisplay = PointMapper.LevelToDisplay(voltageLevel, actual_voltageLevel, cpLevel, Application.Current.GetCurrentLang(), false);
            var cpLevelDefaultCell = cellDict["default_VLEVEL"];

            Application.Current.Invoke(() =>
            {
                cpLevelDefaultCell.Value = voltageLevelDisplay;
            });
            object _value = cellDict_bind1.Value;
            var voltage_display_filter = PointMapper.LevelToDisplay(voltageLevel, actual_voltageLevel, cpLevel, Application.Current.GetCurrentLang(), true);
            // In auto level the default level is shown; for a fixed level it is hidden.
            if (PointMapper.CheckIsAutoLevel(voltageLevel, cpLevel))
            {
                Application.Current.Invoke(() =>
                {
                    cellDict[PointMapper.Default + PointMapper.VLEVEL].Visibility = true;
                });
            }
            else
            {
                Application.Current.Invoke(() =>
                {
                    cellDict[PointMapper.Default + PointMapper.VLEVEL].Visibility = false;
                });
            }
            // Enable states are checked in a different order from the visibility pass, lithium
            // first. Lithium locks the level, the twelve voltages, compensation and the reserve
            // row. Custom opens all of them. Normal opens only the level and compensation. A type
            // that matches none of the three leaves the enable states and voltageLevelEnable as
            // the previous read set them.
            if (PointMapper.CheckIsLithium(batteryType, cpType))
            {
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

            // While the level cell is locked, its value is derived from the battery type,
            // replacing what ReadCore2 wrote there. For normal and custom types the device value
            // stays.
            if (!voltageLevelEnable)
            {
                SetVoltageLevelFromBattery();
            }
            // The table key is the zh-Hans type name plus the localized level display; VerifyCore3
            // rebuilds the same key from default_VLEVEL.
            var defaultValues = PointMapper.GetDefaultValues(PointMapper.BatteryTypeToDisplay(batteryType, cpType, "zh-Hans"), voltageLevelDisplay);
            foreach (var point in pointDict.Values)
            {
                // Type and level were already handled above; past this point only points in the
                // lithium list are filled.
                if (point.PointId == "VLEVEL" || point.PointId == "VTYPE")
                    continue;
                if (point.PointId.IsInLithiumBatteryPoints())
                {
                    if (cellDict.TryGetValue("default_" + point.PointId, out var cellDict_default2))
                    {
                        // A null default leaves the cell value null. Otherwise the value is
                        // formatted with the point's decimal setting.
                        cellDict_default2.Value = defaultValues[point.PointId]?.ToString(point.Decimals.DecimalsToFormatString());
                    }
                }
                if (point.PointId.IsInLithiumBatteryPoints())
                {
                    if (cellDict.TryGetValue("current_" + point.PointId, out var cellDict_current2))
                    {
                        if (point.PointId == "tempcmpcoe")
                        {
                            if (PointMapper.CheckIsLithium(batteryType, cpType))
                            {
                                // For lithium the compensation value is shown as zero, formatted
                                // with the point's decimals, and the device is not read for it.
                                cellDict["current_tempcmpcoe"].Value = 0.0.ToString(point.Decimals.DecimalsToFormatString());
                                continue;
                            }
                        }
                        // The reserve row's default text is set for every type. Lithium forces the
                        // enabled value, and normal or any other non-custom type forces the
                        // disabled value, both without a device read. Only a custom type falls
                        // through to the device read below.
                        if (point.PointId == "sysdeviceparareservel")
                        {
                            SetSysDeviceParaReservelDefaultValue(defaultValues);
                            if (PointMapper.CheckIsLithium(batteryType, cpType))
                            {
                                SetSysDeviceParaReservelValueEnable();
                                continue;
                            }
                            else if (!PointMapper.CheckIsCustomBatteryType(batteryType, cpType))
                            {
                                SetSysDeviceParaReservelValueDisable();
                                continue;
                            }
                        }

                        // Each remaining point costs one awaited device read, so the refresh time
                        // grows with the number of lithium-list points.
                        var t2 = await stationManager.Read(station.Id, point);
                        PointsViewModelExtensions.ReadCore2(t2, point, cellDict_current2, productValue);
                    }
                }
            }
        }
        /// <summary>
        /// Keeps voltageLevelEnable in step with the level cell's Enable flag; ReadCore checks the
        /// field to decide whether to derive the level from the type.
        /// </summary>
        private void SetVoltageLevelEnable(bool enable)
        {
            voltageLevelEnable = enable;
            cellDict["current_VLEVEL"].Enable = enable;
        }
        /// <summary>
        /// Derives the level from the type already in the current type cell. double.Parse throws if
        /// that cell is empty, and a null mapping result leaves the level cell null.
        /// </summary>
        private void SetVoltageLevelFromBattery()
        {
            var cpLevel = pointDict["VLEVEL"];
            var cpType = pointDict["VTYPE"];
            var batteryType = double.Parse(PointsViewModelExtensions.GetValueFromCellDict(cellDict, "current_VTYPE")?.ToString());
            var cellLevel = cellDict["current_VLEVEL"];
            cellLevel.Value = PointMapper.LithiumBatteryToLevel(batteryType, cpLevel, cpType)?.ToString();
        }
        /// <summary>
        /// Locks or unlocks the twelve voltage entries in the current column only; their
        /// default-column cells are not touched.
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
        /// <summary>
        /// Only Enable changes here; the row's visibility is set separately by
        /// SetSysDeviceParaReservelVisability.
        /// </summary>
        private void SetSysDeviceParaReservelEnable(bool enable)
        {
            cellDict["current_sysdeviceparareservel"].Enable = enable;
        }
        /// <summary>
        /// Applies one flag to all five cells of the reserve row (label, default, current, unit and
        /// info) and stores it in the field.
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
        /// Writes the enabled value in the form the point's cell expects. That is the Id of the
        /// description captioned 使能, true for a single-bit data type, or "1" for any other type. If
        /// descriptions exist but none has that caption, the cell keeps its old value.
        /// </summary>
        private void SetSysDeviceParaReservelValueEnable()
        {
            var cpSysDeviceParaReservel = pointDict["sysdeviceparareservel"];
            if (cpSysDeviceParaReservel.HasDescription())
            {
                var item = cellDict["current_sysdeviceparareservel"].ValueDescriptions?.FirstOrDefault(i => i.CaptionZHCN.Equals("使能"));
                if (item != null)
                {
                    cellDict["current_sysdeviceparareservel"].Value = item.Id;
                }
            }
            else if (cpSysDeviceParaReservel.DataType == DataType.DT_位
                || cpSysDeviceParaReservel.DataType == DataType.DT_EXT_Byte_Bit_0
                || cpSysDeviceParaReservel.DataType == DataType.DT_EXT_Byte_Bit_1
                || cpSysDeviceParaReservel.DataType == DataType.DT_EXT_Byte_Bit_2
                || cpSysDeviceParaReservel.DataType == DataType.DT_EXT_Byte_Bit_3
                || cpSysDeviceParaReservel.DataType == DataType.DT_EXT_Byte_Bit_4
                || cpSysDeviceParaReservel.DataType == DataType.DT_EXT_Byte_Bit_5
                || cpSysDeviceParaReservel.DataType == DataType.DT_EXT_Byte_Bit_6
                || cpSysDeviceParaReservel.DataType == DataType.DT_EXT_Byte_Bit_7)
            {
                cellDict["current_sysdeviceparareservel"].Value = true;
            }
            else
            {
                cellDict["current_sysdeviceparareservel"].Value = "1";
            }
        }
        /// <summary>
        /// Mirrors the enable setter: the Id of the description captioned 不使能, false for a bit
        /// type, or "0". A missing caption likewise leaves the cell unchanged.
        /// </summary>
        private void SetSysDeviceParaReservelValueDisable()
        {
            var cpSysDeviceParaReservel = pointDict["sysdeviceparareservel"];
            if (cpSysDeviceParaReservel.HasDescription())
            {
                var item = cellDict["current_sysdeviceparareservel"].ValueDescriptions?.FirstOrDefault(i => i.CaptionZHCN.Equals("不使能"));
                if (item != null)
                {
                    cellDict["current_sysdeviceparareservel"].Value = item.Id;
                }
            }
            else if (cpSysDeviceParaReservel.DataType == DataType.DT_位
                || cpSysDeviceParaReservel.DataType == DataType.DT_EXT_Byte_Bit_0
                || cpSysDeviceParaReservel.DataType == DataType.DT_EXT_Byte_Bit_1
                || cpSysDeviceParaReservel.DataType == DataType.DT_EXT_Byte_Bit_2
                || cpSysDeviceParaReservel.DataType == DataType.DT_EXT_Byte_Bit_3
                || cpSysDeviceParaReservel.DataType == DataType.DT_EXT_Byte_Bit_4
                || cpSysDeviceParaReservel.DataType == DataType.DT_EXT_Byte_Bit_5
                || cpSysDeviceParaReservel.DataType == DataType.DT_EXT_Byte_Bit_6
                || cpSysDeviceParaReservel.DataType == DataType.DT_EXT_Byte_Bit_7)
            {
                cellDict["current_sysdeviceparareservel"].Value = false;
            }
            else
            {
                cellDict["current_sysdeviceparareservel"].Value = "0";
            }
        }
        /// <summary>
        /// Gives the enabled value as a string for writing. Unlike the setter, a missing 使能
        /// description throws instead of passing silently, and bit types get "1" rather than true.
        /// </summary>
        private string GetSysDeviceParaReservelValueEnable()
        {
            if (pointDict["sysdeviceparareservel"].HasDescription())
            {
                var id = cellDict["current_sysdeviceparareservel"].ValueDescriptions?.FirstOrDefault(i => i.CaptionZHCN.Equals("使能"))?.Id;
                if (id == null)
                    throw new Exception("Missing SysDeviceParaReservel <使能>.");
                return id;
            }
            return "1";
        }
        /// <summary>
        /// Same as the getter above for the disabled value: the Id of the 不使能 description, or "0".
        /// A missing description throws.
        /// </summary>
        private string GetSysDeviceParaReservelValueDisable()
        {
            if (pointDict["sysdeviceparareservel"].HasDescription())
            {
                var id = cellDict["current_sysdeviceparareservel"].ValueDescriptions?.FirstOrDefault(i => i.CaptionZHCN.Equals("不使能"))?.Id;
                if (id == null)
                    throw new Exception("Missing SysDeviceParaReservel <不使能>.");
                return id;
            }
            return "0";
        }
        /// <summary>
        /// Only an exact 1 shows the enable text; 0, any other number or null shows the disable
        /// text. Example: 1.0 shows enable, 0.5 shows disable. The dictionary indexer throws
        /// KeyNotFoundException if the table has no sysdeviceparareservel key.
        /// </summary>
        private void SetSysDeviceParaReservelDefaultValue(Dictionary<string, double?> defaultValues)
        {
            var cellDefault = cellDict["default_sysdeviceparareservel"];
            cellDefault.Value = defaultValues["sysdeviceparareservel"] == 1d
                ? Application.Current.FindResourceStringSafe("Text_BatteryContent_Lithium_Battery_Enable_Enable")
                : Application.Current.FindResourceStringSafe("Text_BatteryContent_Lithium_Battery_Enable_Disable");
        }
        #endregion
        #region public method
        /// <summary>
        /// The explicit interface member forwards to the class's own Loaded, so callers through
        /// ISettingContentViewModel get the same task.
        /// </summary>
        Task ISettingContentViewModel.Loaded()
        {
            return Loaded();
        }
        #endregion
    }
}

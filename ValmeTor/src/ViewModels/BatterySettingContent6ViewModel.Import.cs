/*
 * Imports battery settings from a map of point id to text in the given language and loads them
 * into this view model's cells, then verifies them, writes them to the station and reads them
 * back. Each imported text has its unit removed, is turned from a localized description into a
 * value, is checked by VerifyHelper.VerifyUpLo3 and is converted through RawPointData into its
 * current_ cell. The battery type chosen by the import decides the voltage-level label, which
 * controls are enabled and the defaults shown in default_ cells. The four text-update flags are
 * off during both phases and are restored in finally blocks.
 */
using AutoMapper;
using CoreLib.Exceptions;
using CoreLib.Wpf;
using ValmeTor.Abstractions;
using ValmeTor.Internals;
using ValmeTor.Models;
using ValmeTor.Resources.Language;
using ValmeTor.ViewModels.Extension;
using MessagePipe;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Languages = ValmeTor.Resources.Language.Resources;

namespace ValmeTor.ViewModels;

internal partial class BatterySettingContent6ViewModel : BaseContentViewModel, ISettingContentViewModel, IExportSettingContentViewModel, IImportSettingContentViewModel
{
    public async Task Import(string language, IDictionary<string, string> values)
    {
        var id = station.Id;

        // If the station has no point set, only a warning is logged and the method returns before
        // any flag or cell is touched.
        if (!pointManager.TryGetPoints2(id, out var onoffpoints, out var playload, out var actionpoints, out var gridpoints, out var battery))
        {
            logger.LogWarning("Station<{station}> do not has points.", station.Name);
            return;
        }

        try
        {
            // These flags are cleared before any cell changes and reset in the finally block, so
            // an exception part-way through still leaves them true.
            this.voltageLevelTextCanUpdate = false;
            this.batteryTypeTextCanUpdate = false;
            this.voltageLevelTextCanUpdate2 = false;
            this.batteryTypeTextCanUpdate2 = false;

            // The ModelLimitations point is read once here and the same value is passed to every
            // ReadCore2 call below.
            var modelLimitations = await id.ReadOne(i => i.PointId == "ModelLimitations", realTimeDataCenter, pointManager, stationManager);
            var modelLimitationValue = modelLimitations;

            var currentVTYPE = this.pointDict["VTYPE"];

            // Every key read from values must be present in the map.
            string vtype = values["VTYPE"];

            // The unit is cut off at its first occurrence: with Unit "V", "48V" gives IndexOf 2
            // and keeps "48". When the unit is absent, IndexOf is -1 and the whole text is kept.
            if (!string.IsNullOrEmpty(currentVTYPE.Unit))
            {
                var index = vtype.IndexOf(currentVTYPE.Unit);
                vtype = vtype.Substring(0, index < 0 ? vtype.Length : index);
            }

            vtype = currentVTYPE.GetValueByDescription(vtype, language);

            // This is awaited before conversion, so an exception it raises ends the import before
            // the VTYPE cell is filled.
            await VerifyHelper.VerifyUpLo3(vtype, id, realTimeDataCenter, pointManager, stationManager, currentVTYPE);

            var vtype2 = currentVTYPE.DataType;
            var vtype3 = vtype;
            var bitarrbox = currentVTYPE.BitArray != null ? new BitArrayBox(currentVTYPE.BitArray, currentVTYPE.BitArrayDescription2) : null;
            var vtype4 = bitarrbox?.ToItem();
            var vtype5 = currentVTYPE.ControlFormula;
            var vtype6 = currentVTYPE.PollFormula;
            // The raw value is built from the point's data type, the imported text, the optional
            // bit-array item and both formulas, in the same way for every imported point.
            var vtyperaw = RawPointData.FromString(vtype2, vtype3, vtype4, vtype5, vtype6);

            var current_VTYPE = this.cellDict["current_VTYPE"];

            vtyperaw.ReadCore2(currentVTYPE, current_VTYPE, modelLimitationValue);
            // The numeric battery type drives every branch below.
            var batteryType = (double)Convert.ChangeType(vtyperaw.GetData(out _), typeof(double));
            // The default_VTYPE cell shows the battery type as display text in the current UI
            // language.
            var defaultbtype = PointMapper.BatteryTypeToDisplayOrDefault(batteryType, currentVTYPE, System.Windows.Application.Current.GetCurrentLang());

            var past_current_VTYPE = this.cellDict["default_VTYPE"];

            past_current_VTYPE.Value = defaultbtype;

            var currentVLEVEL = this.pointDict["VLEVEL"];

            string vlevel = values["VLEVEL"];

            if (!string.IsNullOrEmpty(currentVLEVEL.Unit))
            {
                var index = vlevel.IndexOf(currentVLEVEL.Unit);
                vlevel = vlevel.Substring(0, index < 0 ? vlevel.Length : index);
            }

            vlevel = currentVLEVEL.GetValueByDescription(vlevel, language);

            await VerifyHelper.VerifyUpLo3(vlevel, id, realTimeDataCenter, pointManager, stationManager, currentVLEVEL);


            var vlevel2 = currentVLEVEL.DataType;
            var vlevel3 = vlevel;
            var bitarrbox2 = currentVLEVEL.BitArray != null ? new BitArrayBox(currentVLEVEL.BitArray, currentVLEVEL.BitArrayDescription2) : null;
            var vlevel4 = bitarrbox2?.ToItem();
            var vlevel5 = currentVLEVEL.ControlFormula;
            var vlevel6 = currentVLEVEL.PollFormula;
            var vlevelraw = RawPointData.FromString(vlevel2, vlevel3, vlevel4, vlevel5, vlevel6);


            var current_VLEVEL = this.cellDict["current_VLEVEL"];

            // The level is read here to pick labels and enablement, but the current_VLEVEL cell is
            // only filled further down, after the label is set.
            var voltageLevel = (double)Convert.ChangeType(vlevelraw.GetData(out _), typeof(double));

            var quty = pointDict["crtrattedbatvolt"];
            // The rated voltage and the level filter come from the station, not from the import
            // file, and are kept in fields.
            var ctvolt = await stationManager.Read(id, quty);
            this.actual_voltageLevel = (double)Convert.ChangeType(ctvolt.GetData(out _), typeof(double));

            var quty2 = pointDict["VLEVELFilter"];
            var vlevel_ft = await stationManager.Read(id, quty2);
            this.vlevel_filter = (double)Convert.ChangeType(vlevel_ft.GetData(out _), typeof(double));

            // Label choice: a normal battery shows "voltage level", a custom type shows "battery
            // rated voltage", and any other type shows the battery-type text.
            if (PointMapper.CheckIsNomalBattery(batteryType, currentVTYPE))
            {
                // The assignment runs through the application dispatcher, as do the other
                // bound-property updates below.
                Application.Current.Invoke(() => voltageLevelText = Languages.SettingsViewModel_WorkingMode_Parameter_VoltageLevel, DispatcherPriority.Normal);
            }
            else if (PointMapper.CheckIsCustomBatteryType(batteryType, currentVTYPE))
            {
                Application.Current.Invoke(() => voltageLevelText = Languages.SettingsViewModel_WorkingMode_Parameter_BatteryRatedVoltage, DispatcherPriority.Normal);
            }
            else
            {
                Application.Current.Invoke(() => voltageLevelText = Languages.SettingsViewModel_CheckBox_WorkMode_BatteryType, DispatcherPriority.Normal);
            }

            vlevelraw.ReadCore2(currentVLEVEL, current_VLEVEL, modelLimitationValue);
            // The display text combines the imported level with the station's actual voltage read
            // above.
            var voltageLevelDisplay = PointMapper.LevelToDisplay(voltageLevel, this.actual_voltageLevel, currentVLEVEL, System.Windows.Application.Current.GetCurrentLang(), false);

            var vlevel_default = this.cellDict["default_VLEVEL"];
            // The default_VLEVEL cell is emptied instead of being given a default.
            Application.Current.Invoke(() => vlevel_default.Value = null, DispatcherPriority.Normal);

            // The filter level is enabled only when the imported level is the automatic level.
            if (PointMapper.CheckIsAutoLevel(voltageLevel, currentVLEVEL))
            {
                Application.Current.Invoke(() => filterLevelEnable = true, DispatcherPriority.Normal);
            }
            else
            {
                Application.Current.Invoke(() => filterLevelEnable = false, DispatcherPriority.Normal);
            }

            Application.Current.Invoke(() => vlevel12visabilityenable = true, DispatcherPriority.Normal);

            // Lithium disables all five groups, a custom type enables all five, and a normal
            // battery enables only the voltage level and temperature compensation. When no check
            // matches, no setter is called and the previous state stays.
            if (PointMapper.CheckIsLithium(batteryType, currentVTYPE))
            {
                SetVoltageLevelEnable(false);
                Set12BatteryEnable(false);
                SetTempCmpcoeEnable(false);
                SetSysDeviceParaReservelEnable(false);
                SetSysDeviceParaReservelVisability(false);
            }
            else if (PointMapper.CheckIsCustomBatteryType(batteryType, currentVTYPE))
            {
                SetVoltageLevelEnable(true);
                Set12BatteryEnable(true);
                SetTempCmpcoeEnable(true);
                SetSysDeviceParaReservelEnable(true);
                SetSysDeviceParaReservelVisability(true);
            }
            else if (PointMapper.CheckIsNomalBattery(batteryType, currentVTYPE))
            {
                SetVoltageLevelEnable(true);
                Set12BatteryEnable(false);
                SetTempCmpcoeEnable(true);
                SetSysDeviceParaReservelEnable(false);
                SetSysDeviceParaReservelVisability(false);
            }

            // When the voltage level is disabled, SetVoltageLevelFromBattery is called so the
            // level is set from the battery.
            if (!voltageLevelEnable)
            {
                SetVoltageLevelFromBattery();
            }

            // Defaults are looked up with the battery type's "zh-Hans" display text, whatever the
            // UI language, together with the level's display text.
            var otherPointValues = PointMapper.GetDefaultValues(PointMapper.BatteryTypeToDisplay(batteryType, currentVTYPE, "zh-Hans"), voltageLevelDisplay);

            {
                var pointInfos = pointDict.Values;

                foreach (var point in pointInfos)
                {
                    // VTYPE and VLEVEL have already been handled above.
                    if (point.PointId is "VLEVEL" or "VTYPE")
                    {
                        continue;
                    }

                    // Points in the lithium-battery list that have a default_ cell get their
                    // default, formatted with the point's decimals.
                    if (point.PointId.IsInLithiumBatteryPoints() && this.cellDict.TryGetValue($"default_{point.PointId}", out var past_currentCell))
                    {
                        past_currentCell.Value = (otherPointValues[point.PointId])?.ToString(point.Decimals.DecimalsToFormatString());
                    }

                    // Only points in that list that also have a current_ cell are imported; all
                    // others are skipped.
                    if (!point.PointId.IsInLithiumBatteryPoints() || !this.cellDict.TryGetValue($"current_{point.PointId}", out var currentCell))
                    {
                        continue;
                    }

                    // For lithium, temperature compensation is forced to 0 and the imported value
                    // is ignored.
                    if (point.PointId == "tempcmpcoe" && PointMapper.CheckIsLithium(batteryType, currentVTYPE))
                    {
                        this.cellDict["current_tempcmpcoe"].Value = 0d.ToString(point.Decimals.DecimalsToFormatString());
                        continue;
                    }

                    // For this point the default is always set. Lithium enables its value and
                    // skips import; any type other than custom disables it and skips. Only a
                    // custom type goes on to import the file value.
                    if (point.PointId == "sysdeviceparareservel")
                    {
                        SetSysDeviceParaReservelDefaultValue(otherPointValues);

                        if (PointMapper.CheckIsLithium(batteryType, currentVTYPE))
                        {
                            SetSysDeviceParaReservelValueEnable();
                            continue;
                        }
                        else if (!PointMapper.CheckIsCustomBatteryType(batteryType, currentVTYPE))
                        {
                            SetSysDeviceParaReservelValueDisable();
                            continue;
                        }
                    }

                    string value = values[point.PointId];

                    if (!string.IsNullOrEmpty(point.Unit))
                    {
                        var index = value.IndexOf(point.Unit);
                        // Unit stripping works the same way as for VTYPE above; == -1 and < 0
                        // behave the same for IndexOf.
                        value = value.Substring(0, index == -1 ? value.Length : index);
                    }

                    value = point.GetValueByDescription(value, language);

                    await VerifyHelper.VerifyUpLo3(value, id, realTimeDataCenter, pointManager, stationManager, point);

                    var type2 = point.DataType;
                    var type3 = value;
                    var bitarrboxx = point.BitArray != null ? new BitArrayBox(point.BitArray, point.BitArrayDescription2) : null;
                    var type4 = bitarrboxx?.ToItem();
                    var type5 = point.ControlFormula;
                    var type6 = point.PollFormula;
                    var typeraw = RawPointData.FromString(type2, type3, type4, type5, type6);

                    typeraw.ReadCore2(point, currentCell, modelLimitationValue);
                }
            }
        }
        finally
        {
            this.voltageLevelTextCanUpdate = true;
            this.batteryTypeTextCanUpdate = true;
            this.voltageLevelTextCanUpdate2 = true;
            this.batteryTypeTextCanUpdate2 = true;
        }

        // Reached only if the first phase finished without an exception. Nothing is written unless
        // both VerifyCore and VerifyCore4 return true; otherwise a VerifyException with the
        // localized message goes to the caller.
        try
        {
            if (!await VerifyCore())
            {
                throw new VerifyException(Languages.Error_Settings_Verify);
            }

            if (!await VerifyCore4())
            {
                throw new VerifyException(Languages.Error_Settings_Verify);
            }

            await WriteCore(false);

            // The flags are turned off again before the cells are cleared and reloaded after the
            // write.
            this.voltageLevelTextCanUpdate = false;
            this.batteryTypeTextCanUpdate = false;
            this.voltageLevelTextCanUpdate2 = false;
            this.batteryTypeTextCanUpdate2 = false;

            // Values are cleared before ReadCore so the cells are refilled from what ReadCore
            // reads, not from the imported text.
            cellDict.CleanValues();

            await ReadCore();
        }
        finally
        {
            this.voltageLevelTextCanUpdate = true;
            this.batteryTypeTextCanUpdate = true;
            this.voltageLevelTextCanUpdate2 = true;
            this.batteryTypeTextCanUpdate2 = true;
        }
    }
}

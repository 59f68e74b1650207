/*
 * Handles battery type changes and the read and write commands of a battery settings page that
 * keeps its values in cellDict and its point definitions in pointDict. BatteryTypeChanged
 * re-filters the voltage level choices for the selected type. It then enables or disables the
 * dependent fields, fills the default_* cells from PointMapper, and in some cases copies those
 * defaults into the current_* cells. Read and Write run inside a progress dialog whose pre-check
 * throws when the station does not allow communication. Both suspend the station's communication
 * pool, clear the cells and call ReadCore, then restore the four text-update flags and resume the
 * pool in finally. Write must pass VerifyCore and VerifyCore4 before WriteCore runs, and it reads
 * the device back afterwards.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using ValmeTor.Abstractions;
using ValmeTor.Exceptions;
using ValmeTor.Internals;
using ValmeTor.Models;
using ValmeTor.ViewModels.Extension;
using Microsoft.Extensions.Logging;
using CoreLib.Exceptions;
using CoreLib.Wpf;
using CoreLib.Wpf.Controls;
using Language = ValmeTor.Resources.Language.Resources;

namespace ValmeTor.ViewModels;

/// <summary>
/// BatterySettingContent的Model
/// </summary>
internal partial class BatterySettingContent6ViewModel : BaseContentViewModel, ISettingContentViewModel, IExportSettingContentViewModel, IImportSettingContentViewModel
{
    /// <summary>
    /// 电池类别改变事件的处理器
    /// </summary>
    /// <param name="obj"></param>
    private void BatteryTypeChanged(object? obj)
    {
        //更改vlevel的描述
        var type_point = pointDict["VTYPE"];
        // The current type must be present and numeric, or double.Parse throws before any cell is
        // touched.
        var cur_type = double.Parse(cellDict.GetValueFromCellDict("current_VTYPE")?.ToString());
        var type_value = cellDict["current_VTYPE"];
        try
        {
            // Held false while the VLEVEL choices and value are rewritten below, and set back in
            // finally even if a step throws.
            voltageLevelTextCanUpdate = false;                //描述禁止更新
            var cpLevelCell = cellDict["current_VLEVEL"];                                       //获取描述数组
            // The selected level is saved before re-filtering so it can be put back once the list
            // has changed.
            var cpLevelCellValue = cpLevelCell.Value;                                       //获取储能描述数组的值再赋值
            // Normal and custom types get different PointMapper filters, which match the Chinese
            // caption against vlevel_filter; any other type shows every description. RePresent
            // runs through Application.Current.Invoke so the list is changed on the UI thread.
            if (PointMapper.CheckIsNomalBattery(cur_type, type_point))
            {
                Application.Current.Invoke(() => cpLevelCell.ValueDescriptions?.RePresent(i => PointMapper.VoltageLevelFilter(i.CaptionZHCN, vlevel_filter)));
            }
            else if (PointMapper.CheckIsCustomBatteryType(cur_type, type_point))
            {
                Application.Current.Invoke(() => cpLevelCell.ValueDescriptions?.RePresent(i => PointMapper.VoltageLevelFilter2(i.CaptionZHCN, vlevel_filter)));
            }
            else
                Application.Current.Invoke(() => cpLevelCell.ValueDescriptions?.RePresent(i => true));
            // Ids are compared as strings, so a saved value of 24 matches Id "24". When it is
            // still offered, assigning null first makes the setter run twice, so the unchanged
            // value is applied again against the filtered list.
            if (cpLevelCell.ValueDescriptions?.Count(i => i.Id.Equals($"{cpLevelCellValue}")) > 0)
            {
                //如果数量大于0
                cpLevelCell.Value = null;
                cpLevelCell.Value = cpLevelCellValue;
            }
            else
            {
                // The saved level is not among the filtered choices, so the value is kept and its
                // raw text is shown instead.
                cpLevelCell.Value = cpLevelCellValue;
                cpLevelCell.ValueText = $"{cpLevelCellValue}";
            }
        }
        finally
        {
            voltageLevelTextCanUpdate = true;
        }
        //获取vlevel数值
        var value_point = pointDict["VLEVEL"];
        var cur_value = cellDict.GetValueFromCellDict("current_VLEVEL")?.ToString();
        if (string.IsNullOrEmpty(cur_value))
        {
            // Without a voltage level, nothing below runs, so the enable states and defaults keep
            // their previous values.
            return;
        }
        var cur_value_real = double.Parse(cur_value);
        // The type's display name in the current UI language becomes the default_VTYPE text.
        var default_type = PointMapper.BatteryTypeToDisplayOrDefault(cur_type, type_point, Application.Current.GetCurrentLang());
        cellDict["default_VTYPE"].Value = default_type;
        // Lithium disables the voltage level, 12-battery, temperature compensation and reserve
        // fields, and hides the reserve fields. Its default temperature coefficient is 0,
        // formatted with the tempcmpcoe point's decimals.
        if (PointMapper.CheckIsLithium(cur_type, type_point))
        {
            SetVoltageLevelEnable(false);
            Set12BatteryEnable(false);
            SetTempCmpcoeEnable(false);
            SetSysDeviceParaReservelEnable(false);
            SetSysDeviceParaReservelVisability(false);
            var cell = cellDict["default_tempcmpcoe"];
            cell.Value = (0d).ToString(pointDict["tempcmpcoe"].Decimals.DecimalsToFormatString());
            SetSysDeviceParaReservelValueEnable();
        }
        else if (PointMapper.CheckIsCustomBatteryType(cur_type, type_point))
        {
            // A custom type enables and shows every field, and its default temperature coefficient
            // is -3.
            SetVoltageLevelEnable(true);
            Set12BatteryEnable(true);
            SetTempCmpcoeEnable(true);
            SetSysDeviceParaReservelEnable(true);
            SetSysDeviceParaReservelVisability(true);
            var cell = cellDict["default_tempcmpcoe"];
            cell.Value = (-3d).ToString(pointDict["tempcmpcoe"].Decimals.DecimalsToFormatString());
            SetSysDeviceParaReservelValueEnable();
        }
        else if (PointMapper.CheckIsNomalBattery(cur_type, type_point))
        {
            // A normal battery keeps the voltage level and temperature compensation editable, but
            // disables the 12-battery and reserve fields.
            SetVoltageLevelEnable(true);
            Set12BatteryEnable(false);
            SetTempCmpcoeEnable(true);
            SetSysDeviceParaReservelEnable(false);
            SetSysDeviceParaReservelVisability(false);
            SetSysDeviceParaReservelValueDisable();
        }
        // When the level is not editable, it is derived from the battery before default_VLEVEL is
        // read below, so the defaults match that level.
        if (!voltageLevelEnable)
        {
            SetVoltageLevelFromBattery();
        }
        //读取校准默认值
        var cur_level = cellDict["default_VLEVEL"].Value?.ToString();
        // Defaults are looked up by the Chinese ("zh-Hans") type name whatever the UI language is.
        // Each value is formatted with its point's decimal places, and a null default leaves its
        // cell null.
        var defaultValues = PointMapper.GetDefaultValues(PointMapper.BatteryTypeToDisplay(cur_type, type_point, "zh-Hans"), cur_level);
        cellDict["default_OVD"].Value = defaultValues["OVD"]?.ToString(pointDict["OVD"].Decimals.DecimalsToFormatString());
        cellDict["default_CLV"].Value = defaultValues["CLV"]?.ToString(pointDict["CLV"].Decimals.DecimalsToFormatString());
        cellDict["default_OVR"].Value = defaultValues["OVR"]?.ToString(pointDict["OVR"].Decimals.DecimalsToFormatString());
        cellDict["default_ECV"].Value = defaultValues["ECV"]?.ToString(pointDict["ECV"].Decimals.DecimalsToFormatString());
        cellDict["default_BCV"].Value = defaultValues["BCV"]?.ToString(pointDict["BCV"].Decimals.DecimalsToFormatString());
        cellDict["default_FCV"].Value = defaultValues["FCV"]?.ToString(pointDict["FCV"].Decimals.DecimalsToFormatString());
        cellDict["default_BVR"].Value = defaultValues["BVR"]?.ToString(pointDict["BVR"].Decimals.DecimalsToFormatString());
        cellDict["default_LVR"].Value = defaultValues["LVR"]?.ToString(pointDict["LVR"].Decimals.DecimalsToFormatString());
        cellDict["default_UVR"].Value = defaultValues["UVR"]?.ToString(pointDict["UVR"].Decimals.DecimalsToFormatString());
        cellDict["default_UVW"].Value = defaultValues["UVW"]?.ToString(pointDict["UVW"].Decimals.DecimalsToFormatString());
        cellDict["default_LVD"].Value = defaultValues["LVD"]?.ToString(pointDict["LVD"].Decimals.DecimalsToFormatString());
        cellDict["default_DLV"].Value = defaultValues["DLV"]?.ToString(pointDict["DLV"].Decimals.DecimalsToFormatString());
        // This overwrites the default_tempcmpcoe set in the lithium and custom branches above,
        // unformatted.
        cellDict["default_tempcmpcoe"].Value = defaultValues["tempcmpcoe"].ToString();
        // Reserve defaults are only filled while those fields are visible, which the branches
        // above set for custom types.
        if (sysdeviceparareservel_visability == true)
        {
            SetSysDeviceParaReservelDefaultValue(defaultValues);
        }
        // For lithium and normal types, each current_* cell takes its default_* value, falling
        // back to the SLA default for the same level when that is null. The temperature
        // coefficient is only copied for lithium.
        if (PointMapper.CheckIsLithium(cur_type, type_point) || PointMapper.CheckIsNomalBattery(cur_type, type_point))
        {
            var defaultValues1 = PointMapper.GetDefaultValues("SLA", cur_level);
            cellDict["current_OVD"].Value = cellDict["default_OVD"].Value ?? defaultValues1["OVD"]?.ToString(pointDict["OVD"].Decimals.DecimalsToFormatString());
            cellDict["current_CLV"].Value = cellDict["default_CLV"].Value ?? defaultValues1["CLV"]?.ToString(pointDict["CLV"].Decimals.DecimalsToFormatString());
            cellDict["current_OVR"].Value = cellDict["default_OVR"].Value ?? defaultValues1["OVR"]?.ToString(pointDict["OVR"].Decimals.DecimalsToFormatString());
            cellDict["current_ECV"].Value = cellDict["default_ECV"].Value ?? defaultValues1["ECV"]?.ToString(pointDict["ECV"].Decimals.DecimalsToFormatString());
            cellDict["current_BCV"].Value = cellDict["default_BCV"].Value ?? defaultValues1["BCV"]?.ToString(pointDict["BCV"].Decimals.DecimalsToFormatString());
            cellDict["current_FCV"].Value = cellDict["default_FCV"].Value ?? defaultValues1["FCV"]?.ToString(pointDict["FCV"].Decimals.DecimalsToFormatString());
            cellDict["current_BVR"].Value = cellDict["default_BVR"].Value ?? defaultValues1["BVR"]?.ToString(pointDict["BVR"].Decimals.DecimalsToFormatString());
            cellDict["current_LVR"].Value = cellDict["default_LVR"].Value ?? defaultValues1["LVR"]?.ToString(pointDict["LVR"].Decimals.DecimalsToFormatString());
            cellDict["current_UVR"].Value = cellDict["default_UVR"].Value ?? defaultValues1["UVR"]?.ToString(pointDict["UVR"].Decimals.DecimalsToFormatString());
            cellDict["current_UVW"].Value = cellDict["default_UVW"].Value ?? defaultValues1["UVW"]?.ToString(pointDict["UVW"].Decimals.DecimalsToFormatString());
            cellDict["current_LVD"].Value = cellDict["default_LVD"].Value ?? defaultValues1["LVD"]?.ToString(pointDict["LVD"].Decimals.DecimalsToFormatString());
            cellDict["current_DLV"].Value = cellDict["default_DLV"].Value ?? defaultValues1["DLV"]?.ToString(pointDict["DLV"].Decimals.DecimalsToFormatString());
            if (PointMapper.CheckIsLithium(cur_type, type_point))
            {
                cellDict["current_tempcmpcoe"].Value = cellDict["default_tempcmpcoe"].Value ?? defaultValues1["tempcmpcoe"]?.ToString(pointDict["tempcmpcoe"].Decimals.DecimalsToFormatString());
            }
        }
        // Read and Write hold this flag false around ReadCore, so values read from the device are
        // not replaced then. At other times every current_* cell is reset to the type's defaults,
        // overriding the block above.
        if (batteryTypeTextCanUpdate2)
        {
            cellDict["current_OVD"].Value = defaultValues["OVD"]?.ToString(pointDict["OVD"].Decimals.DecimalsToFormatString());
            cellDict["current_CLV"].Value = defaultValues["CLV"]?.ToString(pointDict["CLV"].Decimals.DecimalsToFormatString());
            cellDict["current_OVR"].Value = defaultValues["OVR"]?.ToString(pointDict["OVR"].Decimals.DecimalsToFormatString());
            cellDict["current_ECV"].Value = defaultValues["ECV"]?.ToString(pointDict["ECV"].Decimals.DecimalsToFormatString());
            cellDict["current_BCV"].Value = defaultValues["BCV"]?.ToString(pointDict["BCV"].Decimals.DecimalsToFormatString());
            cellDict["current_FCV"].Value = defaultValues["FCV"]?.ToString(pointDict["FCV"].Decimals.DecimalsToFormatString());
            cellDict["current_BVR"].Value = defaultValues["BVR"]?.ToString(pointDict["BVR"].Decimals.DecimalsToFormatString());
            cellDict["current_LVR"].Value = defaultValues["LVR"]?.ToString(pointDict["LVR"].Decimals.DecimalsToFormatString());
            cellDict["current_UVR"].Value = defaultValues["UVR"]?.ToString(pointDict["UVR"].Decimals.DecimalsToFormatString());
            cellDict["current_UVW"].Value = defaultValues["UVW"]?.ToString(pointDict["UVW"].Decimals.DecimalsToFormatString());
            cellDict["current_LVD"].Value = defaultValues["LVD"]?.ToString(pointDict["LVD"].Decimals.DecimalsToFormatString());
            cellDict["current_DLV"].Value = defaultValues["DLV"]?.ToString(pointDict["DLV"].Decimals.DecimalsToFormatString());
            cellDict["current_tempcmpcoe"].Value = defaultValues["tempcmpcoe"].ToString();
        }
    }

    private async Task Read(object? obj)
    {
        // Called as the command, so a successful read shows the success message.
        await Read(false);
    }

    /// <summary>
    /// onLoaded true suppresses the success message, for reads that are not started by the user.
    /// </summary>
    private async Task Read(bool onLoaded)
    {
        await Application.Current.ShowProgressDialogTask(async ph =>
        {
            var stationId = station.Id;
            // A station without points is logged and the read stops without touching any cell.
            if (!pointManager.TryGetPoints2(stationId, out var generals, out var playloads, out var actions, out var grids, out var batteries))
            {
                logger.LogWarning("Station<{station}> do not has points.", station.Name);
                return;
            }
            // All eighteen special points must be in pointDict. If one is missing, reading stops
            // with a VerifyException carrying a localized message.
            if (!pointDict.TryGetValue(nameof(SpecialIds.VLEVEL), out _)
                || !pointDict.TryGetValue(nameof(SpecialIds.crtrattedbatvolt), out _)
                || !pointDict.TryGetValue(nameof(SpecialIds.VTYPE), out _)
                || !pointDict.TryGetValue(nameof(SpecialIds.VLEVELFilter), out _)
                || !pointDict.TryGetValue(nameof(SpecialIds.OVD), out _)
                || !pointDict.TryGetValue(nameof(SpecialIds.CLV), out _)
                || !pointDict.TryGetValue(nameof(SpecialIds.OVR), out _)
                || !pointDict.TryGetValue(nameof(SpecialIds.ECV), out _)
                || !pointDict.TryGetValue(nameof(SpecialIds.BCV), out _)
                || !pointDict.TryGetValue(nameof(SpecialIds.FCV), out _)
                || !pointDict.TryGetValue(nameof(SpecialIds.BVR), out _)
                || !pointDict.TryGetValue(nameof(SpecialIds.LVR), out _)
                || !pointDict.TryGetValue(nameof(SpecialIds.UVR), out _)
                || !pointDict.TryGetValue(nameof(SpecialIds.UVW), out _)
                || !pointDict.TryGetValue(nameof(SpecialIds.LVD), out _)
                || !pointDict.TryGetValue(nameof(SpecialIds.DLV), out _)
                || !pointDict.TryGetValue(nameof(SpecialIds.tempcmpcoe), out _)
                || !pointDict.TryGetValue(nameof(SpecialIds.sysdeviceparareservel), out _))
            {
                throw new VerifyException(Language.Err_Battery_Missing_Points);
            }
            // The flags stay false while the cells are cleared and refilled, so the change
            // handlers do not rewrite descriptions or defaults from partial values.
            try
            {
                //描述禁止更新
                voltageLevelTextCanUpdate = false;
                //电池类别描述禁止更新
                batteryTypeTextCanUpdate = false;
                //描述禁止更新2
                voltageLevelTextCanUpdate2 = false;
                //电池类别描述禁止更新2
                batteryTypeTextCanUpdate2 = false;


                cellDict.CleanValues();
                // The pool is suspended only for the duration of ReadCore. The finally block
                // resumes it and re-enables the flags even when the read throws.
                await stationManager.SuspendPool(station.CommConfig!.Value);
                await ReadCore();
            }
            finally
            {
                voltageLevelTextCanUpdate = true;
                batteryTypeTextCanUpdate = true;
                voltageLevelTextCanUpdate2 = true;
                batteryTypeTextCanUpdate2 = true;
                stationManager.ResumePool(station.CommConfig!.Value);
            }
        }, () =>
        {
            // Pre-check for the dialog: a station that disallows communication fails with an
            // exception before anything is read.
            if (!station.AllowComm)
            {
                throw new Exception("Communication is not allowed at the station.");
            }
            return Task.FromResult(true);
        }, exFormatter: ex => ExceptionsHelper.GetFriendlyError(ex, Language.Text_Read_Failed),
            exHandler: (ex, err) => logger.LogError(ex, err), success: () =>
            {
                // The message box is owned by ownerWin, and it is skipped for reads made on load.
                if (!onLoaded)
                    Application.Current.ShowWindowsMessageBox(ownerWin, Language.Text_Read_Success);
            });
    }

    /// <summary>
    /// Writes the edited cells to the device and then reloads them so the page shows what the
    /// device now holds.
    /// </summary>
    private async Task Write(object? obj)
    {
        await Application.Current.ShowProgressDialogTask(async ph =>
        {
            var stationId = station.Id;
            try
            {
                await stationManager.SuspendPool(station.CommConfig!.Value);
                // The checks short-circuit, so VerifyCore4 only runs when VerifyCore passes. A
                // failure throws VerifyException, which is reported through the send-failed
                // formatter, and nothing is written.
                if (!await VerifyCore() || !await VerifyCore4())
                {
                    throw new VerifyException(Language.Error_Settings_Verify);
                }
                // The flags are only lowered after WriteCore, so the edited values are written as
                // they are. They are lowered before the clear-and-reread, as in Read.
                await WriteCore();
                //描述禁止更新
                voltageLevelTextCanUpdate = false;
                //电池类别描述禁止更新
                batteryTypeTextCanUpdate = false;
                //描述禁止更新2
                voltageLevelTextCanUpdate2 = false;
                //电池类别描述禁止更新2
                batteryTypeTextCanUpdate2 = false;
                cellDict.CleanValues();
                await ReadCore();
            }
            finally
            {
                voltageLevelTextCanUpdate = true;
                batteryTypeTextCanUpdate = true;
                voltageLevelTextCanUpdate2 = true;
                batteryTypeTextCanUpdate2 = true;
                // Runs whether the write or the reread succeeded or failed, so the pool is never
                // left suspended by this method.
                stationManager.ResumePool(station.CommConfig!.Value);
            }
        }, () =>
        {
            if (!station.AllowComm)
            {
                throw new Exception("Communication is not allowed at the station.");
            }
            // After the communication check, the pre-check result comes from VerifyCore2.
            return Task.FromResult(VerifyCore2());
        }, exFormatter: ex => ExceptionsHelper.GetFriendlyError(ex, Language.Text_Send_Failed),
            exHandler: (ex, err) => logger.LogError(ex, err), success: () =>
            {
                // Unlike Read, Write has no load mode, so a successful write always shows the
                // message.
                Application.Current.ShowWindowsMessageBox(ownerWin, Language.Text_Send_Success);
            });
    }
}

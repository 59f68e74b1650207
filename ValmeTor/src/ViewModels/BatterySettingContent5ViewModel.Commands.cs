/*
 * Reacts to battery-type changes on the battery settings page and runs its Read and Write commands
 * against the station's device. The shared state is `cellDict` and `pointDict`. `cellDict` holds
 * the editable "current_X" cells and the "default_X" reference cells. `pointDict` holds the point
 * definitions whose Decimals set how each value is formatted. Four `...CanUpdate` flags switch off
 * the page's change-driven logic while cells are cleared and reloaded, and `finally` blocks always
 * switch them back on. Read and Write both suspend the station's communication pool around device
 * access and resume it in a `finally`; Write verifies, writes, then clears and rereads so the page
 * shows what the device now holds.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CoreLib.Exceptions;
using CoreLib.Wpf;
using ValmeTor.Abstractions;
using ValmeTor.Exceptions;
using ValmeTor.Models;
using ValmeTor.ViewModels.Extension;
using Microsoft.Extensions.Logging;

namespace ValmeTor.ViewModels
{
    internal partial class BatterySettingContent5ViewModel : BaseContentViewModel, ISettingContentViewModel, IExportSettingContentViewModel, IImportSettingContentViewModel
    {
        /// <summary>
        /// Handles a battery type change in two stages. First it refilters the rated-voltage
        /// (VLEVEL) options and rebinds the selected level. Then, if a level is set, it updates
        /// which inputs are enabled and refreshes the default and current threshold cells.
        /// </summary>
        private void BatteryTypeChanged(object obj)
        {
            // 获取 battery 类型点位的引用
            var battery_type_point = pointDict["VTYPE"];
            // `double.Parse` has no empty check here, unlike the VLEVEL read further down, so
            // current_VTYPE must hold a number or this throws before anything changes.
            var battery_type_value = double.Parse(cellDict.GetValueFromCellDict("current_VTYPE")?.ToString());
            var battery_type_cell = cellDict["current_VTYPE"];

            // The `finally` turns voltage-level updates back on even if the option rebuild or
            // rebind throws, so a failure here cannot leave the level handler permanently switched
            // off.
            try
            {
                // 暂停电压等级修改，避免在销毁重建下拉列表时调用
                this.voltageLevelTextCanUpdate = false;

                var cpLevelCell = cellDict["current_VLEVEL"];
                // The selected level is captured before the option list is rebuilt so it can be
                // bound again afterwards.
                var cpLevelCellValue = cpLevelCell.Value; // 获取额定电压current_VLEVEL的值

                // Exactly one filter applies. Normal types use `VoltageLevelFilter` and custom
                // types use `VoltageLevelFilter2`, both driven by `vlevel_filter`. Each rebuild is
                // run through the application dispatcher at Normal priority.
                if (PointMapper.CheckIsNomalBattery(battery_type_value, battery_type_point)) // 根据battery_type的值，过滤出额定电压current_VLEVEL的下拉列表选项
                {
                    Application.Current.Invoke(() =>
                    {
                        cpLevelCell.ValueDescriptions?.RePresent(i => PointMapper.VoltageLevelFilter(i.CaptionZHCN, this.vlevel_filter));
                    }, DispatcherPriority.Normal);
                }
                else if (PointMapper.CheckIsCustomBatteryType(battery_type_value, battery_type_point))
                {
                    Application.Current.Invoke(() =>
                    {
                        cpLevelCell.ValueDescriptions?.RePresent(i => PointMapper.VoltageLevelFilter2(i.CaptionZHCN, this.vlevel_filter));
                    }, DispatcherPriority.Normal);
                }
                else
                {
                    Application.Current.Invoke(() =>
                    {
                        // Types that are neither normal nor custom get every option, with the
                        // predicate always true.
                        cpLevelCell.ValueDescriptions?.RePresent(i => true);
                    }, DispatcherPriority.Normal);
                }

                int removedCount = 0;
                // This counts options whose Id equals the saved level. Example: with level 48
                // still offered, the count is 1 and 0 < 1, so the value is cleared and re-set to
                // force the display to refresh. If 48 was filtered out, the count is 0 and the
                // else branch runs. If `ValueDescriptions` is null, the comparison with a null int
                // is false, so the else branch runs too.
                if (removedCount < cpLevelCell.ValueDescriptions?.Count(i => i.Id.Equals($"{cpLevelCellValue}")))
                {
                    cpLevelCell.Value = null;
                    cpLevelCell.Value = cpLevelCellValue; // 修复 bind value 后 valuetext 显示不正确的情况
                }
                else
                {
                    cpLevelCell.Value = cpLevelCellValue;
                    // The text is set explicitly because the saved level may no longer match any
                    // option that could supply a caption.
                    cpLevelCell.ValueText = $"{cpLevelCellValue}"; // 修复 bind value 后 valuetext 显示不正确的情况
                }
            }
            finally
            {
                // 恢复电压等级修改方法，避免在销毁重建下拉列表时调用
                this.voltageLevelTextCanUpdate = true;
            }


            // 获取 vlevel 的值
            var vlevel_point = pointDict["VLEVEL"];
            var vlevel_cell_value_value = cellDict.GetValueFromCellDict("current_VLEVEL")?.ToString();
            // With no level selected the method stops here, so enable states and default/current
            // thresholds keep their old values until a level exists.
            if (string.IsNullOrEmpty(vlevel_cell_value_value))
            {
                return;
            }
            var vlevel_cell_value = double.Parse(vlevel_cell_value_value);

            // 刷新状态行的电池类型显示值
            var battery_type_display = PointMapper.BatteryTypeToDisplayOrDefault(battery_type_value, battery_type_point, Application.Current.GetCurrentLang());
            // The status row shows the battery type in the current UI language, or a fallback when
            // the value has no display text.
            cellDict["default_VTYPE"].Value = battery_type_display;

            if (PointMapper.CheckIsLithium(battery_type_value, battery_type_point))
            {
                // Lithium disables the voltage level, 12-battery, temperature compensation and
                // reserved-parameter inputs. It also hides the reserved parameters and sets the
                // default compensation coefficient to 0.
                this.SetVoltageLevelEnable(false);
                this.Set12BatteryEnable(false);
                this.SetTempCmpcoeEnable(false);
                this.SetSysDeviceParaReservelEnable(false);
                this.SetSysDeviceParaReservelVisability(false);

                cellDict["default_tempcmpcoe"].Value = ((double)0).ToString(this.pointDict["tempcmpcoe"].Decimals.DecimalsToFormatString());

                this.SetSysDeviceParaReservelValueEnable();
            }
            else if (PointMapper.CheckIsCustomBatteryType(battery_type_value, battery_type_point))
            {
                // Custom types enable and show every input, with a default compensation
                // coefficient of -3.
                this.SetVoltageLevelEnable(true);
                this.Set12BatteryEnable(true);
                this.SetTempCmpcoeEnable(true);
                this.SetSysDeviceParaReservelEnable(true);
                this.SetSysDeviceParaReservelVisability(true);

                cellDict["default_tempcmpcoe"].Value = ((double)-3).ToString(this.pointDict["tempcmpcoe"].Decimals.DecimalsToFormatString());

                this.SetSysDeviceParaReservelValueEnable();
            }
            else if (PointMapper.CheckIsNomalBattery(battery_type_value, battery_type_point))
            {
                // Normal batteries allow level and compensation edits but disable and hide the
                // reserved parameters and their values. A type matching none of the three checks
                // leaves all enable states unchanged.
                this.SetVoltageLevelEnable(true);
                this.Set12BatteryEnable(false);
                this.SetTempCmpcoeEnable(true);
                this.SetSysDeviceParaReservelEnable(false);
                this.SetSysDeviceParaReservelVisability(false);
                this.SetSysDeviceParaReservelValueDisable();
            }

            // When the level input is not editable, the level is derived from the battery instead
            // of the user's choice.
            if (!this.voltageLevelEnable)
            {
                this.SetVoltageLevelFromBattery();
            }

            // 刷新电压等级默认值
            var vlevel = cellDict["default_VLEVEL"].Value?.ToString();

            // The defaults lookup always receives the Chinese ("zh-Hans") type name, whatever the
            // UI language, together with the default_VLEVEL value rather than the current one.
            // Each value is then formatted with its own point's Decimals, and a missing entry
            // leaves the default cell null.
            var defaultValues = PointMapper.GetDefaultValues(PointMapper.BatteryTypeToDisplay(battery_type_value, battery_type_point, "zh-Hans"), vlevel);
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
            cellDict["default_tempcmpcoe"].Value = defaultValues["tempcmpcoe"].ToString();

            // Reserved-parameter defaults are only filled while those inputs are visible, which
            // the custom branch above switches on.
            if (this.sysdeviceparareservel_visability)
            {
                this.SetSysDeviceParaReservelDefaultValue(defaultValues);
            }

            // For lithium and normal types the current thresholds are reset from the defaults just
            // computed. A default that came out null falls back to the SLA default for the same
            // level.
            if (PointMapper.CheckIsLithium(battery_type_value, battery_type_point) || PointMapper.CheckIsNomalBattery(battery_type_value, battery_type_point))
            {
                // 如果是默认值清空SLA才这样做
                var defaultValues2 = PointMapper.GetDefaultValues("SLA", vlevel);
                cellDict["current_OVD"].Value = cellDict["default_OVD"].Value ?? defaultValues2["OVD"]?.ToString(pointDict["OVD"].Decimals.DecimalsToFormatString());
                cellDict["current_CLV"].Value = cellDict["default_CLV"].Value ?? defaultValues2["CLV"]?.ToString(pointDict["CLV"].Decimals.DecimalsToFormatString());
                cellDict["current_OVR"].Value = cellDict["default_OVR"].Value ?? defaultValues2["OVR"]?.ToString(pointDict["OVR"].Decimals.DecimalsToFormatString());
                cellDict["current_ECV"].Value = cellDict["default_ECV"].Value ?? defaultValues2["ECV"]?.ToString(pointDict["ECV"].Decimals.DecimalsToFormatString());
                cellDict["current_BCV"].Value = cellDict["default_BCV"].Value ?? defaultValues2["BCV"]?.ToString(pointDict["BCV"].Decimals.DecimalsToFormatString());
                cellDict["current_FCV"].Value = cellDict["default_FCV"].Value ?? defaultValues2["FCV"]?.ToString(pointDict["FCV"].Decimals.DecimalsToFormatString());
                cellDict["current_BVR"].Value = cellDict["default_BVR"].Value ?? defaultValues2["BVR"]?.ToString(pointDict["BVR"].Decimals.DecimalsToFormatString());
                cellDict["current_LVR"].Value = cellDict["default_LVR"].Value ?? defaultValues2["LVR"]?.ToString(pointDict["LVR"].Decimals.DecimalsToFormatString());
                cellDict["current_UVR"].Value = cellDict["default_UVR"].Value ?? defaultValues2["UVR"]?.ToString(pointDict["UVR"].Decimals.DecimalsToFormatString());
                cellDict["current_UVW"].Value = cellDict["default_UVW"].Value ?? defaultValues2["UVW"]?.ToString(pointDict["UVW"].Decimals.DecimalsToFormatString());
                cellDict["current_LVD"].Value = cellDict["default_LVD"].Value ?? defaultValues2["LVD"]?.ToString(pointDict["LVD"].Decimals.DecimalsToFormatString());
                cellDict["current_DLV"].Value = cellDict["default_DLV"].Value ?? defaultValues2["DLV"]?.ToString(pointDict["DLV"].Decimals.DecimalsToFormatString());
                // Only lithium copies the compensation coefficient here; normal batteries keep
                // their current coefficient unless the overwrite below runs.
                if (PointMapper.CheckIsLithium(battery_type_value, battery_type_point))
                {
                    cellDict["current_tempcmpcoe"].Value = cellDict["default_tempcmpcoe"].Value ?? defaultValues2["tempcmpcoe"]?.ToString(pointDict["tempcmpcoe"].Decimals.DecimalsToFormatString());
                }
            }

            // When this flag is set, every current threshold and the coefficient are overwritten
            // from the type defaults with no SLA fallback, replacing anything assigned above. Read
            // and Write clear the flag while they reload cells.
            if (this.batteryTypeTextCanUpdate2)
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

        /// <summary>
        /// The command handler passes false so a manual read ends with a success message;
        /// `Read(true)` stays silent.
        /// </summary>
        private Task Read(object obj) => this.Read(false);

        private async Task Read(bool onLoaded)
        {
            await Application.Current.ShowProgressDialogTask(async (ph) =>
            {
                // The read body runs inside a progress dialog. `verify`, `exFormatter`,
                // `exHandler` and `success` below are handed to the same dialog call.
                var stationId = this.station.Id;

                // 读取
                if (!this.pointManager.TryGetPoints2(stationId, out _, out var planPoints, out var actionPoints, out var gridPoints, out var batteryPoints))
                {
                    // A station with no configured points is only logged, and the read returns
                    // without touching any cell.
                    this.logger.LogWarning("Station<{station}> do not has points.", station.Name);
                    return;
                }

                // Every point `BatteryTypeChanged` and the threshold cells rely on must exist
                // before the page is cleared. Otherwise the read aborts with a localized
                // verification error and the current values stay as they were.
                if (!this.pointDict.TryGetValue("VLEVEL", out _) ||
                    !this.pointDict.TryGetValue("crtrattedbatvolt", out _) ||
                    !this.pointDict.TryGetValue("VTYPE", out _) ||
                    !this.pointDict.TryGetValue("VLEVELFilter", out _) ||
                    !this.pointDict.TryGetValue("OVD", out _) ||
                    !this.pointDict.TryGetValue("CLV", out _) ||
                    !this.pointDict.TryGetValue("OVR", out _) ||
                    !this.pointDict.TryGetValue("ECV", out _) ||
                    !this.pointDict.TryGetValue("BCV", out _) ||
                    !this.pointDict.TryGetValue("FCV", out _) ||
                    !this.pointDict.TryGetValue("BVR", out _) ||
                    !this.pointDict.TryGetValue("LVR", out _) ||
                    !this.pointDict.TryGetValue("UVR", out _) ||
                    !this.pointDict.TryGetValue("UVW", out _) ||
                    !this.pointDict.TryGetValue("LVD", out _) ||
                    !this.pointDict.TryGetValue("DLV", out _) ||
                    !this.pointDict.TryGetValue("tempcmpcoe", out _) ||
                    !this.pointDict.TryGetValue("sysdeviceparareservel", out _)
                    )
                {
                    throw new VerifyException(Resources.Language.Resources.Err_Battery_Missing_Points);
                }

                // All four flags are cleared before `CleanValues` so that emptying and refilling
                // cells does not trigger option filtering, type switching or default overwrites
                // partway through the load.
                try
                {
                    // 暂停额定电压等级的动态 remove 操作
                    this.voltageLevelTextCanUpdate = false;
                    // 暂停蓄电池类型的 level_cell 参数逻辑切换操作
                    this.batteryTypeTextCanUpdate = false;
                    // 暂停电压等级切换修改默认值操作
                    this.voltageLevelTextCanUpdate2 = false;
                    // 暂停蓄电池类型切换修改默认值操作
                    this.batteryTypeTextCanUpdate2 = false;

                    // 清空原有数据
                    this.cellDict.CleanValues();

                    // The communication pool is suspended for the duration of the read, and
                    // `ReadCore` repopulates the cleared cells from the device.
                    await this.stationManager.SuspendPool(station.CommConfig.Value, false);
                    await this.ReadCore();
                }
                finally
                {
                    // 恢复额定电压等级的动态 remove 操作
                    this.voltageLevelTextCanUpdate = true;
                    // 恢复蓄电池类型的 level_cell 参数逻辑切换操作
                    this.batteryTypeTextCanUpdate = true;
                    // 恢复电压等级切换修改默认值操作
                    this.voltageLevelTextCanUpdate2 = true;
                    // 恢复蓄电池类型切换修改默认值操作
                    this.batteryTypeTextCanUpdate2 = true;

                    // The pool is resumed and the flags restored even when suspend, clear or read
                    // throws.
                    this.stationManager.ResumePool(station.CommConfig.Value);
                }
            },
            verify: () =>
            {
                // Reading is refused outright when the station does not allow communication; the
                // exception goes through the dialog's error formatter.
                if (!this.station.AllowComm)
                {
                    throw new Exception("Communication is not allowed at the station.");
                }

                return Task.FromResult(true);
            },
            exFormatter: ex => ex.GetFriendlyError(Resources.Language.Resources.Text_Read_Failed),
            exHandler: (ex, err) => this.logger.LogError(ex, err),
            success: () =>
            {
                if (!onLoaded)
                {
                    // The success message is suppressed for the automatic read done on load.
                    Application.Current.ShowWindowsMessageBox(ownerWin, Resources.Language.Resources.Text_Read_Success);
                }
            });
        }

        /// <summary>
        /// Writes the page to the device and then rereads it, all under one progress dialog with a
        /// pre-check from `VerifyCore2`.
        /// </summary>
        private async Task Write(object obj)
        {
            await Application.Current.ShowProgressDialogTask(async (ph) =>
            {
                var stationId = this.station.Id;

                // 写入
                try
                {
                    await this.stationManager.SuspendPool(station.CommConfig.Value, false);

                    // `VerifyCore4` runs only when `VerifyCore` passes, and either failure aborts
                    // with a verification error before anything is written.
                    bool ok = await VerifyCore();
                    if (ok)
                    {
                        ok = await VerifyCore4();
                    }

                    if (!ok)
                    {
                        throw new VerifyException(Resources.Language.Resources.Error_Settings_Verify);
                    }
                    // After a successful write the flags are cleared, the cells emptied and
                    // `ReadCore` called, so the page shows the values read back from the device
                    // rather than the ones typed.
                    await this.WriteCore(false);

                    // 清空当前值
                    // 暂停额定电压等级的动态 remove 操作
                    this.voltageLevelTextCanUpdate = false;
                    // 暂停蓄电池类型的 level_cell 参数逻辑切换操作
                    this.batteryTypeTextCanUpdate = false;
                    // 暂停电压等级切换修改默认值操作
                    this.voltageLevelTextCanUpdate2 = false;
                    // 暂停蓄电池类型切换修改默认值操作
                    this.batteryTypeTextCanUpdate2 = false;

                    this.cellDict.CleanValues();

                    await this.ReadCore();
                }
                finally
                {
                    // 恢复额定电压等级的动态 remove 操作
                    this.voltageLevelTextCanUpdate = true;
                    // 恢复蓄电池类型的 level_cell 参数逻辑切换操作
                    this.batteryTypeTextCanUpdate = true;
                    // 恢复电压等级切换修改默认值操作
                    this.voltageLevelTextCanUpdate2 = true;
                    // 恢复蓄电池类型切换修改默认值操作
                    this.batteryTypeTextCanUpdate2 = true;

                    // Runs whether verification, the write or the reread failed, resuming the pool
                    // and re-enabling the change logic. The flags are set true here even if the
                    // write threw before they were cleared.
                    this.stationManager.ResumePool(station.CommConfig.Value);
                }
            },
            verify: () =>
            {
                if (!this.station.AllowComm)
                {
                    throw new Exception("Communication is not allowed at the station.");
                }

                // Besides the communication check, the result of `VerifyCore2` is returned to the
                // dialog as its pre-write verification outcome.
                return Task.FromResult(this.VerifyCore2());
            },
            exFormatter: ex => ex.GetFriendlyError(Resources.Language.Resources.Text_Send_Failed),
            exHandler: (ex, err) => this.logger.LogError(ex, err),
            success: () =>
            {
                Application.Current.ShowWindowsMessageBox(ownerWin, Resources.Language.Resources.Text_Send_Success);
            });
        }
    }
}

/*
 * Export reads the current station's battery-type and voltage-level points and fills their current
 * and default cells. It narrows the option list of each cascading cell, sets which dependent
 * settings are enabled, then reads the remaining battery points and returns (id, name, formatted
 * value, unit) tuples. Battery type is read first because its class (lead-acid SLA/GEL/FLD,
 * lithium LFP/LNCM, or custom User) decides which voltage levels are offered, and the resolved
 * level then decides which battery types are offered. PointMapper holds the static rules for these
 * codes: display text, classification, level and type filters, and default parameters.
 */
using CoreLib.Wpf;
using CoreLib.Wpf.Mvvm.Models;
using CoreLib.Exceptions;
using ValmeTor.Abstractions;
using ValmeTor.Internals;
using ValmeTor.Models;
using ValmeTor.Resources.Language;
using ValmeTor.ViewModels.Extension;
using System.Threading.Tasks;
using System.Windows;

namespace ValmeTor.ViewModels;

internal partial class BatterySettingContent6ViewModel
    : BaseContentViewModel, ISettingContentViewModel, IExportSettingContentViewModel, IImportSettingContentViewModel
{
    /// <summary>
    /// Tuples are appended in a fixed order: VTYPE, then VLEVEL, then the remaining qualifying
    /// points in pointDict's enumeration order. Any PointMapper check that meets a code with no
    /// description throws VerifyException out of Export.
    /// </summary>
    public async Task<List<(string, string, string, string)>> Export()
    {
        try
        {
            // 暂时关闭 Value 双向绑定，一次性设置以下多个联动属性
            voltageLevelTextCanUpdate = false;
            batteryTypeTextCanUpdate = false;
            voltageLevelTextCanUpdate2 = false;
            batteryTypeTextCanUpdate2 = false;

            // The four update flags are reset in finally, so they return to true even when a read
            // or a check throws.
            var id = station.Id;
            List<(string, string, string, string)> points = [];
            // productValue is read once from the "ModelLimitations" point and passed to every
            // ReadCore2ToString call below when it formats an exported value.
            var productValue = await StationManagerExtensions.ReadOne(id,
                i => i.PointId == "ModelLimitations", realTimeDataCenter, pointManager, stationManager);

            var cpType = pointDict["VTYPE"];
            var rtypeData = await stationManager.Read(id, cpType);
            // 传统蓄电池类型
            var batteryTypeCell = cellDict["current_VTYPE"];
            points.Add((cpType.PointId, cpType.Name, rtypeData.ReadCore2ToString(cpType, batteryTypeCell, productValue), cpType.Unit));

            // Raw values are converted to double because PointMapper resolves codes through the
            // point's numeric value descriptions.
            double batteryType = (double)Convert.ChangeType(rtypeData.GetData(out _), typeof(double));
            // BatteryTypeToDisplayOrDefault shows "SLA" in the default cell when the stored type
            // is User.
            var typeDisplay = PointMapper.BatteryTypeToDisplayOrDefault(batteryType, cpType, Application.Current.GetCurrentLang());
            cellDict["default_VTYPE"].Value = typeDisplay;

            var cpLevel = pointDict["VLEVEL"];
            var vLevelData = await stationManager.Read(id, cpLevel);
            // 额定电池电压等级
            var voltageLevelCell = cellDict["current_VLEVEL"];
            double voltageLevel = (double)Convert.ChangeType(vLevelData.GetData(out _), typeof(double));


            var actualBatVoltageData = await stationManager.Read(id, pointDict["crtrattedbatvolt"]);
            // actual_voltageLevel is used later by LevelToDisplay to turn an "Auto" level into a
            // concrete "NV" description.
            actual_voltageLevel = (double)Convert.ChangeType(actualBatVoltageData.GetData(out _), typeof(double));
            var vlevelFilterData = await stationManager.Read(id, pointDict["VLEVELFilter"]);
            // vlevel_filter is the ceiling handed to VoltageLevelFilter and VoltageLevelFilter2
            // when voltage-level options are narrowed.
            vlevel_filter = (double)Convert.ChangeType(vlevelFilterData.GetData(out _), typeof(double));

            // Lead-acid types offer "Auto" plus levels at or below vlevel_filter, User offers the
            // same levels without "Auto", and any other type offers every level; with a filter of
            // 48, "24V" stays and "96V" is hidden.
            if (PointMapper.CheckIsNomalBattery(batteryType, cpType)) 
            {
                // Cell and option changes go through Application.Current.Invoke so they run on the
                // UI thread that owns the bound cells.
                Application.Current.Invoke(() =>
                {
                    voltageLevelCell.ValueDescriptions?.RePresent(i => PointMapper.VoltageLevelFilter(i.CaptionZHCN, vlevel_filter));
                });
            }
            else if (PointMapper.CheckIsCustomBatteryType(batteryType, cpType)) 
            {
                Application.Current.Invoke(() =>
                {
                    voltageLevelCell.ValueDescriptions?.RePresent(i => PointMapper.VoltageLevelFilter2(i.CaptionZHCN, vlevel_filter));
                });
            }
            else 
            {
                Application.Current.Invoke(() =>
                {
                    voltageLevelCell.ValueDescriptions?.RePresent(i => true);
                });
            }

            points.Add((cpLevel.PointId, cpLevel.Name, vLevelData.ReadCore2ToString(cpLevel, voltageLevelCell, productValue), cpLevel.Unit));
            // With notActual false an "Auto" level is resolved to the actual level's text, so the
            // default cell shows e.g. "48V" rather than "Auto".
            string voltageLevelDisplay = PointMapper.LevelToDisplay(voltageLevel, actual_voltageLevel, cpLevel, Application.Current.GetCurrentLang(), false)!;
            var voltageLevelDefaultCell = cellDict["default_VLEVEL"];

            Application.Current.Invoke(() =>
            {
                voltageLevelDefaultCell.Value = voltageLevelDisplay;
                voltageLevelCell.Value = voltageLevel;
            });

            // The battery-type value is cached and cleared before its option list is re-filtered,
            // then written back at 115, so the cell ends with the same value under the new option
            // list.
            object? value = batteryTypeCell.Value;

            Application.Current.Invoke<object?>(() =>
            {
                batteryTypeCell.Value = null;
                return null;
            });

            // With notActual true an "Auto" level stays "Auto", so the battery-type filter below
            // only allows SLA, GEL and FLD for it.
            string? voltageLevelFilter = PointMapper.LevelToDisplay(voltageLevel, actual_voltageLevel, cpLevel, Application.Current.GetCurrentLang(), true);

            // An "Auto" level turns voltage-level editing off; the check at 144 then derives the
            // level from the battery type.
            if (PointMapper.CheckIsAutoLevel(voltageLevel, cpLevel))
            {
                Application.Current.Invoke(() =>
                {
                    voltageLevelEnable = false;
                });
            }
            else   
            {
                Application.Current.Invoke(() =>
                {
                    voltageLevelEnable = true;
                });
            }

            Application.Current.Invoke(() =>
            {
                // allowUser is false, so User is dropped and other types stay only if
                // GetBatteryTypes lists them for the level; for "24V" that leaves SLA, GEL, FLD,
                // LFP8S, LNCM6S and LNCM7S.
                batteryTypeCell.ValueDescriptions?.RePresent(i => PointMapper.BatteryTypeFilter(i.CaptionZHCN, voltageLevelFilter!, false));
                batteryTypeCell.Value = value;
            });


            // Lithium disables all five settings, User enables all five, and lead-acid enables
            // only voltage level and temperature compensation; a type matching none of the checks
            // leaves them unchanged.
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

            if (!voltageLevelEnable)
            {
                SetVoltageLevelFromBattery();
            }

            // The type key is always taken in "zh-Hans" so it matches the names GetDefaultValues
            // tests, such as "User" or "LFP8S".
            Dictionary<string, double?> defaultValues = PointMapper.GetDefaultValues(PointMapper.BatteryTypeToDisplay(batteryType, cpType, "zh-Hans")!, voltageLevelDisplay);

            var pointValues = pointDict.Values;
            // 剩下的点 处理
            foreach (var point in pointValues)
            {
                // These two points were already read and added above.
                if (point.PointId is "VLEVEL" or "VTYPE")
                {
                    continue;
                }

                // Only points in the lithium point set that also have a "current_" cell are
                // exported; other points are skipped.
                if (point.PointId.IsInLithiumBatteryPoints() 
                    && cellDict.TryGetValue($"current_{point.PointId}", out PointCell? cell))
                {
                    if (point.PointId == "tempcmpcoe")
                    {
                        // For lithium the temperature coefficient cell is forced to zero,
                        // formatted with the point's decimals, and the point is neither read nor
                        // exported.
                        if (PointMapper.CheckIsLithium(batteryType, cpType))
                        {
                            cellDict[$"current_tempcmpcoe"].Value = 0.0.ToString(point.Decimals.DecimalsToFormatString());
                            continue;
                        }
                    }

                    // The reserve default is applied first; lithium enables and lead-acid disables
                    // the reserve value, and both skip the read, so only User reaches the read
                    // below and is exported.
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
                    var d = await stationManager.Read(id, point);
                    points.Add((point.PointId, point.Name, d.ReadCore2ToString(point, cell, productValue), point.Unit));
                }

            }

            return points;
        }
        finally
        {
            // Re-enables the binding updates whether Export returned or threw.
            voltageLevelTextCanUpdate = true;
            batteryTypeTextCanUpdate = true;
            voltageLevelTextCanUpdate2 = true;
            batteryTypeTextCanUpdate2 = true;
        }
        
    }

    // 根据传统蓄电池类型、额定电池电压等级
    // 传统蓄电池类型 和 额定电池电压等级是级联关系，其余点是数值测量点
    internal static class PointMapper
    {
        internal const string Default = CellPrefix.Default;
        internal const string VLEVEL = SpecialIds.VLEVEL, OVD = SpecialIds.OVD, CLV = SpecialIds.CLV, OVR = SpecialIds.OVR, ECV = SpecialIds.ECV, BCV = SpecialIds.BCV,
            FCV = SpecialIds.FCV, BVR = SpecialIds.BVR, LVR = SpecialIds.LVR, UVR = SpecialIds.UVR, UVW = SpecialIds.UVW, LVD = SpecialIds.LVD, DLV = SpecialIds.DLV;
        // 获取特定额定电池电压等级下，支持的传统蓄电池类型
        static string[] GetBatteryTypes(string level)
        {
            // Levels are matched by exact, case-sensitive text. Every listed level includes SLA,
            // GEL and FLD, lithium types appear only at 12V, 24V and 48V, and an unlisted level
            // yields an empty array.
            List<string> defaults = [];
            if (level.Equals("Auto"))
            {
                defaults = ["SLA", "GEL", "FLD"];
            }
            if (level.Equals("12V"))
            {
                defaults = ["SLA", "GEL", "FLD", "LFP4S", "LNCM3S"];
            }
            if (level.Equals("24V"))
            {
                defaults = ["SLA", "GEL", "FLD", "LFP8S", "LNCM6S", "LNCM7S"];
            }
            if (level.Equals("36V"))
            {
                defaults = ["SLA", "GEL", "FLD"];
            }
            if (level.Equals("48V"))
            {
                defaults = ["SLA", "GEL", "FLD", "LFP15S", "LFP16S", "LNCM13S", "LNCM14S"];
            }
            if (level.Equals("96V"))
            {
                defaults = ["SLA", "GEL", "FLD"];
            }
            if (level.Equals("110V"))
            {
                defaults = ["SLA", "GEL", "FLD"];
            }
            if (level.Equals("220V"))
            {
                defaults = ["SLA", "GEL", "FLD"];
            }
            if (level.Equals("240V"))
            {
                defaults = ["SLA", "GEL", "FLD"];
            }
            return defaults.ToArray();
        }

        // 传统蓄电池类型: "" | SLA | GEL | FLD | LFP4S | LFP8S | LFP15S | LFP16S | LNCM3S | LNCM6S | LNCM7S | LNCM13S | LNCM14S
        // 默认电化学参数配置（SLA.GEL.FLD..）
        public static Dictionary<string, double?> GetDefaultValues(string type, string level)
        {
            // User takes SLA's electrochemical base table but keeps its own extras: coefficient
            // -3.0 and reserve 1.0. Lithium gets 0.0 and 1.0, every other type -3.0 and null.
            var t = type;
            if (t == "User")
            {
                t = "SLA";
            }
            Dictionary<string, double?> defaults = BatteryHelper.GetDefaultValues(t, level);

            if (new string[] { "LFP4S", "LFP8S", "LFP15S", "LFP16S", "LNCM3S", "LNCM6S", "LNCM7S", "LNCM13S", "LNCM14S" }.Contains(type))
            {
                // Dictionary.Add throws if BatteryHelper's table already holds either key.
                defaults.Add("tempcmpcoe", 0.0);
                defaults.Add("sysdeviceparareservel", 1.0);
            }
            else if (type == "User")
            {
                defaults.Add("tempcmpcoe", -3.0);
                defaults.Add("sysdeviceparareservel", 1.0);
            }
            else
            {
                defaults.Add("tempcmpcoe", -3.0);
                defaults.Add("sysdeviceparareservel", null);
            }

            return defaults;
        }

        /// <summary>
        /// Returns empty for a null point and throws VerifyException for a code with no
        /// description. For "Auto" it returns "Auto" when notActual is set; otherwise it looks up
        /// "{actual}V" among the descriptions (48 gives "48V") and returns empty when the actual
        /// level is null or unmatched. "zh-Hans" selects the Chinese text and any other locale the
        /// English, with the numeric code used if that text is null.
        /// </summary>
        public static string? LevelToDisplay(double? voltageLevel, double? actual_voltageLevel, CollectionPoint2? cpLevel, string? locale, bool notActual)
        {
            if (cpLevel is null)
            {
                return string.Empty;
            }
            (object? value, string chinese, string english)? displayValue = cpLevel.GetDisplayValue(voltageLevel);
            if (displayValue is null)
            {
                throw new VerifyException(Resources.Language.Resources.Err_Voltage_Level_Invalid);
            }
            string ch = displayValue.Value.chinese;
            string en = displayValue.Value.english;
            if (ch == "Auto")
            {
                if (notActual)
                {
                    return ch;
                }

                if (actual_voltageLevel is null)
                {
                    return string.Empty;
                }

                var t = cpLevel.GetDescription().Values.FirstOrDefault(i => i.CH == $"{actual_voltageLevel}V");
                if (t is not null)
                {
                    ch = t.CH;
                    en = t.EN;
                }
                else
                {
                    return string.Empty;
                }
            }

            return (locale switch
            {
                "zh-Hans" => ch,
                "en" => en,
                _ => en,
            }) ?? $"{voltageLevel}";
        }

        /// <summary>
        /// Same lookup and locale rule as LevelToDisplay without the "Auto" case; an unmatched code
        /// throws VerifyException.
        /// </summary>
        public static string? BatteryTypeToDisplay(double? batteryType, CollectionPoint2? cpType, string? locale)
        {
            if (cpType is null)
            {
                return string.Empty;
            }
            (object? value, string chinese, string english)? displayValue = cpType.GetDisplayValue(batteryType);
            if (displayValue is null)
            {
                throw new VerifyException(Resources.Language.Resources.Err_Battery_Type_Not_Matched);
            }
            string ch = displayValue.Value.chinese;
            string en = displayValue.Value.english;

            return (locale switch
            {
                "zh-Hans" => ch,
                "en" => en,
                _ => en,
            }) ?? $"{batteryType}";
        }

        /// <summary>
        /// default is SLA
        /// </summary>
        public static string? BatteryTypeToDisplayOrDefault(double? batteryType, CollectionPoint2? cpType, string? locale)
        {
            var t = BatteryTypeToDisplay(batteryType, cpType, locale);
            //把 User 换成 SLA
            if (t == "User")
            {
                t = "SLA";
            }
            return t;
        }

        /// <summary>
        /// Looks up the type description by the code's string form, maps the lithium name to its
        /// nominal level (LFP8S to "24V"), finds the level description with that text and parses
        /// its key. Returns null when the type is not described, is not lithium, or the level point
        /// has no matching entry.
        /// </summary>
        public static double? LithiumBatteryToLevel(double batteryType, CollectionPoint2? cpLevel, CollectionPoint2? cpType)
        {
            if (cpType?.GetDescription()?.TryGetValue(batteryType.ToString(), out ValueDescription? d) ?? false)
            {
                string? voltageLevel = d.CH switch
                {
                    "LFP4S" or "LNCM3S" => "12V",
                    "LFP8S" or "LNCM6S" or "LNCM7S" => "24V",
                    "LFP15S" or "LFP16S" or "LNCM13S" or "LNCM14S" => "48V",
                    _ => null,
                };
                if (string.IsNullOrEmpty(voltageLevel))
                {
                    return null;
                }

                var key = cpLevel.GetDescription()?.FirstOrDefault(i => i.Value.CH == voltageLevel).Key;

                if (string.IsNullOrEmpty(key))
                {
                    return null;
                }

                return double.Parse(key);
            }
            return null;
        }

        public static bool CheckIsAutoLevel(double? voltageLevel, CollectionPoint2? cpLevel)
        {
            // Throws VerifyException when the level code has no description; otherwise true only
            // for the "Auto" entry.
            var s = cpLevel.GetDisplayValue(voltageLevel);
            if (s == null)
            {
                throw new VerifyException(Resources.Language.Resources.Err_Battery_Type_Not_Matched);
            }
            return s.Value.ch == "Auto";
        }

        public static bool CheckIsCustomBatteryType(double? batteryType, CollectionPoint2? cpType)
        {
            // Has no HasDescription guard, so an undescribed type point reaches GetDisplayValue
            // directly.
            var s = cpType.GetDisplayValue(batteryType);
            if (s == null)
            {
                throw new VerifyException(Resources.Language.Resources.Err_Battery_Type_Not_Matched);

            }
            return s.Value.ch == "User";
        }

        public static bool CheckIsNomalBattery(double? batteryType, CollectionPoint2? cpType)
        {
            // Returns false without throwing when the type point has no descriptions; a described
            // point with an unknown code still throws.
            if (cpType.HasDescription() is false)
            {
                return false;
            }
            var s = cpType.GetDisplayValue(batteryType);
            if (s == null)
            {
                throw new VerifyException(Resources.Language.Resources.Err_Battery_Type_Not_Matched);
            }
            var ch = s.Value.ch;
            if (ch.Equals("SLA") || ch.Equals("GEL") || ch.Equals("FLD"))
            {
                return true;
            }
            return false;
        }

        public static bool CheckIsLithium(double? batteryType, CollectionPoint2? cpType)
        {
            if (cpType.HasDescription() is false)
            {
                return false;
            }
            var s = cpType.GetDisplayValue(batteryType);
            if (s == null)
            {
                throw new VerifyException(Resources.Language.Resources.Err_Battery_Type_Not_Matched);
            }
            var ch = s.Value.ch;
            // Matches by prefix, so any description starting with LFP or LNCM counts as lithium.
            if (ch.StartsWith("LFP") || ch.StartsWith("LNCM"))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// A null filter keeps everything and "Auto" is always kept. Other labels have trailing v/V
        /// trimmed and must parse as an integer at or below the filter: with 48, "48V" stays, while
        /// "96V" and a non-integer label such as "12.5V" are dropped.
        /// </summary>
        public static bool VoltageLevelFilter(string type, double? filter)
        {
            if (filter is not null)
            {
                if ("Auto".Equals(type))
                {
                    return true;
                }
                if (int.TryParse(type.TrimEnd('v', 'V'), out int value))
                {
                    if ((double)value <= filter)
                    {
                        return true;                        
                    }
                }
                return false;
            }
            return true;
        }

        public static bool VoltageLevelFilter2(string level, double? filter) 
        {
            // Unlike VoltageLevelFilter, "Auto" is excluded here even when the filter is null.
            if ("Auto".Equals(level))
            {
                return false;
            }
            return VoltageLevelFilter(level, filter);
        }


        public static bool BatteryTypeFilter(string type, string level, bool allowUser) 
        {
            // User is decided only by allowUser; every other type must appear in GetBatteryTypes
            // for the level, so an unlisted level removes all of them.
            if ("User".Equals(type))
            {
                return allowUser;
            }
            return GetBatteryTypes(level).Contains(type);
        }

    }
}

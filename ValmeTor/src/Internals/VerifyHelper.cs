// ReSharper disable InconsistentNaming

using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using CoreLib.Exceptions;
using CoreLib.Utils;
using ValmeTor.Abstractions;
using ValmeTor.Models;
using ValmeTor.Resources.Language;
using CoreLib.Wpf;
using Expressive.Exceptions;
using LiteDB;

namespace ValmeTor.Internals
{
    /// <summary>
    /// Checks a value entered for a collection point: decimal places, number format, and lower and
    /// upper limits. A limit may be fixed, read from another register, or chosen per model by the
    /// station's ModelLimitations value. The ...2 methods throw at the first failed check. The ...3
    /// methods collect lower and upper failures and throw one VerifyException that states the
    /// permitted range.
    /// </summary>
    internal static class VerifyHelper
    {
        /// <summary>
        /// Checks both bounds. VerifyUpLo2 passes the value after ControlFormula, so the limits are
        /// compared in the units that formula produces.
        /// </summary>
        public static async Task VerifyVariableUpLo2(double value, Guid stationId, RealTimeDataCenter realTimeDataCenter,
            PointManager pointManager, IStationManager stationManager, CollectionPoint2 point)
        {
            await VerifyVariableUpLo2(value, stationId, realTimeDataCenter, pointManager, stationManager, point, true, true);
        }

        private static async Task VerifyVariableUpLo2(double value, Guid stationId, RealTimeDataCenter realTimeDataCenter,
            PointManager pointManager, IStationManager stationManager, CollectionPoint2 point, bool checkLower, bool checkUpper)
        {
            #region Verify Hierachical levels up down

            // Points with a description and points of non-numeric data type are not range-checked
            // at all. The type test accepts 16-bit unsigned through 64-bit float, or 8-bit
            // unsigned.
            if (!point.HasDescription() && point.DataType is >= DataType.DT_16位_无符号
                                                         and <= DataType.DT_64位_浮点数 or DataType.DT_8位_无符号)
            {
                if (checkLower && point.LowerLimit is not null)
                {
                    #region LowerLimit

                    // With Type 1 the limit is the current value of another register, found by
                    // register type and address only; the bit array is not compared. Any other
                    // Type uses the fixed LowerLimit.Value.
                    if (point.LowerLimit.Type is 1)
                    {
                        var r = point.LowerLimit.GetRegisterWithAddress();
                        var readResult = await StationManagerExtensions.ReadOneWithPoint(stationId,
                            i => i.RegisterType == r.R && i.Address == r.A,
                            realTimeDataCenter, pointManager, stationManager);
                        // If the referenced register yields no numeric value, the lower bound is
                        // skipped silently and nothing is thrown.
                        if (readResult is not null)
                        {
                            var loV = readResult.Value.value;
                            // The source value goes through the source point's ControlFormula
                            // first, then through this point's LowerLimitFormula. In each formula
                            // %s is rewritten to [x] before evaluation; for example '%s-5' becomes
                            // '[x]-5'.
                            if (!string.IsNullOrEmpty(readResult.Value.point.ControlFormula))
                                loV = RawPointData.CalFormula(loV, readResult.Value.point.ControlFormula.Replace("%s", "[x]"));

                            if (!string.IsNullOrEmpty(point.LowerLimitFormula))
                                loV = RawPointData.CalFormula(loV, point.LowerLimitFormula.Replace("%s", "[x]"));

                            // Throws the out-of-range message, formatted with the point name, when
                            // value is below loV.
                            ThrowHelper.CheckDoubleMin(value, 
                                string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_Out_Of_Range_Number2"),
                                    point.Name), loV);
                        }
                    }
                    else
                    {
                        // A fixed limit still passes through LowerLimitFormula, but not through
                        // any ControlFormula.
                        var loV = point.LowerLimit.Value;
                        if (!string.IsNullOrEmpty(point.LowerLimitFormula))
                            loV = RawPointData.CalFormula(loV, point.LowerLimitFormula.Replace("%s", "[x]"));
                        
                        ThrowHelper.CheckDoubleMin(value, 
                            string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_Out_Of_Range_Number2"),
                                point.Name), loV);
                    }

                    #endregion
                }

                if (checkUpper && point.UpperLimit is not null)
                {
                    #region UpperLimit

                    // Resolved the same way as the lower bound: a Type 1 limit reads a register by
                    // type and address, and any other Type uses UpperLimit.Value.
                    if (point.UpperLimit.Type is 1)
                    {
                        var r = point.UpperLimit.GetRegisterWithAddress();
                        var readResult = await StationManagerExtensions.ReadOneWithPoint(stationId,
                            i => i.RegisterType == r.R && i.Address == r.A,
                            realTimeDataCenter, pointManager, stationManager);
                        // As with the lower bound, a register that yields no number means the
                        // upper check is skipped.
                        if (readResult is not null)
                        {
                            var upV = readResult.Value.value;
                            if (!string.IsNullOrEmpty(readResult.Value.point.ControlFormula))
                                upV = RawPointData.CalFormula(upV, readResult.Value.point.ControlFormula.Replace("%s", "[x]"));

                            if (!string.IsNullOrEmpty(point.UpperLimitFormula))
                                upV = RawPointData.CalFormula(upV, point.UpperLimitFormula.Replace("%s", "[x]"));
                            

                            ThrowHelper.CheckDoubleMax(value, 
                                string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_Out_Of_Range_Number2"),
                                    point.Name), upV);
                        }

                    }
                    else
                    {
                        var upV = point.UpperLimit.Value;
                        if (!string.IsNullOrEmpty(point.UpperLimitFormula))
                            upV = RawPointData.CalFormula(upV, point.UpperLimitFormula.Replace("%s", "[x]"));
                        
                        ThrowHelper.CheckDoubleMax(value, 
                            string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_Out_Of_Range_Number2"),
                                point.Name), upV);
                    }
                   
                    #endregion
                }
            }

            #endregion
        }

        /// <summary>
        /// Only the text between the first and second '.' is counted, and a value with no '.'
        /// always passes. With Decimals 2, '3.14' passes and '3.141' throws. With Decimals 0 any
        /// '.' throws, even in '3.'.
        /// </summary>
        public static void VerifyDecimals(string value, CollectionPoint2 point)
        {
            var arr = value.Split('.');
            if (arr.Length >= 2)
            {
                if ((int)point.Decimals == 0 || arr[1].Length > (int)point.Decimals)
                {
                    throw new VerifyException(
                        string.Format(
                            Application.Current.FindResourceSafe<string>(
                                "Dict_String_Template_Out_Of_Decimals"), point.Name,
                            (int)point.Decimals));
                }
            }
        }

        /// <summary>
        /// Resolves the point by key. An absent key throws a VerifyException that names the key.
        /// </summary>
        public static async Task VerifyUpLo2(string value, Guid stationId,
            RealTimeDataCenter realTimeDataCenter,
            PointManager pointManager, IStationManager stationManager, string key,
            IDictionary<string, CollectionPoint2> pointDict)
        {
            if (!pointDict.TryGetValue(key, out var point))
            {
                throw new VerifyException(string.Format(Resources.Language.Resources.Err_Missing_Point, key));
            }

            await VerifyUpLo2(value, stationId, realTimeDataCenter, pointManager, stationManager, point);
        }

        /// <summary>
        /// Checks run in this order: decimal places, number parsing, ControlFormula, then the lower
        /// and upper bounds. The first failure throws, so later checks do not run.
        /// </summary>
        public static async Task VerifyUpLo2(string value, Guid stationId,
            RealTimeDataCenter realTimeDataCenter,
            PointManager pointManager, IStationManager stationManager, CollectionPoint2 point)
        {
            #region Verify Value

            if (!point.HasDescription() && point.DataType is >= DataType.DT_16位_无符号
                                                         and <= DataType.DT_64位_浮点数 or DataType.DT_8位_无符号)
            {
                VerifyDecimals(value, point);
                // VerifyDecimals runs before parsing, so with Decimals 2 the text '1.234' is
                // rejected for its decimals before CheckDouble parses it. CheckDouble throws the
                // must-be-a-number message when parsing fails.
                var checkedValue =
                    ThrowHelper.CheckDouble(value,
                        string.Format(
                            Application.Current.FindResourceSafe<string>(
                                "Dict_String_Template_Must_Be_Number"),
                            point.Name));
                // All limits below are compared with this result rather than with the typed
                // number. A null ControlFormula is passed on as null.
                var calValue = RawPointData.CalFormula(checkedValue, point.ControlFormula?.Replace("%s", "[x]"));
                double? modelLimitationsPointValue = null;

                // ModelLimitations is read from the snapshot, or live if it is missing there, and
                // it selects the per-model limits. If the point is missing or not numeric, only
                // the point's own LowerLimit and UpperLimit apply.
                var readResult = await StationManagerExtensions.ReadOne(stationId, i => i.PointId == "ModelLimitations",
                    realTimeDataCenter,
                    pointManager, stationManager);
                if (readResult.HasValue)
                {
                    modelLimitationsPointValue = readResult.Value;
                }

                // A per-model lower limit applies only when the ModelLimitations value is a key of
                // LowerLimitProduction, and then it replaces LowerLimit entirely. For example, a
                // value of 3 with an entry for 3 checks against that entry after
                // LowerLimitFormula.
                if (modelLimitationsPointValue.HasValue && point.LowerLimitProduction is not null &&
                    point.LowerLimitProduction.TryGetValue(
                        modelLimitationsPointValue.Value,
                        out var loStr))
                {
                    if (!string.IsNullOrEmpty(point.LowerLimitFormula))
                        loStr = RawPointData.CalFormula(loStr, point.LowerLimitFormula.Replace("%s", "[x]"));

                    ThrowHelper.CheckDoubleMin(calValue,
                        string.Format(
                            Application.Current.FindResourceSafe<string>(
                                "Dict_String_Template_Out_Of_Range_Number2"),
                            point.Name), loStr);
                }
                else
                {
                    if (point.LowerLimit is not null)
                    {
                        // This call checks both bounds of the point, so VerifyVariableUpLo2 can
                        // run twice when neither per-model limit applies; a per-model upper limit,
                        // when present, is left to the check below.
                        await VerifyVariableUpLo2(calValue, stationId, realTimeDataCenter, pointManager, stationManager, point, true,
                            !(modelLimitationsPointValue.HasValue && point.UpperLimitProduction is not null &&
                              point.UpperLimitProduction.TryGetValue(modelLimitationsPointValue.Value, out _)));
                    }
                }


                // The upper bound follows the same rule: a per-model entry replaces UpperLimit,
                // and only without one is UpperLimit checked.
                if (modelLimitationsPointValue.HasValue && point.UpperLimitProduction is not null &&
                    point.UpperLimitProduction.TryGetValue(
                        modelLimitationsPointValue.Value,
                        out var upStr))
                {
                    if (!string.IsNullOrEmpty(point.UpperLimitFormula)) 
                        upStr = RawPointData.CalFormula(upStr, point.UpperLimitFormula.Replace("%s", "[x]"));

                    ThrowHelper.CheckDoubleMax(calValue,
                        string.Format(
                            Application.Current.FindResourceSafe<string>(
                                "Dict_String_Template_Out_Of_Range_Number2"),
                            point.Name), upStr);
                }
                else
                {
                    if (point.UpperLimit is not null)
                    {
                        // checkLower is false, so only UpperLimit is tested on this call.
                        await VerifyVariableUpLo2(calValue, stationId, realTimeDataCenter, pointManager, stationManager, point, false, true);
                    }
                }
            }

            #endregion
        }

        /// <summary>
        /// Checks both bounds like VerifyVariableUpLo2, but evaluates both before throwing and
        /// reports the permitted range.
        /// </summary>
        public static async Task VerifyVariableUpLo3(double value, Guid stationId, RealTimeDataCenter realTimeDataCenter,
            PointManager pointManager, IStationManager stationManager, CollectionPoint2 point)
        {
            await VerifyVariableUpLo3(value, stationId, realTimeDataCenter, pointManager, stationManager, point, true, true);
        }

        private static async Task VerifyVariableUpLo3(double value, Guid stationId, RealTimeDataCenter realTimeDataCenter,
            PointManager pointManager, IStationManager stationManager, CollectionPoint2 point, bool checkLower, bool checkUpper)
        {
            #region Verify Hierachical levels up down

            if (!point.HasDescription() && point.DataType is >= DataType.DT_16位_无符号
                                                          and <= DataType.DT_64位_浮点数 or DataType.DT_8位_无符号)
            {
                // hasError records whether any check failed. loErr and upErr hold the display text
                // of each bound that was evaluated. They stay null for bounds that were not
                // checked, and those then appear as empty text in the message.
                var hasError = false;
                string loErr = null;
                string upErr = null;

                if (checkLower && point.LowerLimit is not null)
                {
                    #region LowerLimit

                    if (point.LowerLimit.Type is 1)
                    {
                        var r = point.LowerLimit.GetRegisterWithAddress();
                        var readResult = await StationManagerExtensions.ReadOneWithPoint(stationId,
                            i => i.RegisterType == r.R && i.Address == r.A,
                            realTimeDataCenter, pointManager, stationManager);
                        if (readResult.HasValue)
                        {
                            var loV = readResult.Value.value;
                            if (!string.IsNullOrEmpty(readResult.Value.point.ControlFormula))
                                loV = RawPointData.CalFormula(loV, readResult.Value.point.ControlFormula.Replace("%s", "[x]"));

                            if (!string.IsNullOrEmpty(point.LowerLimitFormula))
                                loV = RawPointData.CalFormula(loV, point.LowerLimitFormula.Replace("%s", "[x]"));

                            // A non-null result from CatchError counts as a failed check.
                            // Evaluation carries on to the upper bound instead of stopping here.
                            var err = MethodExtensions.CatchError(
                                () => ThrowHelper.CheckDoubleMin(value, 
                                    string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_Out_Of_Range_Number2"),
                                        point.Name), loV));
                            hasError = hasError || err is not null;
                            // For a register-sourced limit, the range text names the source point
                            // instead of a number. It is either that point's name in quotes or
                            // LowerLimitFormula with %s replaced by the name; for example, formula
                            // '%s-5' and point 'Pmax' give "Pmax-5".
                            loErr = "\"" + ((string.IsNullOrEmpty(point.LowerLimitFormula) ? readResult.Value.point?.Name : point.LowerLimitFormula.Replace("%s", readResult.Value.point?.Name))) + "\"";
                        }
                    }
                    else
                    {
                        // A fixed limit goes through LowerLimitFormula before the comparison.
                        var loV = point.LowerLimit.Value;
                        if (!string.IsNullOrEmpty(point.LowerLimitFormula))
                            loV = RawPointData.CalFormula(loV, point.LowerLimitFormula.Replace("%s", "[x]"));
                        
                        var err = MethodExtensions.CatchError(
                            () => ThrowHelper.CheckDoubleMin(value, 
                                string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_Out_Of_Range_Number2"),
                                    point.Name), loV));
                        hasError = hasError || err is not null;
                        // The text for a fixed limit is the limit after LowerLimitFormula, then
                        // run through PollFormula, formatted with GetFormatString and followed by
                        // Unit.
                        loErr = RawPointData.CalFormula(loV, point.PollFormula?.Replace("%s", "[x]")).ToString(point.GetFormatString()) + point.Unit;
                    }

                    #endregion
                }

                if (checkUpper && point.UpperLimit is not null)
                {
                    #region UpperLimit

                    // Mirrors the lower branch, with UpperLimitFormula and CheckDoubleMax.
                    if (point.UpperLimit.Type is 1)
                    {
                        var r = point.UpperLimit.GetRegisterWithAddress();
                        var readResult = await StationManagerExtensions.ReadOneWithPoint(stationId,
                            i => i.RegisterType == r.R && i.Address == r.A,
                            realTimeDataCenter, pointManager, stationManager);
                        if (readResult.HasValue)
                        {
                            var upV = readResult.Value.value;
                            if (!string.IsNullOrEmpty(readResult.Value.point.ControlFormula))
                                upV = RawPointData.CalFormula(upV, readResult.Value.point.ControlFormula.Replace("%s", "[x]"));

                            if (!string.IsNullOrEmpty(point.UpperLimitFormula))
                                upV = RawPointData.CalFormula(upV, point.UpperLimitFormula.Replace("%s", "[x]"));
                            

                            var err = MethodExtensions.CatchError(
                                () => ThrowHelper.CheckDoubleMax(value, 
                                    string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_Out_Of_Range_Number2"),
                                        point.Name), upV));
                            hasError = hasError || err is not null;
                            // Built like loErr: the source point's name, or UpperLimitFormula with
                            // %s replaced by that name, in quotes.
                            upErr = "\"" + ((string.IsNullOrEmpty(point.UpperLimitFormula) ? readResult.Value.point?.Name : point.UpperLimitFormula.Replace("%s", readResult.Value.point?.Name))) + "\"";
                        }

                    }
                    else
                    {
                        var upV = point.UpperLimit.Value;
                        if (!string.IsNullOrEmpty(point.UpperLimitFormula))
                            upV = RawPointData.CalFormula(upV, point.UpperLimitFormula.Replace("%s", "[x]"));
                        
                        var err = MethodExtensions.CatchError(
                            () => ThrowHelper.CheckDoubleMax(value, 
                                string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_Out_Of_Range_Number2"),
                                    point.Name), upV));
                        hasError = hasError || err is not null;
                        // Built like the fixed lower text: the limit after UpperLimitFormula,
                        // through PollFormula, formatted, plus Unit.
                        upErr = RawPointData.CalFormula(upV, point.PollFormula?.Replace("%s", "[x]")).ToString(point.GetFormatString()) + point.Unit;
                    }
                   
                    #endregion
                }

                // One exception covers either or both failed bounds, and both texts are shown even
                // if only one failed. The message reads like '...:(0kW ~ 100kW)'.
                if (hasError)
                {
                    throw new VerifyException(point.Name,
                        $"{Resources.Language.Resources.Text_Setting_Range}:({loErr} ~ {upErr})");
                }
            }

            #endregion
        }

        /// <summary>
        /// Resolves the point by key the same way as the VerifyUpLo2 overload, throwing when the
        /// key is absent.
        /// </summary>
        public static async Task VerifyUpLo3(string value, Guid stationId,
            RealTimeDataCenter realTimeDataCenter,
            PointManager pointManager, IStationManager stationManager, string key,
            IDictionary<string, CollectionPoint2> pointDict)
        {
            if (!pointDict.TryGetValue(key, out var point))
            {
                throw new VerifyException(string.Format(Resources.Language.Resources.Err_Missing_Point, key));
            }

            await VerifyUpLo3(value, stationId, realTimeDataCenter, pointManager, stationManager, point);
        }

        /// <summary>
        /// Follows the same sequence as VerifyUpLo2. Per-model bound failures are collected and
        /// thrown together at the end, while decimal and number-format failures still throw at
        /// once.
        /// </summary>
        public static async Task VerifyUpLo3(string value, Guid stationId,
            RealTimeDataCenter realTimeDataCenter,
            PointManager pointManager, IStationManager stationManager, CollectionPoint2 point)
        {
            #region Verify Value

            if (!point.HasDescription())
            {
                var hasError = false;
                string loErr = null;
                string upErr = null;
                // Non-numeric points get no decimal, format or range checks.
                if (point.DataType is >= DataType.DT_16位_无符号 and <= DataType.DT_64位_浮点数 or DataType.DT_8位_无符号)
                {
                    VerifyDecimals(value, point);
                    var checkedValue =
                        ThrowHelper.CheckDouble(value,
                            string.Format(
                                Application.Current.FindResourceSafe<string>(
                                    "Dict_String_Template_Must_Be_Number"),
                                point.Name));
                    // Every bound below is compared with this value, after ControlFormula.
                    var calValue = RawPointData.CalFormula(checkedValue, point.ControlFormula?.Replace("%s", "[x]"));
                    double? modelLimitationsPointValue = null;

                    var readResult = await StationManagerExtensions.ReadOne(stationId, i => i.PointId == "ModelLimitations",
                        realTimeDataCenter,
                        pointManager, stationManager);
                    if (readResult.HasValue)
                    {
                        modelLimitationsPointValue = readResult.Value;
                    }

                    // A per-model lower limit replaces LowerLimit when the ModelLimitations value
                    // is a key of LowerLimitProduction.
                    if (modelLimitationsPointValue.HasValue && point.LowerLimitProduction is not null &&
                        point.LowerLimitProduction.TryGetValue(
                            modelLimitationsPointValue.Value,
                            out var loStr))
                    {
                        if (!string.IsNullOrEmpty(point.LowerLimitFormula))
                            loStr = RawPointData.CalFormula(loStr, point.LowerLimitFormula.Replace("%s", "[x]"));

                        // The failure is recorded rather than thrown, so the upper bound is still
                        // checked.
                        var err = MethodExtensions.CatchError(() =>
                            ThrowHelper.CheckDoubleMin(calValue,
                                string.Format(
                                    Application.Current.FindResourceSafe<string>(
                                        "Dict_String_Template_Out_Of_Range_Number2"),
                                    point.Name), loStr));
                        hasError = hasError || err is not null;
                        // The display text for a per-model bound is the limit after
                        // LowerLimitFormula, then PollFormula, formatted and followed by Unit.
                        loErr = RawPointData.CalFormula(loStr, point.PollFormula?.Replace("%s", "[x]")).ToString(point.GetFormatString()) + point.Unit;
                    }
                    else
                    {
                        if (point.LowerLimit is not null)
                        {
                            // When this fallback throws, the per-model upper check below never
                            // runs; a per-model upper limit, when present, is left to that check.
                            await VerifyVariableUpLo3(calValue, stationId, realTimeDataCenter, pointManager, stationManager, point, true,
                                !(modelLimitationsPointValue.HasValue && point.UpperLimitProduction is not null &&
                                  point.UpperLimitProduction.TryGetValue(modelLimitationsPointValue.Value, out _)));
                        }
                    }


                    // A per-model upper limit replaces UpperLimit in the same way as the lower
                    // one.
                    if (modelLimitationsPointValue.HasValue && point.UpperLimitProduction is not null &&
                        point.UpperLimitProduction.TryGetValue(
                            modelLimitationsPointValue.Value,
                            out var upStr))
                    {
                        if (!string.IsNullOrEmpty(point.UpperLimitFormula))
                            upStr = RawPointData.CalFormula(upStr, point.UpperLimitFormula.Replace("%s", "[x]"));

                        // As on the lower side, a failure here is recorded, and the exception is
                        // thrown after both bounds have been evaluated.
                        var err = MethodExtensions.CatchError(
                            () => ThrowHelper.CheckDoubleMax(calValue,
                                string.Format(
                                    Application.Current.FindResourceSafe<string>(
                                        "Dict_String_Template_Out_Of_Range_Number2"),
                                    point.Name), upStr));
                        hasError = hasError || err is not null;
                        upErr = RawPointData.CalFormula(upStr, point.PollFormula?.Replace("%s", "[x]")).ToString(point.GetFormatString()) + point.Unit;
                    }
                    else
                    {
                        if (point.UpperLimit is not null)
                        {
                            // The fallback checks UpperLimit alone and throws its own
                            // VerifyException at once if it fails. When it passes, upErr stays
                            // null, and a throw below shows only the lower side.
                            await VerifyVariableUpLo3(calValue, stationId, realTimeDataCenter, pointManager, stationManager, point, false, true);
                        }
                    }

                    // Reached only with failures from per-model bounds, because fallback checks
                    // throw on their own.
                    if (hasError)
                    {
                        throw new VerifyException(point.Name,
                            $"{Resources.Language.Resources.Text_Setting_Range}:({loErr} ~ {upErr})");
                    }
                }
            }

            #endregion
        }
    }
}

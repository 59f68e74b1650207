/*
 * Validates, writes and reads back the values a user entered in the table cells of a station's
 * settings group. Each table reaches a point's cells by key: "current_" plus the point's PointId
 * for the entered value, and "info_" plus the PointId for the message shown beside it. The verify
 * methods check the writable payload points of the selected group (every group when group is null)
 * through VerifyHelper.VerifyUpLo3. WriteCore writes the mode point first (the writable point with
 * no PlayMode), then the changed points of that mode, and refreshes cells from read-back data
 * through ReadCore3. ReadCore2 reads one point, replaces its entry in cacheValues and formats it
 * the same way.
 */
using AutoMapper;

using CoreLib.Exceptions;
using CoreLib.Wpf;
using CoreLib.Wpf.Mvvm;
using CoreLib.Wpf.Mvvm.Models;

using ValmeTor.Abstractions;
using ValmeTor.Internals;
using ValmeTor.Models;

using Microsoft.Extensions.Logging;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Dynamic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace ValmeTor.ViewModels
{
    /// <summary>
    /// 配置参数组
    /// </summary>
    internal partial class SettingPayloadsGroupConetntViewModel : BaseContentViewModel, ISettingContentViewModel, IExportSettingContentViewModel, IImportSettingContentViewModel
    {
        /// <summary>
        /// Checks the mode cell of groupTable first, then every "current_" cell in groupTables
        /// whose point is a writable payload of the group; the result is true only when
        /// TryGetPoints2 succeeds and no cell in that loop failed. Only VerifyException is caught,
        /// so any other exception from the checks reaches the caller.
        /// </summary>
        private async Task<bool> VerifyCore()
        {
            var id = station.Id;
            var hasError = false;
            // When the station has no point set, nothing is checked and the result is false.
            if (pointManager.TryGetPoints2(id, out var points, out var payloads, out var actions, out var grids, out var batteries))
            {
                // First() throws InvalidOperationException when no writable payload of the group
                // lacks a PlayMode, so the group must contain at least one such point.
                var modePoint = payloads
                    .Where(i => i.RWRole.HasFlag(RWRole.Write))
                    .Where(i => (group == null || (group != null && i.GroupName.Equals(group))))
                    .Where(i => i.PlayMode == null)
                    .First();
                // For PointId 7 the entered value sits under "current_7" and its message cell
                // under "info_7"; the info cell is optional and is only written when present.
                if (groupTable.CellDict.TryGetValue("current_" + modePoint.PointId, out var modeCell))
                {
                    PointCell? cellInfo = null;
                    groupTable.CellDict.TryGetValue("info_" + modePoint.PointId, out cellInfo);
                    try
                    {
                        // Text must be non-empty and then pass VerifyUpLo3 against live station
                        // data; a non-string value only has to be non-null. The error text is
                        // built from a resource template filled with the "Text_Input" resource.
                        if (modeCell.Value is string v)
                        {
                            ThrowHelper.CheckNullOrEmpty(v, string.Format(
                                Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty"),
                                Application.Current.FindResourceSafe<string>("Text_Input")));
                            await VerifyHelper.VerifyUpLo3(v, id, realTimeDataCenter, pointManager, stationManager, modePoint);
                        }
                        else
                        {
                            ThrowHelper.CheckNull(modeCell.Value, string.Format(
                                Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty"),
                                Application.Current.FindResourceSafe<string>("Text_Input")));
                        }
                        // Reached only when every check passed, so a message left by an earlier
                        // failed check is cleared.
                        if (cellInfo != null)
                        {
                            cellInfo.Value = string.Empty;
                        }
                    }
                    catch (VerifyException ex)
                    {
                        if (cellInfo != null)
                        {
                            cellInfo.Value = ex.Message;
                        }
                    }
                }
                // ToDictionary throws ArgumentException if two writable payloads of the group
                // share a PointId. The mode point also passes these filters, so its cell is
                // checked again here when its table is among groupTables.
                var pointDict = payloads
                    .Where(i => i.RWRole.HasFlag(RWRole.Write))
                    .Where(i => (group == null || (group != null && i.GroupName.Equals(group))))
                    .ToDictionary(i => i.PointId, i => i);
                foreach (var tbl in groupTables.Values)
                {
                    foreach (var kv in tbl.CellDict)
                    {

                        // The match uses the cell's own Key, not the dictionary key; "info_" cells
                        // and cells of read-only or other-group points are skipped.
                        if (kv.Key.StartsWith("current_") && pointDict.TryGetValue(kv.Value.Key, out var point))
                        {
                            PointCell? cellInfo = null;
                            tbl.CellDict.TryGetValue("info_" + point.PointId, out cellInfo);
                            try
                            {
                                if (kv.Value.Value is string v)
                                {
                                    ThrowHelper.CheckNullOrEmpty(v, string.Format(
                                        Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty"),
                                        Application.Current.FindResourceSafe<string>("Text_Input")));
                                    await VerifyHelper.VerifyUpLo3(v, id, realTimeDataCenter, pointManager, stationManager, point);
                                }
                                else
                                {
                                    ThrowHelper.CheckNull(kv.Value.Value, string.Format(
                                        Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty"),
                                        Application.Current.FindResourceSafe<string>("Text_Input")));
                                }
                                if (cellInfo != null)
                                {
                                    cellInfo.Value = string.Empty;
                                }
                            }
                            catch (VerifyException ex)
                            {
                                // A failing cell does not stop the loop, so every cell gets its
                                // own message before false is returned.
                                hasError = true;
                                if (cellInfo != null)
                                {
                                    cellInfo.Value = ex.Message;
                                }
                            }
                        }
                    }
                }
                return !hasError;
            }
            return false;
        }

        /// <summary>
        /// Runs the same per-cell check as the loop in VerifyCore, without the separate mode cell
        /// check first.
        /// </summary>
        private async Task<bool> VerifyCore2()
        {
            var id = station.Id;
            bool hasError = false;
            if (pointManager.TryGetPoints2(id, out var points, out var payloads, out var actions, out var grids, out var batteries))
            {
                var pointDict = payloads
                    .Where(i => i.RWRole.HasFlag(RWRole.Write))
                    .Where(i => (group == null || (group != null && i.GroupName.Equals(group))))
                    .ToDictionary(i => i.PointId, i => i);
                foreach (var tbl in groupTables.Values)
                {
                    foreach (var kv in tbl.CellDict)
                    {

                        if (kv.Key.StartsWith("current_") && pointDict.TryGetValue(kv.Value.Key, out var point))
                        {
                            PointCell? cellInfo = null;
                            tbl.CellDict.TryGetValue("info_" + point.PointId, out cellInfo);
                            try
                            {
                                if (kv.Value.Value is string v)
                                {
                                    ThrowHelper.CheckNullOrEmpty(v, string.Format(
                                        Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty"),
                                        Application.Current.FindResourceSafe<string>("Text_Input")));
                                    await VerifyHelper.VerifyUpLo3(v, id, realTimeDataCenter, pointManager, stationManager, point);
                                }
                                else
                                {
                                    ThrowHelper.CheckNull(kv.Value.Value, string.Format(
                                        Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty"),
                                        Application.Current.FindResourceSafe<string>("Text_Input")));
                                }
                                if (cellInfo != null)
                                {
                                    cellInfo.Value = string.Empty;
                                }
                            }
                            catch (VerifyException ex)
                            {
                                hasError = true;
                                if (cellInfo != null)
                                {
                                    cellInfo.Value = ex.Message;
                                }
                            }
                        }
                    }
                }
                return !hasError;
            }
            return false;
        }

        /// <summary>
        /// Returns one LogItem per write attempt; a LogItem whose Result is false marks a failure,
        /// and the method returns as soon as one appears, so later points stay unwritten and no
        /// read-back runs.
        /// </summary>
        private async Task<List<LogItem>> WriteCore()
        {
            var id = station.Id;
            var logs = new List<LogItem>();
            if (pointManager.TryGetPoints2(id, out var points, out var payloads, out var actions, out var grids, out var batteries))
            {
                var readBack = new List<CollectionPoint2>();

                var modePoint = payloads
                    .Where(i => i.RWRole.HasFlag(RWRole.Write))
                    .Where(i => (group == null || (group != null && i.GroupName.Equals(group))))
                    .Where(i => i.PlayMode == null)
                    .First();
                if (groupTable.CellDict.TryGetValue("current_" + modePoint.PointId, out var modeCell))
                {
                    // WriteCore2 receives logs and readBack to append to; failure is detected
                    // afterwards by scanning logs for a false Result.
                    await WriteCore2(modePoint, modeCell, logs, readBack);
                }
                if (logs.Count(i => !i.Result) > 0)
                {
                    return logs;
                }
                // Only points of the shown mode (as GetDataGroup2 picks them) whose cached value
                // differs from the entered mode cell value are written. A point with no cached
                // value is never written here.
                var pointDict = payloads
                    .Where(i => i.RWRole.HasFlag(RWRole.Write))
                    .Where(i => (group == null || (group != null && i.GroupName.Equals(group))))
                    .Where(i => i.PlayMode != null && i.PlayMode.Value == double.Parse(modeCell.Value as string))
                    .Where(i => cacheValues.ContainsKey(i.PointId) && !cacheValues[i.PointId].GetData(out _)
                        .Equals(modeCell.Value))
                    .ToDictionary(i => i.PointId, i => i);
                // The filter above calls double.Parse on the mode cell text, which throws
                // FormatException for non-numeric text, and compares PlayMode by exact double
                // equality. Only the first point's WriteAsOne flag chooses the path for all
                // points.
                if (pointDict.Any())
                {
                    if (pointDict.FirstOrDefault().Value.WriteAsOne == true)
                    {
                        try
                        {
                            // Merges every table into one lookup; ToDictionary throws on a key
                            // shared by two tables, and that, like a missing cell below, lands in
                            // the catch and fails every point.
                            var cellDict = groupTables.Values.SelectMany(i => i.CellDict).ToDictionary(i => i.Key, i => i.Value);
                            // Each register type is written as its own block.
                            var m_grps = pointDict.Values.OrderBy(i => i.Address).GroupBy(i => i.RegisterType);
                            foreach (var m_grp in m_grps)
                            {
                                // Points sharing an address collapse to the first one, whose cell
                                // value is converted; count records how many shared it. E.g. A and
                                // B at address 10 and C at 11 give (A, 2) and (C, 1); the counts
                                // sum to the group's 3 points, so the write starts at 10 with two
                                // items. The Select is deferred, so ConvertAsBinaryData runs again
                                // every time datas is enumerated.
                                var datas = m_grp.OrderBy(i => i.Address).GroupBy(point => point.Address).Select(n =>
                                {
                                    var a = n.First();
                                    var cell = cellDict["current_" + a.PointId];
                                    var data = ConvertAsBinaryData(a, cell.Value);
                                    return (item: (point: (CollectionPoint)a, data), count: n.Count());
                                });
                                if (datas.Any())
                                {
                                    if (datas.Sum(i => i.count) == m_grp.Count())
                                    {
                                        var startAddress = datas.First().item.point.Address;
                                        // Passes the register type key, the lowest address and the
                                        // items in address order.
                                        await stationManager.WriteSome(id, m_grp.Key, startAddress, datas.Select(i => i.item));
                                        logs.AddRange(pointDict.Values.Select(i => new LogItem(i.Name, true)));
                                        // Each written point's read-back targets are read with the
                                        // full list of all point categories, so they can resolve
                                        // any point.
                                        var allPoints = CollectionPointExtension.ConcatAllPoints(points, payloads, actions, grids, batteries);
                                        foreach (var readbackP in datas.SelectMany(i => ((CollectionPoint2)i.item.point).ReadbackPoint))
                                        {
                                            await stationManager.ReadbackPoint(id, readbackP, allPoints);
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any exception is logged and every point of pointDict is marked
                            // failed, including those of register types already written before it.
                            logger.LogWarning(ex, "Write values failed.");
                            logs.AddRange(pointDict.Values.Select(i => new LogItem(i.Name, false)));
                        }
                    }
                    else
                    {
                        // Without WriteAsOne, points are written one at a time in table and cell
                        // order, stopping at the first failed log.
                        foreach (var tbl in groupTables.Values)
                        {
                            foreach (var kv in tbl.CellDict)
                            {
                                if (kv.Key.StartsWith("current_") && pointDict.TryGetValue(kv.Value.Key, out var _point))
                                {
                                    await WriteCore2(_point, kv.Value, logs, readBack);
                                    if (logs.Count(i => !i.Result) > 0)
                                    {
                                        return logs;
                                    }
                                }
                            }
                        }
                    }
                }

                if (logs.Count(i => !i.Result) > 0)
                {
                    return logs;
                }

                // In this method readBack is only handed to WriteCore2, so it holds whatever those
                // calls added.
                foreach (var point in readBack)
                {
                    var datas = await stationManager.ReadbackPoint(id, point, points, payloads, actions, grids, batteries);
                    foreach (var data in datas)
                    {
                        // Only returned data for points in pointDict is shown. The table is chosen
                        // by the read-back point's GroupName, and ReadCore3 formats the value into
                        // the cell without updating cacheValues.
                        if (pointDict.TryGetValue(data.pointId, out var payloadPoint))
                        {
                            if (groupTables.TryGetValue(point.GroupName, out var table))
                            {
                                if (table.CellDict.TryGetValue("current_" + data.pointId, out var cell))
                                {
                                    ReadCore3(data.data, payloadPoint, cell);
                                }
                            }
                        }
                    }
                }
            }
            return logs;
        }

        /// <summary>
        /// Reads one point from the station, keeps the result in cacheValues and shows it in the
        /// cell.
        /// </summary>
        private async Task ReadCore2(Guid id, CollectionPoint point, PointCell cell)
        {
            var value = await stationManager.Read(id, point);
            var rdata = value;
            // When a value is replaced, the previous RawPointData is disposed before the new one
            // is stored, so cacheValues owns its entries.
            cacheValues.AddOrUpdate(point.PointId, rdata, (k, v) =>
            {
                v.Dispose();
                return rdata;
            });
            ReadCore3(rdata, point, cell);
        }

        /// <summary>
        /// Fills cell from decoded data, choosing the format by the data type that GetData reports;
        /// cell.Value ends up either a string or, for time types, the decoded object.
        /// </summary>
        private static void ReadCore3(RawPointData rdata, CollectionPoint point, PointCell cell)
        {
            var nudata = rdata.GetData(out var dataType);
            // With descriptions, a bit becomes "1" or "0" so it can match a description Id; e.g.
            // true gives "1", and if no description has Id "1", ValueText shows "1" itself.
            if (dataType == DataType.DT_EXT_Byte_Bit_0)
            {
                if (point.HasDescription())
                {
                    cell.Value = (bool)nudata ? "1" : "0";
                    if (cell.ValueDescriptions.Count(i => i.Id.Equals(cell.Value.ToString())) == 0)
                    {
                        cell.ValueText = cell.Value.ToString();
                    }
                }
                else
                {
                    cell.Value = nudata.ToString() ?? "--";
                }
            }
            else if (dataType == DataType.DT_16位时分 || dataType == DataType.DT_48位时分秒 || dataType == DataType.DT_48位年月日时分秒)
            {
                // Time types keep the decoded object in cell.Value rather than a string.
                cell.Value = nudata;
            }
            else
            {
                // With descriptions, the value's text is used as an Id; when no description
                // matches, ValueText shows the raw text.
                if (point.HasDescription())
                {
                    cell.Value = nudata.ToString() ?? "--";
                    if (cell.ValueDescriptions.Count(i => i.Id.Equals(cell.Value.ToString())) == 0)
                    {
                        cell.ValueText = cell.Value.ToString();
                    }
                }
                else
                {
                    (object? rawValue, string? text, string? textEn) = point.GetDisplayValue(nudata).Value;
                    // Without descriptions, GetDisplayValue supplies a raw value plus Chinese and
                    // English text; "zh-Hans" picks the Chinese text and any other language the
                    // English, each falling back to the raw value's text and then to "--".
                    if (Application.Current.GetCurrentLang() == "zh-Hans")
                    {
                        cell.Value = text ?? rawValue?.ToString() ?? "--";
                    }
                    else
                    {
                        cell.Value = textEn ?? rawValue?.ToString() ?? "--";
                    }
                }
            }
        }
    }
}

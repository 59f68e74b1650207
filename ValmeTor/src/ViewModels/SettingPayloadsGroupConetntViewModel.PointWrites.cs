/*
 * Writes payload points to a station and refreshes the values shown for them, either one point at
 * a time or as block writes grouped by register type. SetAndWritePoint and SetAndWritePoints fetch
 * the station's point lists through pointManager, then run the work inside ShowWriteProgress,
 * which refuses to start when the station may not communicate. WriteCore and the block-writing
 * VerifyCore2 suspend the station's polling pool before touching the device, and resume it in a
 * finally block, so polling restarts even when a write or a check throws. InternalWrite or
 * ConvertAsBinaryData validate cell values and turn them into raw bytes, and read-back results go
 * into the "current_" cells of the group tables.
 */
using CoreLib.Exceptions;
using CoreLib.Wpf;

using ValmeTor.Abstractions;
using ValmeTor.Internals;
using ValmeTor.Models;
using ValmeTor.Resources.Language;

using LiteDB;

using Microsoft.Extensions.Logging;

using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace ValmeTor.ViewModels
{
    /// <summary>
    /// 设置遥调点
    /// </summary>
    partial class SettingPayloadsGroupConetntViewModel : BaseContentViewModel, ISettingContentViewModel, IExportSettingContentViewModel, IImportSettingContentViewModel
    {
        /// <summary>
        /// 写入
        /// </summary>
        private async Task WriteCore(Guid id, PointCell cell, PointCell? cellInfo, CollectionPoint2 point, IReadOnlyList<GeneralCollectionPoint> points, IReadOnlyList<PlayloadCollectionPoint> payloads, IReadOnlyList<ActionCollectionPoint> actions, IReadOnlyList<GridCollectionPoint> grids, IReadOnlyList<BatteryCollectionPoint> batteries)
        {
            try
            {
                // The pool stays suspended through the write and the readbacks below, and the
                // finally block resumes it on every exit, including the early return.
                await stationManager.SuspendPool(station.CommConfig!.Value);
                var data = await InternalWrite(id, cell, cellInfo, point);
                // InternalWrite throws on failed validation, so null here only means the value
                // could not be converted and nothing was written.
                if (data == null)
                    return;
                await ReadCore2(id, point, cell);
                // Only writable payloads with a play mode take part in the refresh, and only those
                // in the selected group when group is set.
                var all = payloads.Where(i => i.RWRole.HasFlag(RWRole.Write)).Where(i => group == null || i.GroupName.Equals(group)).Where(i => i.PlayMode != null);
                // ToDictionary throws if two of these payloads share a PointId.
                var pointDict = all.ToDictionary(i => i.PointId, i => i);
                // Each returned tuple pairs a read value (Item1) with a point id (Item2), and ids
                // not in pointDict are skipped.
                var data2 = await stationManager.ReadbackPoint(id, point, points, payloads, actions, grids, batteries);
                foreach (var item in data2)
                {
                    if (pointDict.TryGetValue(item.Item2, out var point2))
                    {
                        // The cell is looked up in the written point's group table, under
                        // "current_" plus the read-back id; a missing table or cell skips that
                        // update.
                        if (groupTables.TryGetValue(point.GroupName, out var group2) && group2.CellDict.TryGetValue("current_" + item.Item2, out var cell2))
                            ReadCore3(item.Item1, point2, cell2);
                    }
                }
            }
            finally
            {
                stationManager.ResumePool(station.CommConfig!.Value);
            }
        }

        /// <summary>
        /// 内部写操作
        /// </summary>
        private async Task<RawPointData?> InternalWrite(Guid id, PointCell cell, PointCell? cellInfo, CollectionPoint2 point)
        {
            try
            {
                // A string value is a user-entered template: it must be non-empty and pass
                // VerifyUpLo3 against the point. Any other value only has to be non-null.
                if (cell.Value is string template)
                {
                    ThrowHelper.CheckNullOrEmpty(template, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty"), Application.Current.FindResourceSafe<string>("Text_Input")));
                    await VerifyHelper.VerifyUpLo3(template, id, realTimeDataCenter, pointManager, stationManager, point);
                }
                else
                {
                    ThrowHelper.CheckNull(cell.Value, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty"), Application.Current.FindResourceSafe<string>("Text_Input")));
                }
                if (cellInfo != null)
                {
                    // Clearing the info cell removes a message left by an earlier failed check.
                    cellInfo.Value = string.Empty;
                }
            }
            catch (VerifyException e)
            {
                if (cellInfo != null)
                {
                    // The detailed message goes to the info cell beside the input, while the
                    // caller gets only the generic settings-verification error.
                    cellInfo.Value = e.Message;
                }
                throw new VerifyException(Resources.Language.Resources.Error_Settings_Verify);
            }

            RawPointData? value;
            // For a multi-bit point the cell holds the chosen option as text, e.g. "3", which
            // becomes SelectValue on a BitArrayItem built from the point's bit layout. A
            // non-string value fails the cast, and a non-numeric string makes int.Parse throw.
            if (point.DataType == DataType.DT_多位)
            {
                var item2 = await stationManager.Read(id, point);
                var bda = new BitArrayBox(point.BitArray, point.BitArrayDescription2).ToItem();
                bda.SelectValue = int.Parse((string)cell.Value);
                value = RawPointData.From(point.DataType, point.ControlFormula, cell.Value, bda);
            }
            else
                value = RawPointData.From(point.DataType, point.ControlFormula, cell.Value, null);
            // A failed conversion is logged and returned as null instead of thrown.
            if (value == null)
            {
                logger!.LogWarning("can not get value to bytes");
                return null;
            }
            await stationManager.Write(id, point, value.Raw.ToArray());
            return value;
        }

        /// <summary>
        /// 校验
        /// </summary>
        private async Task VerifyCore2(Guid id, Dictionary<string, PlayloadCollectionPoint> pointDict, IReadOnlyList<GeneralCollectionPoint> points, IReadOnlyList<PlayloadCollectionPoint> payloads, IReadOnlyList<ActionCollectionPoint> actions, IReadOnlyList<GridCollectionPoint> grids, IReadOnlyList<BatteryCollectionPoint> batteries, Action<double> progress)
        {
            try
            {
                await stationManager.SuspendPool(station.CommConfig!.Value);
                // The parameterless VerifyCore2 overload must pass before anything is written; on
                // false the generic verification error is thrown and the pool is still resumed.
                if (!await VerifyCore2())
                    throw new VerifyException(Resources.Language.Resources.Error_Settings_Verify);
                // Merges the cells of all group tables into one lookup; ToDictionary throws if two
                // tables use the same key.
                var cellDict = groupTables.Values.SelectMany(i => i.CellDict).ToDictionary(i => i.Key, i => i.Value);
                // Points are split by register type so each block write targets a single register
                // space.
                var data = pointDict.Values.OrderBy(i => i.Address).GroupBy(i => i.RegisterType);
                foreach (var item2 in data)
                {
                    // Points sharing an address collapse into one write entry, e.g. addresses 100,
                    // 100, 101 give two entries with counts 2 and 1.
                    var data2 = item2.OrderBy(i => i.Address).GroupBy(point => point.Address);
                    var data3 = data2.Select(i => CreateWriteData(i, cellDict));
                    // The block is written only when the entry counts add up to the group's point
                    // count (2 + 1 = 3 in the example). data3 is a lazy query, so each use here
                    // runs CreateWriteData again.
                    if (data3.Any() && data3.Sum(i => i.Item2) == item2.Count())
                    {
                        // The block starts at the first entry's address, which is the lowest in
                        // the group because of the ordering.
                        await stationManager.WriteSome(id, item2.Key, data3.First().Item1.Item1.Address, data3.Select(i => i.Item1));
                        var concatAllPoints = CollectionPointExtension.ConcatAllPoints(points, payloads, actions, grids, batteries);
                        // Gathers the readback points attached to each written point and reads
                        // each one against the full list of station points.
                        var data4 = data3.SelectMany(i => ((CollectionPoint2)i.Item1.Item1).ReadbackPoint);
                        foreach (var item3 in data4)
                        {
                            var data5 = await stationManager.ReadbackPoint(id, item3, concatAllPoints);
                        }
                    }
                }
                List<LogItem> list = new List<LogItem>();
                foreach (var child in groupTables.Values)
                {
                    foreach (var cell in child.CellDict)
                    {
                        // Only "current_" cells without "|" in the key, whose Key names a point in
                        // pointDict, are refreshed, and results collect in list.
                        if (cell.Key.StartsWith("current_") && cell.Key.IndexOf("|") < 0 && pointDict.TryGetValue(cell.Value.Key, out var point2))
                            await ReadOneCore(id, point2, cell.Value, list);
                    }
                }
            }
            finally
            {
                stationManager.ResumePool(station.CommConfig!.Value);
            }
        }

        private async Task SetAndWritePoint(PlayloadCollectionPoint point, PointCell cell, PointCell? infocell)
        {
            // When the station's point lists can't be fetched, nothing is written and nothing is
            // shown.
            if (pointManager.TryGetPoints2(station.Id, out var points, out var payloads, out var actions, out var grids, out var batteries))
                await ShowWriteProgress(ph => WriteCore(station.Id, cell, infocell, point, points, payloads, actions, grids, batteries));
        }

        private async Task SetAndWritePoints(Dictionary<string, PlayloadCollectionPoint> pointDict)
        {
            if (pointManager.TryGetPoints2(station.Id, out var points, out var payloads, out var actions, out var grids, out var batteries))
                await ShowWriteProgress(ph => VerifyCore2(station.Id, pointDict, points, payloads, actions, grids, batteries, ph));
        }

        /// <summary>
        /// Runs a single-point or one-block write as Write runs: under the progress dialog, refused
        /// when the station may not communicate, a failure shown and logged, success shown.
        /// </summary>
        private Task ShowWriteProgress(Func<Action<double>, Task> work)
        {
            // verify throws instead of returning false when the station does not allow
            // communication.
            return Application.Current.ShowProgressDialogTask(work,
                verify: () => station.AllowComm ? Task.FromResult(true) : throw new Exception("Communication is not allowed at the station."),
                exFormatter: ex => ValmeTor.Exceptions.ExceptionsHelper.GetFriendlyError(ex, Resources.Language.Resources.Text_Send_Failed),
                exHandler: (ex, err) => logger.LogError(ex, err),
                success: () => Application.Current.ShowWindowsMessageBox(ownerWin, Resources.Language.Resources.Text_Send_Success));
        }

        /// <summary>
        /// Writes one point from its cell; the result is logged and a written point is read back later.
        /// </summary>
        private async Task WriteCore2(CollectionPoint2 point, PointCell cell, List<LogItem> logs, List<CollectionPoint2> readBack)
        {
            try
            {
                // No info cell is passed, so a validation failure reaches the catch only as the
                // generic error. A null result still logs as success but is not queued for
                // readback.
                if (await InternalWrite(station.Id, cell, null, point) != null)
                    readBack.Add(point);
                logs.Add(new LogItem(point.Name, true));
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Write value failed.");
                // A failure is logged and recorded, not rethrown, so the caller can go on with
                // other points.
                logs.Add(new LogItem(point.Name, false));
            }
        }

        /// <summary>
        /// One write entry for the points sharing an address, made from the first one's cell.
        /// </summary>
        private static ((CollectionPoint point, RawPointData data) item, int count) CreateWriteData(IGrouping<ushort, PlayloadCollectionPoint> points, Dictionary<string, PointCell> cellDict)
        {
            // Only the first point's cell supplies the value, and the other points at that address
            // only add to the count. A missing "current_" cell throws KeyNotFoundException.
            var a = points.First();
            return ((a, ConvertAsBinaryData(a, cellDict["current_" + a.PointId].Value)), points.Count());
        }

        private static RawPointData ConvertAsBinaryData(CollectionPoint2 point, object? value)
        {
            BitArrayItem? bda = null;
            // Converts the value the same way InternalWrite does, with no validation and no device
            // access, so a multi-bit value must be a numeric string.
            if (point.DataType == DataType.DT_多位)
            {
                bda = new BitArrayBox(point.BitArray, point.BitArrayDescription2).ToItem();
                bda.SelectValue = int.Parse((string)value!);
            }
            return RawPointData.From(point.DataType, point.ControlFormula, value, bda);
        }
    }
}

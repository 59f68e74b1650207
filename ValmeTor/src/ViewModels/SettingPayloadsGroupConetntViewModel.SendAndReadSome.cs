/*
 * Reads payload collection points from a station into the view model's shared cacheValues
 * dictionary and the cells of its group tables, and runs sends and bulk reads inside a progress
 * dialog. ReadGroupPointCore clears the target cells and their cached raw values, suspends the
 * station's communication pool, reads through ReadCore2 or ReadOneCore, and resumes the pool in a
 * finally block. ReadSome checks that the station allows communication, then hands points of a
 * single play mode to our_try, which reads them one at a time into the cache.
 */
using AutoMapper;
using CoreLib.Wpf;
using ValmeTor.Abstractions;
using ValmeTor.Exceptions;
using ValmeTor.Internals;
using ValmeTor.Models;
using ValmeTor.Resources.Language;
using ValmeTor.ViewModels.Extension;
using Microsoft.Extensions.Logging;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using static ValmeTor.Resources.Language.Resources;

namespace ValmeTor.ViewModels
{
    internal partial class SettingPayloadsGroupConetntViewModel : BaseContentViewModel, ISettingContentViewModel, IExportSettingContentViewModel, IImportSettingContentViewModel
    {
        /// <summary>
        /// Cells are found by the keys "current_{pointKey}" and "info_{pointKey}". If either cell
        /// or the group table is missing, an exception is thrown before the pool is touched.
        /// </summary>
        private async Task ReadGroupPointCore(Guid id, PlayloadCollectionPoint point, string pointKey, IEnumerable<PlayloadCollectionPoint> points, List<LogItem> logs)
        {
            if (point == null)
                throw new Exception("Not found point.");
            // This is set to true just before each SuspendPool call. The finally block therefore
            // resumes the pool even when SuspendPool or the read after it throws. It does not
            // resume the pool when a lookup failed first.
            bool suspendPool = false;
            try
            {
                // A point whose PointId equals the main table's Title is read from groupTable. Any
                // other point is looked up in groupTables by its GroupName.
                if (point.PointId == this.groupTable.Title)
                {
                    if (this.groupTable.CellDict.TryGetValue($"current_{pointKey}", out var cell2) && this.groupTable.CellDict.TryGetValue($"info_{pointKey}", out var cellInfo2))
                    {
                        cell2.CleanValue();
                        cellInfo2.CleanValue();
                        // Both cells and the cached raw value are cleared first, so a failed read
                        // leaves them empty rather than showing the old value.
                        this.cacheValues.TryRemove(point.PointId, out var _);
                        suspendPool = true;
                        await this.stationManager.SuspendPool(this.station.CommConfig.Value);
                        await this.ReadCore2(id, point, cell2);
                    }
                    else
                        throw new Exception("Not found point.");
                }
                else
                {
                    if (this.groupTables.TryGetValue(point.GroupName, out var table) && table.CellDict.TryGetValue($"current_{pointKey}", out var groupCell)
                        && table.CellDict.TryGetValue($"info_{pointKey}", out var cellInfo3))
                    {
                        // With WriteAsOne the whole group is re-read, not only the requested
                        // point: every write-role point with the same play mode.
                        if (point.WriteAsOne == true)
                        {
                            // First throws if no point in points has a PointId equal to
                            // groupCell.Key.
                            var playMode = points.First(i => i.PointId == groupCell.Key).PlayMode;//如果是以组为写入点，则点位是哪一个并不重要，以第一个点位的PlayMode为准
                            // A null group lets points of every group qualify, and ToDictionary
                            // throws on a duplicate PointId. For example, with three write points
                            // in mode A and one in mode B, only the three mode A points are
                            // cleared and re-read.
                            var pointDict = points.Where(i => i.RWRole.HasFlag(RWRole.Write)).Where(i => this.group == null || (this.group != null && i.GroupName.Equals(this.group))).Where(i => i.PlayMode == playMode).ToDictionary(i => i.PointId, i => i);
                            foreach (var item in this.groupTables.Values)
                            {
                                // Every cell of every group table is cleared. Only the cache
                                // entries of matching current cells are removed.
                                item.CellDict.CleanValues();
                                foreach (var kv in item.CellDict)
                                {
                                    //需要清除value缓存的仅是Current从机点位
                                    if (kv.Key.StartsWith("current_") && kv.Key.IndexOf("|") < 0 && pointDict.TryGetValue(kv.Value.Key, out var p))
                                        this.cacheValues.TryRemove(p.PointId, out var _);
                                }
                            }
                            // The pool is suspended once for the whole group, after all cache
                            // entries are removed.
                            suspendPool = true;
                            await this.stationManager.SuspendPool(this.station.CommConfig.Value);

                            foreach (var item in this.groupTables.Values)
                            {
                                foreach (var kv in item.CellDict)
                                {
                                    // This uses the same key filter as the clearing loop, so
                                    // exactly the cells whose cache entry was removed are read, in
                                    // table order.
                                    if (kv.Key.StartsWith("current_") && kv.Key.IndexOf("|") < 0 && pointDict.TryGetValue(kv.Value.Key, out var p))
                                        await this.ReadOneCore(id, p, kv.Value, logs);
                                }
                            }
                        }
                        else
                        {
                            groupCell.CleanValue();
                            cellInfo3.CleanValue();
                            this.cacheValues.TryRemove(point.PointId, out var _);
                            suspendPool = true;
                            await this.stationManager.SuspendPool(this.station.CommConfig.Value);
                            await this.ReadCore2(id, point, groupCell);
                        }
                    }
                    else
                        throw new Exception("Not found point.");
                }
            }
            finally
            {
                if (suspendPool)
                    this.stationManager.ResumePool(this.station.CommConfig.Value);
            }
        }

        /// <summary>
        /// Both delegates throw when the station's AllowComm is false. The second one also throws
        /// for a null point or cell. Errors get a friendly message based on Text_Send_Failed and
        /// are logged.
        /// </summary>
        private async Task SendCore(CollectionPoint2 point, PointCell cell, PointCell cellInfo)
        {
            await Application.Current.ShowProgressDialogTask(ph =>
            {
                if (!this.station.AllowComm)
                    throw new Exception("Communication is not allowed at the station.");
                return Task.CompletedTask;
            }, () =>
            {
                if (!this.station.AllowComm)
                    throw new Exception("Communication is not allowed at the station.");
                if (point == null || cell == null)
                    throw new Exception("Not found point.");
                return Task.FromResult(true);
            }, null, null, ex => ex.GetFriendlyError(Text_Send_Failed), (ex, err) =>
            {
                this.logger.LogError(ex, err);
                return;
            }, true, true, true, 100, false, null, () => Application.Current.ShowWindowsMessageBox(this.ownerWin, Text_Send_Success), false);
        }

        private async Task ReadSome(Guid id, Dictionary<string, PlayloadCollectionPoint> pointDict)
        {
            await Application.Current.ShowProgressDialogTask(async ph =>
            {
                if (!this.station.AllowComm)
                    throw new Exception("Communication is not allowed at the station.");
                // First throws on an empty pointDict, and its entry sets the play mode. Points
                // with a different play mode are left out and are not read.
                var playMode = pointDict.First().Value.PlayMode;
                var pointDictKeys = pointDict.Keys.ToHashSet();
                var points = pointDict.Values.Where(i => i.PlayMode == playMode).Where(i => pointDictKeys.Contains(i.PointId)).ToList();
                // Results go into the shared cacheValues dictionary, the same one
                // ReadGroupPointCore removes entries from.
                await our_try(points, id, this.cacheValues);
                // Progress reaches 100 only after every point has been read. A failed read throws
                // out of the delegate before this call.
                ph(100);
            }, () =>
            {
                if (!this.station.AllowComm)
                    throw new Exception("Communication is not allowed at the station.");
                return Task.FromResult(true);
            }, null, null, ex => ex.GetFriendlyError(Text_Send_Failed), (ex, err) =>
            {
                this.logger.LogError(ex, err);
                return;
            }, true, true, true, 100, false, null, () => Application.Current.ShowWindowsMessageBox(this.ownerWin, Text_Send_Success), false);
        }

        /// <summary>
        /// Reads the points one after another into the cache, replacing (and disposing) older values.
        /// </summary>
        private async Task our_try(List<PlayloadCollectionPoint> points, Guid id, System.Collections.Concurrent.ConcurrentDictionary<string, RawPointData> cache)
        {
            foreach (var point in points)
            {
                // Reads run one after another. If one throws, the loop stops, and points already
                // read keep their new cached values.
                var rdata = await this.stationManager.Read(id, point);
                cache.AddOrUpdate(point.PointId, rdata, (k, v) =>
                {
                    // Only a replaced value is disposed. A key that was not yet in the cache
                    // simply stores rdata.
                    v.Dispose();
                    return rdata;
                });
            }
        }
    }
}

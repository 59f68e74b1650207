/*
 * Exports and imports the setting values of one point group on the current station. Export first
 * reads every point from the station to refresh the shared value cache. It then reads a limit
 * value and formats the current cells of the group's writable points into tuples, first from
 * groupTable and then from all tables in groupTables. Import hands the incoming values to
 * RefreshValues.
 */
using ValmeTor.Abstractions;
using ValmeTor.Internals;
using ValmeTor.Models;
using ValmeTor.Resources.Language;
using CoreLib.Wpf;
using CoreLib.Wpf.Mvvm;
using CoreLib.Wpf.Mvvm.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace ValmeTor.ViewModels
{
    internal partial class SettingPayloadsGroupConetntViewModel : BaseContentViewModel, ISettingContentViewModel, IExportSettingContentViewModel, IImportSettingContentViewModel
    {
        public async Task<List<(string title, string value, string description, string defaultValue)>> Export()
        {
            var id = station.Id;
            var vals = new List<(string title, string value, string description, string defaultValue)>();
            // When TryGetPoints2 fails, nothing is read and an empty list is returned.
            if (pointManager.TryGetPoints2(id, out var gpoints, out var points, out var actions, out var grids, out var bptw))
            {
                //首先先采集一遍数据以刷新功率限值
                foreach (var point in points)
                {
                    try
                    {
                        var newData = await stationManager.Read(id, point);
                        // The first read of a point just inserts it; on later reads the cached
                        // value it replaces is disposed.
                        cacheValues.AddOrUpdate(point.PointId, newData, (k, v) =>
                        {
                            v.Dispose();
                            return newData;
                        });
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }       
                // This limit value is passed to every formatting call below.
                var productValue = await id.ReadOne(i => i.PointId == "ModelLimitations", realTimeDataCenter, pointManager, stationManager);  
                                                                           //组内的p0点
                var zero_pt = points.Where(i => i.RWRole.HasFlag(RWRole.Write))
                                    .Where(i => group == null || (group != null && i.GroupName.Equals(group)))
                                    .Where(i => !i.PlayMode.HasValue)
                                    .First();
                // The point picked above is the first writable point of the group with no
                // PlayMode, and First throws if there is none. Its value is added only when
                // groupTable has a cell keyed "current_" plus its PointId.
                if (groupTable.CellDict.TryGetValue($"current_{zero_pt.PointId}", out var cell))
                {
                    var value = ReadOneStringFromCacheCore(zero_pt, cell, productValue);
                    // Each entry holds PointId, Name, the formatted value or "--" when it is null,
                    // and Unit.
                    vals.Add((zero_pt.PointId, zero_pt.Name, value ?? "--", zero_pt.Unit));
                }          
                ChangeMode(null);
                // The delay is awaited, so the calling thread is not blocked during the pause.
                await Task.Delay(100);
                // With group null, every writable point is taken. ToDictionary throws if two
                // points share a PointId.
                var ptks = points                                    //组内点
                            .Where(i => i.RWRole.HasFlag(RWRole.Write))
                            .Where(i => group == null || (group != null && i.GroupName.Equals(group)))
                            .ToDictionary(i=>i.PointId, i=>i);
                foreach (var item in groupTables.Values)
                {
                    foreach (var tcell in item.CellDict)
                    {
                        // Keys such as "current_P1" pass, but "current_P1|x" is skipped. The point
                        // is matched on the cell's own Key, not on the dictionary key.
                        if (tcell.Key.StartsWith("current_") && 
                            tcell.Key.IndexOf("|") < 0 &&
                            ptks.TryGetValue(tcell.Value.Key, out var point))
                        {
                            var value = ReadOneStringFromCacheCore(point, tcell.Value, productValue);
                            vals.Add((point.PointId, point.Name, value ?? "--", point.Unit));
                        }
                    }
                }
            }
            // The zero point's entry, if any, comes first, followed by table cells in enumeration
            // order.
            return vals;
        }
        public async Task Import(string language, IDictionary<string, string> values)
        {
            // The whole set is checked, written and read back through RefreshValues.
            await RefreshValues(values, language);
        }
    }
}

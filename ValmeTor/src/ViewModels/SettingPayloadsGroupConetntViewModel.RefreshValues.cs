/*
 * Imports a map of point id to display string into this group's settings, writes the result to the
 * station, then reloads the view. Each payload point gets a cache entry, parsed from the supplied
 * text or read from the station when absent. The first writable point without a PlayMode is filled
 * and the mode changed before the remaining "current_" cells are filled from the cache. Cache and
 * cell values are cleared both before and after the write, so ReadCore ends up showing values read
 * back rather than imported leftovers.
 */
namespace ValmeTor.ViewModels;

using ValmeTor.Abstractions;
using ValmeTor.Models;
using System.Collections.Generic;
using System.Collections.Concurrent;
using ValmeTor.Resources.Language;
using AutoMapper;
using ValmeTor.Exceptions;
using CoreLib.Exceptions;
using ValmeTor.ViewModels.Extension;
using ValmeTor.Internals;
using CoreLib.IO.Buffers;
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

internal partial class SettingPayloadsGroupConetntViewModel : BaseContentViewModel, ISettingContentViewModel, IExportSettingContentViewModel, IImportSettingContentViewModel
{
    public async Task RefreshValues(IDictionary<string, string> values, string language)
    {
        var id = this.station.Id;
        // With no points the method returns early, leaving cache and cells untouched.
        if (!this.pointManager.TryGetPoints2(id, out var _, out var payloads, out var _, out var _, out var _))
        {
            this.logger.LogWarning("Station<{station}> do not has points.", this.station.Name);
            return;
        }

        this.cacheValues.Clear();

        this.groupTable.CellDict.CleanValues();
        foreach (var table in this.groupTables.Values)
        {
            table.CellDict.CleanValues();
        }

        foreach (var point in payloads)
        {

            RawPointData? rdata = null;
            if (values.ContainsKey(point.PointId))
            {
                string str = values[point.PointId];
                if (!string.IsNullOrEmpty(point.Unit))
                {
                    // Strips the unit suffix, e.g. "12.5V" with unit "V" becomes "12.5"; if the
                    // unit is not found, the whole string is kept.
                    int index = str.IndexOf(point.Unit);
                    int len = index < 0 ? str.Length : index;
                    str = str.Substring(0, len);
                }
                str = point.GetValueByDescription(str, language);
                await VerifyHelper.VerifyUpLo3(str, id, this.realTimeDataCenter, this.pointManager, this.stationManager, point);
                rdata = RawPointData.FromString(
                    point.DataType,
                    str,
                    point.BitArray is null ? null : new BitArrayBox(point.BitArray, point.BitArrayDescription2).ToItem(),
                    point.ControlFormula,
                    point.PollFormula);
            }
            else
            {
                // Points missing from the import fall back to the station's current value, so
                // every payload still gets a cache entry.
                rdata = await this.stationManager.Read(id, point);
            }

            // When an entry already exists, the replaced value is disposed before the new one is
            // stored.
            this.cacheValues.AddOrUpdate(point.PointId, rdata, (k, v) =>
            {
                v.Dispose();
                return rdata;
            });
        }

        var level = await Internals.StationManagerExtensions.ReadOne(
                        id,
                        i => i.PointId == "ModelLimitations",
                        realTimeDataCenter, pointManager, stationManager);

        // First throws if no writable, mode-less point matches the group, which aborts the whole
        // import.
        var modeCell = payloads
                        .Where(i => i.RWRole.HasFlag(RWRole.Write))
                        .Where(i => (this.group is null) || (this.group is not null && i.GroupName.Equals(this.group)))
                        .Where(i => i.PlayMode is null)
                        .First();
        // This one cell is filled before ChangeMode runs; the other cells are filled only after
        // the mode change and delay.
        if (this.groupTable.CellDict.TryGetValue($"current_{modeCell.PointId}", out var modecell))
        {
            ReadOneFromCacheCore(modeCell, modecell, level);
        }

        ChangeMode(null);
        await Task.Delay(100);

        var dict = payloads
                        .Where(i => i.RWRole.HasFlag(RWRole.Write))
                        .Where(i => (this.group is null) || (this.group is not null && i.GroupName.Equals(this.group)))
                        .ToDictionary(i => i.PointId, i => i);
        foreach (var table in this.groupTables.Values)
        {
            foreach (var cell in table.CellDict)
            {
                if (!cell.Key.StartsWith("current_")) continue;
                // Keys containing "|" are skipped, as are cells whose point is not a writable
                // point of this group.
                if (cell.Key.IndexOf("|") >= 0) continue;
                if (!dict.TryGetValue(cell.Value.Key, out var point)) continue;

                ReadOneFromCacheCore(point, cell.Value, level);
            }
        }

        // Verification runs over the filled cells before anything is sent.
        if (!await this.VerifyCore())
        {
            throw new VerifyException(Resources.Error_Settings_Verify);
        }

        // Any per-point write failure in the returned logs fails the import.
        if ((await this.WriteCore()).Any(i => !i.Result))
        {
            throw new Exception(Resources.Text_Send_Failed);
        }
        // Clearing here makes ReadCore rebuild the cache and cells from fresh reads.
        this.cacheValues.Clear();

        this.groupTable.CellDict.CleanValues();
        foreach (var table in this.groupTables.Values)
        {
            table.CellDict.CleanValues();
        }
        await this.ReadCore();
    }
}

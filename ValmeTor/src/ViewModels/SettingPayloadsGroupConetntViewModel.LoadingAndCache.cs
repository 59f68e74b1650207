/*
 * Reads payload setting points from the station and fills table cells, either live through the
 * station manager or from a per-point cache of raw readings, and builds the input-table view
 * models whose read and write buttons use these paths. ReadOneCore stores each successful reading
 * in cacheValues keyed by point id, so the cache-based readers only show a value once that point
 * has been read live at least once. All three readers choose a display form by data type: bit
 * values become "1"/"0", the three time types pass through, described points use the raw string,
 * and other points take Chinese or English text by the current language. GetDataGroup builds the
 * table for points without a play mode, and GetDataGroup2 builds one table per group for the
 * points of a chosen play mode. Loading and language changes both refresh through Update(null).
 */
using Autofac.Features.AttributeFilters;
using CoreLib.Events;
using CoreLib.Wpf;
using CoreLib.Wpf.ComponentModel;
using CoreLib.Wpf.Controls;
using CoreLib.Wpf.Mvvm.Models;
using FluentModbus;
using ValmeTor.Abstractions;
using ValmeTor.Internals;
using ValmeTor.Models;
using ValmeTor.Resources.Language;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Media3D;

namespace ValmeTor.ViewModels
{
    partial class SettingPayloadsGroupConetntViewModel : BaseContentViewModel, ISettingContentViewModel, IExportSettingContentViewModel, IImportSettingContentViewModel
    {
        /// <summary>
        /// Reads one point live and writes its display value into the cell, then appends one
        /// success or failure entry to logs. Failures are logged as warnings and never rethrown, so
        /// callers learn the outcome only from logs.
        /// </summary>
        private async Task ReadOneCore(Guid id, CollectionPoint point, PointCell cell, List<LogItem> logs)
        {
            object value;
            DataType type;
            RawPointData data;
            object _value;
            string zh, en;
            try
            {
                // Once any earlier entry in the shared logs list has failed, every later call
                // fails at once without contacting the station. Example: with logs [ok, fail], the
                // next call adds another failure entry and reads nothing.
                if (logs.Count(i=>i.Result == false) > 0)
                    throw new Exception("Translation Two consecutive data reads failed, do not read any more.");

                data = await stationManager.Read(id, point);

                var last = data;
                // A newer reading replaces the cached one, and the replaced reading is disposed.
                // The captured last is what gets stored on both the add path and the update path.
                cacheValues.AddOrUpdate(point.PointId, last, (k, v) => { v.Dispose(); return last; });

                // GetData returns the value as an object and reports its DataType, which selects
                // the branch below.
                value = data.GetData(out type);

                if (type == DataType.DT_EXT_Byte_Bit_0)
                {
                    if (point.HasDescription())
                    {
                        cell.Value = ((bool)value) ? "1" : "0";
                        // When no description has an Id equal to the "1" or "0" text, ValueText
                        // falls back to that raw text. When a description matches, ValueText is
                        // left as it was.
                        if (cell.ValueDescriptions.Count(i => i.Id.Equals(cell.Value.ToString())) == 0)
                            cell.ValueText = cell.Value.ToString();
                    }
                    else
                        cell.Value = value.ToString() ?? "--";
                }
                else if (type == DataType.DT_16位时分 || type == DataType.DT_48位时分秒 || type == DataType.DT_48位年月日时分秒)
                    cell.Value = value;
                else if (point.HasDescription())
                {
                    // For described points the raw string is stored, so it can be matched against
                    // the description Ids below.
                    cell.Value = value.ToString() ?? "--";
                    if (cell.ValueDescriptions.Count(i => i.Id.Equals(cell.Value.ToString())) == 0)
                        cell.ValueText = cell.Value.ToString();
                }
                else
                {
                    (_value, zh, en) = point.GetDisplayValue(value)!.Value;
                    // Only the exact tag "zh-Hans" selects the Chinese text. Every other language
                    // uses the English text, and either one falls back to the converted value's
                    // string.
                    if (Application.Current.GetCurrentLang() == "zh-Hans")
                        cell.Value = zh ?? _value.ToString() ?? "--";
                    else
                        cell.Value = en ?? _value.ToString() ?? "--";
                }

                // Success is logged only after the cell has been updated.
                logs.Add(new LogItem(point.Name, true));
            }
            catch (Exception ex)
            {
                // Any exception, including the early stop above, is recorded as a failure entry
                // named after the point.
                logs.Add(new LogItem(point.Name, false));
                logger.LogWarning(ex, "Read value failed");
            }
        }

        /// <summary>
        /// Applies the same display rules as ReadOneCore but takes the value from the cache. It
        /// does nothing when the point has no cached reading and writes no log entry.
        /// </summary>
        private void ReadOneFromCacheCore(CollectionPoint point, PointCell cell, double? productValue)
        {
            if (!cacheValues.TryGetValue(point.PointId, out var data))
                return;

            var value = data.GetData(out var type);
            // When a product value is given, the cell's description list is rebuilt from
            // GetDisplayValueViewModel2, with items compared by Id, before the value is matched
            // against it. A null result keeps the existing list.
            if (productValue != null)
            {
                var items = point.GetDisplayValueViewModel2(productValue);
                
                if(items!= null)
                    cell.ValueDescriptions = new CacheableList<ComboxItemViewModel<string>>(items, new SimpleKeyIEqualityComparer<ComboxItemViewModel<string>, string>(i => i.Id));
            }

            if (type == DataType.DT_EXT_Byte_Bit_0)
            {
                if (point.HasDescription())
                {
                    cell.Value = ((bool)value) ? "1" : "0";
                    if (cell.ValueDescriptions.Count(i => i.Id.Equals(cell.Value.ToString())) == 0)
                        cell.ValueText = cell.Value.ToString();
                }
                else
                    cell.Value = value.ToString() ?? "--";
            }
            else if (type == DataType.DT_16位时分 || type == DataType.DT_48位时分秒 || type == DataType.DT_48位年月日时分秒)
                cell.Value = value;
            else if (point.HasDescription())
            {
                cell.Value = value.ToString() ?? "--";
                if (cell.ValueDescriptions.Count(i => i.Id.Equals(cell.Value.ToString())) == 0)
                    cell.ValueText = cell.Value.ToString();
            }
            else
            {
                var (_value, zh, en) = point.GetDisplayValue(value)!.Value;
                if (Application.Current.GetCurrentLang() == "zh-Hans")
                    cell.Value = zh ?? _value.ToString() ?? "--";
                else
                    cell.Value = en ?? _value.ToString() ?? "--";
            }
        }

        /// <summary>
        /// Works like ReadOneFromCacheCore but also returns the text to show, preferring a
        /// description caption over the raw value. It returns null when the point has nothing
        /// cached.
        /// </summary>
        private string? ReadOneStringFromCacheCore(CollectionPoint point, PointCell cell, double? productValue)
        {
            if (!cacheValues.TryGetValue(point.PointId, out var rawData))
                return null;

            var data = rawData.GetData(out var type);
            if (productValue != null)
            {
                var items = point.GetDisplayValueViewModel2(productValue);

                if (items != null)
                    cell.ValueDescriptions = new CacheableList<ComboxItemViewModel<string>>(items, new SimpleKeyIEqualityComparer<ComboxItemViewModel<string>, string>(i => i.Id));
            }

            if (type == DataType.DT_EXT_Byte_Bit_0)
            {
                if (point.HasDescription())
                {
                    var _data = ((bool)data) ? "1" : "0";
                    cell.Value = _data;
                    // Unlike the other readers, a match here sets ValueText to the caption and
                    // returns the caption. Without a match, the raw "1"/"0" is returned and
                    // ValueText is untouched.
                    if (cell.ValueDescriptions.Count(i => i.Id.Equals(cell.Value.ToString())) > 0)
                    {
                        var bitText = _data;
                        _data = cell.ValueDescriptions.First(i => i.Id == bitText).Caption;
                        cell.ValueText = _data;
                        return _data;
                    }
                    else
                        return _data;
                }
                else
                {
                    var _data = data.ToString() ?? "--";
                    cell.Value = _data;
                    return _data;
                }
            }
            else if (type == DataType.DT_16位时分 || type == DataType.DT_48位时分秒 || type == DataType.DT_48位年月日时分秒)
            {
                // The branch is chosen by the reading's type, but the formatting below is chosen
                // by the point's configured DataType. If none of the three matches, the cell still
                // gets the value and null is returned.
                string? str = null;
                cell.Value = data;
                if (point.DataType == DataType.DT_16位时分)
                {
                    var time = (TimeOnly)data;
                    
                    // Format strings come from the language resources, so the returned time text
                    // follows the UI language.
                    str = $"{time.ToString(Resources.Language.Resources.Format_TimeOnly_HS)}";
                }
                if (point.DataType == DataType.DT_48位时分秒)
                {
                    var time = (TimeOnly)data;

                    str = $"{time.ToString(Resources.Language.Resources.Format_TimeOnly)}";
                }
                if (point.DataType == DataType.DT_48位年月日时分秒)
                {
                    var time = (DateTime)data;

                    str = $"{time.ToString(Resources.Language.Resources.Format_DateTime)}";
                }
                return str;
            }
            else if (point.HasDescription())
            {
                var _data = data.ToString() ?? "--";
                cell.Value = _data;
                if (cell.ValueDescriptions.Count(i => i.Id.Equals(cell.Value.ToString())) > 0)
                {
                    // The count check above ensures First finds a match. Example: raw "2" with a
                    // description whose Id is "2" returns that description's Caption, which also
                    // becomes ValueText.
                    _data = cell.ValueDescriptions.First(i => i.Id == _data.ToString()).Caption;
                    cell.ValueText = _data;
                }
                return _data;
            }
            else
            {
                // The same language-chosen text that is written into the cell is also returned to
                // the caller.
                var (_value, zh, en) = point.GetDisplayValue(data)!.Value;
                if (Application.Current.GetCurrentLang() == "zh-Hans")
                {
                    var _data = zh ?? _value.ToString() ?? "--";
                    cell.Value = _data;
                    return _data;
                }
                else
                {
                    var _data = en ?? _value.ToString() ?? "--";
                    cell.Value = _data;
                    return _data;
                }
            }
        }

        /// <summary>
        /// Refreshes synchronously through Update(null) and returns an already completed task.
        /// </summary>
        internal override Task Loaded()
        {
            Update(null);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Builds a single input table from the first writable payload point in the current group
        /// that has no play mode; a null group means any group. It returns null and logs a warning
        /// when the station has no points, and it also returns null when no point qualifies.
        /// </summary>
        private GroupWithInputTableViewModel? GetDataGroup()
        {
            if (pointManager.TryGetPoints2(station.Id, out var langPoints, out var playloadPoints, out var actionPoints, out var gridPoints, out var batteryPoints))
                return playloadPoints.Where(i => i.RWRole.HasFlag(RWRole.Write))
                    .Where(i => group == null || (group != null && i.GroupName.Equals(group)))
                    .Where(i => !i.PlayMode.HasValue)
                    .Select(i => new GroupWithInputTableViewModel(i.PointId, new Dictionary<string, GroupTablePointViewModel>()
                    {
                        {
                            i.PointId,
                            new GroupTablePointViewModel(i.NameZHCH, i.NameEN, "--", "--")
                            {

                                Unit = i.Unit ?? string.Empty,
                                LabelType = -1,
                                InputValueType = GroupTablePointViewModel.ConvertToType(i)+2 - (i.PlatformEditConfig ? 0 : 1),
                                ReadButtonType = 200,
                                WriteButtonType = 200,
                                OnValueChanged = s => Task.Run(() =>
                                {
                                    // The value-changed handler runs on a worker thread. It first
                                    // switches mode through ChangeMode(null) and then refreshes
                                    // the group's writable points from the cache.
                                    ChangeMode(null);

                                    if (pointManager.TryGetPoints2(station.Id, out var apoints, out var points, out var actionPoints, out var gridPoints, out var batteryPoints))
                                    {
                                        // This set also includes points that have a play mode, so
                                        // the points for the newly chosen mode are refreshed too.
                                        // Point ids must be unique, or ToDictionary throws.
                                        var _points = points.Where(i => i.RWRole.HasFlag(RWRole.Write))
                                            .Where(i => group == null || (group != null && i.GroupName.Equals(group)))
                                            .ToDictionary(i => i.PointId, i => i);

                                        List<LogItem> logs = new List<LogItem>();
                                        // A null product value leaves the description lists of the
                                        // cells unchanged.
                                        ReadModeFromCache(_points, logs, null);

                                        // A dialog appears only when at least one entry was
                                        // logged, and it lists only the failed entries.
                                        if (logs.Any())
                                            Application.Current.ShowReadLogs(ownerWin, Resources.Language.Resources.Text_Read_Success, logs.Where(i => !i.Result).ToList(), "");
                                    }
                                }),
                                OnRead = ReadOne,
                                OnWrite = WriteOne,
                                ValueDescription = i.GetDisplayValueViewModel(),
                                RemarkZHCN = i.RemarkZHCN,
                                RemarkEN = i.RemarkEN,
                            }
                        }
                    }, true, false))
                    .FirstOrDefault();
            // Reached only when the point manager has no point sets for the station.
            logger.LogWarning("Station<{station}> do not has points.", station.Name);
            return null;
        }

        /// <summary>
        /// Builds one input table per group name for writable points whose PlayMode equals value
        /// parsed as a double. Example: "1" matches PlayMode 1.0, and text that is not a number
        /// makes double.Parse throw. Each table's two flags come from the group's first point:
        /// WriteAsOne true gives false then true, and anything else gives true then false.
        /// </summary>
        private Dictionary<string, GroupWithInputTableViewModel>? GetDataGroup2(string value)
        {
            if (pointManager.TryGetPoints2(station.Id, out var langPoint, out var playloadPoints, out var actionPoints, out var gridPoints, out var batteryPoints))
                return playloadPoints.Where(i => i.RWRole.HasFlag(RWRole.Write))
                    .Where(i => group == null || (group != null && i.GroupName.Equals(group)))
                    .Where(i => i.PlayMode != null && i.PlayMode.Value == double.Parse(value))
                    .GroupBy(i => i.GroupName)
                    .ToDictionary(i => i.Key, i => new GroupWithInputTableViewModel
                    (
                        i.Key,
                        i.Where(i => i.PlayMode.HasValue).SelectMany(j=> new (string key, GroupTablePointViewModel value)[] { 
                            new (j.PointId,
                            new GroupTablePointViewModel(j.NameZHCH, j.NameEN, "--", "--")
                            {
                                Unit = j.Unit ?? string.Empty,
                                LabelType = -1,
                                InputValueType = GroupTablePointViewModel.ConvertToType(j) + (j.PlatformEditConfig ? 0 : 1),
                                ReadButtonType = 200,
                                WriteButtonType = 200,
                                OnRead = ReadOne,
                                OnWrite = WriteOne,
                                ValueDescription = j.GetDisplayValueViewModel(),
                                RemarkZHCN = j.RemarkZHCN,
                                RemarkEN = j.RemarkEN,
                                })}).ToDictionary(j=>j.key,j=>j.value),
                        i.First().WriteAsOne != true,
                        i.First().WriteAsOne == true
                    ));
            // Reached only when the point manager has no point sets for the station.
            logger.LogWarning("Station<{station}> do not has points.", station.Name);
            return null;
        }

        /// <summary>
        /// Rebuilds the view on a language change, so point names, captions and formats follow the
        /// new language.
        /// </summary>
        protected override void OnChangeLang(SettingChangedEventArgs e)
        {
            Update(null);
        }


        #region ISettingViewModel

        /// <summary>
        /// The explicit interface member forwards to the internal Loaded, so both entry points
        /// perform the same refresh.
        /// </summary>
        Task ISettingContentViewModel.Loaded()
        {
            return Loaded();
        }

        #endregion
    }
}

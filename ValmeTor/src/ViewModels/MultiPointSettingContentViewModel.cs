/*
 * Presents a station's read-write multi-point delivery points, optionally limited to one group, as
 * a grid of cells, and reads, verifies, writes, exports and imports their values through the
 * station manager. LoadPoints fills cellDict with four cells per point, and every later step finds
 * its cells there by prefix and PointId, so loading must come first or reads and writes skip or
 * fail. Read and Write suspend the station's communication pool and resume it in finally. Writing
 * checks every current cell, packs multi-bit points that share an address into one 16-bit word,
 * writes, reads back linked points and refreshes the grid.
 */
using AutoMapper.Internal;
using Button = System.Windows.Controls.Button;
using CoreLib;
using CoreLib.Exceptions;
using CoreLib.IO.Buffers;
using CoreLib.Wpf;
using CoreLib.Wpf.Controls;
using CoreLib.Wpf.ComponentModel;
using CoreLib.Wpf.Domain;
using CoreLib.Utils;
using ValmeTor.Abstractions;
using ValmeTor.Exceptions;
using ValmeTor.Internals;
using ValmeTor.Models;
using ValmeTor.Resources.Language;
using MessagePipe;
using Microsoft.Extensions.Logging;
using OxyPlot;
using PeanutButter.INI;
using CoreLib.Wpf.Mvvm.Models;
using System.Windows.Input;
using Expression = System.Linq.Expressions.Expression;
using System.Runtime.CompilerServices;
using static ValmeTor.Internals.StationManagerExtensions;
using static ValmeTor.Resources.Language.Resources;
using ValmeTor.ViewModels.Extension;
using MethodExtensions = CoreLib.Utils.MethodExtensions;
using Image = System.Windows.Controls.Image;
using System.Windows;
using CoreLib.Wpf.Mvvm;
using System.IO;
using AutoMapper;
using Expressive;

namespace ValmeTor.ViewModels;

internal class MultiPointSettingContentViewModel : BaseContentViewModel, ISettingContentViewModel, IExportSettingContentViewModel, IImportSettingContentViewModel
{
    private readonly SimpleWindow ownerWin;
    private readonly Station station;
    private readonly RealTimeDataCenter realTimeDataCenter;
    private readonly PointManager pointManager;
    private readonly IStationManager stationManager;
    private readonly ILogger logger;
    /// <summary>
    /// Null keeps points of every group; otherwise a point is kept only when its GroupName equals
    /// this value exactly. Each query in this class repeats the same filter, so the keys built in
    /// LoadPoints match the points later read, verified and written.
    /// </summary>
    private readonly string? group;
    /// <summary>
    /// Set while Update runs, so a nested call to Update returns at once instead of loading the
    /// points a second time.
    /// </summary>
    private bool loading;

    public MultiPointSettingContentViewModel(SimpleWindow ownerWin,
        Station station,
        RealTimeDataCenter realTimeDataCenter,
        PointManager pointManager,
        IStationManager stationManager,
        ILogger<MultiPointSettingContentViewModel> logger,
        string? group = null)
    {
        // Every dependency is required and throws ArgumentNullException when null; only group may
        // be omitted.
        this.ownerWin = ownerWin ?? throw new ArgumentNullException(nameof(ownerWin));
        this.station = station ?? throw new ArgumentNullException(nameof(station));
        this.realTimeDataCenter = realTimeDataCenter ?? throw new ArgumentNullException(nameof(realTimeDataCenter));
        this.pointManager = pointManager ?? throw new ArgumentNullException(nameof(pointManager));
        this.stationManager = stationManager ?? throw new ArgumentNullException(nameof(stationManager));
        this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        this.group = group;
    }

    #region Properities

    private string title = string.Empty;

    public string Title
    {
        get { return title; }
        set => SetProperty(ref title, value);
    }

    /// <summary>
    /// 点表数据。
    /// </summary>
    private List<PointCell>? pointCells;

    public List<PointCell>? PointCells
    {
        get { return pointCells; }
        set => SetProperty(ref pointCells, value);
    }

    /// <summary>
    /// Holds four cells per point under the keys "lb_", "current_", "unit_" and "info_" followed by
    /// the PointId. The "current_" cell carries the value that is read and written, and the "info_"
    /// cell shows verification messages.
    /// </summary>
    private Dictionary<string, PointCell> cellDict = new();
    /// <summary>
    /// Hides the base command. Each get builds a new command object that starts an initial read.
    /// </summary>
    public new ICommand LoadedCommand => new AsyncAnotherCommandImplementation(OnLoaded);

    public ICommand ReadCommand => new AsyncAnotherCommandImplementation(Read);

    public ICommand WriteCommand => new AsyncAnotherCommandImplementation(Write);

    #endregion

    #region Logic

    /// <summary>
    /// Reads with onLoaded set to true, so the success message box is left out when the view first
    /// appears.
    /// </summary>
    private Task OnLoaded(object obj)
    {
        return Read(true);
    }

    /// <summary>
    /// Builds the grid from the station's points. The loading flag is cleared in finally, so a
    /// failing LoadPoints does not block later calls.
    /// </summary>
    private void Update(object obj)
    {
        if (loading)
            return;
        try
        {
            loading = true;
            Title = station.Name;
            LoadPoints();
        }
        finally
        {
            loading = false;
        }

    }

    private Task Read(object obj)
    {
        return Read(false);
    }

    /// <summary>
    /// The work delegate reads the device, and the second delegate throws when the station does not
    /// allow communication. Failures are logged and shown with Text_Read_Failed, and success is
    /// reported only for a manual read.
    /// </summary>
    private async Task Read(bool onLoaded)
    {
        await System.Windows.Application.Current.ShowProgressDialogTask(async ph =>
        {
            // A station without points only logs a warning, and the dialog then ends without an
            // error.
            if (!pointManager.TryGetPoints(station.Id, out var points, out var grids))
            {
                logger.LogWarning("Station<{station}> do not has points.", station.Name);
                return;
            }

            try
            {
                // Existing values are handled before the new read, and the cells themselves stay
                // in cellDict.
                cellDict.CleanValues();

                // The pool is resumed in the finally block, so it is resumed even when ReadCore
                // throws.
                await stationManager.SuspendPool(station.CommConfig.Value, false);
                await ReadCore();
            }
            finally
            {
                stationManager.ResumePool(station.CommConfig.Value);
            }
        },
        () =>
        {
            if (!station.AllowComm)
                throw new Exception("Communication is not allowed at the station.");
            return Task.FromResult(true);
        },
        exHandler: (ex, err) => logger.LogError(ex, err),
        exFormatter: ex => ex.GetFriendlyError(Text_Read_Failed),
        success: () =>
        {
            if (!onLoaded)
                System.Windows.Application.Current.ShowWindowsMessageBox(ownerWin, Text_Read_Success);
        });
    }

    /// <summary>
    /// Unlike Read, the points check runs before the dialog opens, so a station without points only
    /// gets a warning and no dialog at all.
    /// </summary>
    private async Task Write(object obj)
    {
        if (!pointManager.TryGetPoints(station.Id, out var points, out var grids))
        {
            logger.LogWarning("Station<{station}> do not has points.", station.Name);
            return;
        }

        await System.Windows.Application.Current.ShowProgressDialogTask(async ph =>
        {
            try
            {
                await stationManager.SuspendPool(station.CommConfig.Value, false);

                // A verification failure throws before any byte is written; the exFormatter then
                // shows it with Text_Send_Failed, and the reasons stay in the info cells.
                if (!await VerifyCore())
                    throw new VerifyException(Error_Settings_Verify);
                await WriteCore();
            }
            finally
            {
                stationManager.ResumePool(station.CommConfig.Value);
            }
        },
        () =>
        {
            if (!station.AllowComm)
                throw new Exception("Communication is not allowed at the station.");
            return Task.FromResult(true);
        },
        exHandler: (ex, err) => logger.LogError(ex, err),
        exFormatter: ex => ex.GetFriendlyError(Text_Send_Failed),
        success: () =>
        {
            System.Windows.Application.Current.ShowWindowsMessageBox(ownerWin, Text_Send_Success);
        });
    }

    private async Task ReadCore()
    {
        if (pointManager.TryGetPoints(station.Id, out var points, out var grids))
        {
            // RWRole must equal Read|Write exactly, so a point with any other flag combination is
            // left out. Ordering by address before grouping keeps each register-type group in
            // ascending address order. For example, addresses 12, 10 and 11 give a group whose
            // First() has address 10, the start address of the block read.
            var pointList = points
                .Where(i => i.RWRole == (RWRole.Read | RWRole.Write))
                .Where(i => i.Type == PointType.MultiPointDelivery)
                .Where(i => group == null || (group != null && i.GroupName.Equals(group)))
                .OrderBy(i => i.Address)
                .GroupBy(i => i.RegisterType);
            // The model value decides which display options a point offers; when it is null, the
            // options built in LoadPoints are kept.
            var productValue = await StationManagerExtensions.ReadOne(station.Id, i => i.PointId == "ModelLimitations", realTimeDataCenter, pointManager, stationManager);
            foreach (var pointType in pointList)
            {
                var reads = await stationManager.ReadSome(
                    station.Id,
                    pointType.Key,
                    pointType.First().Address,
                    pointType);

                foreach (var item in pointType)
                {
                    // Points without a value cell or without a returned reading are skipped and
                    // keep their previous cell value.
                    if (!cellDict.TryGetValue($"current_{item.PointId}", out var cell) || !reads.TryGetValue(item.PointId, out var data)) continue;
                    var value = data.GetData(out var dataType);
                    if (productValue != null)
                    {
                        var itt = item.GetDisplayValueViewModel2(productValue);
                        if (itt != null)
                            cell.ValueDescriptions = new(itt, new SimpleKeyIEqualityComparer<ComboxItemViewModel<string>, string>(i => i.Id));
                    }
                    // For a single-bit value with descriptions, the cell holds "1" or "0" so that
                    // it matches the option Ids. When no option matches, ValueText carries the raw
                    // text instead.
                    if (dataType == DataType.DT_EXT_Byte_Bit_0)
                    {
                        if (item.HasDescription())
                        {
                            cell.Value = (bool)value ? "1" : "0";
                            if (cell.ValueDescriptions.Count(i => i.Id.Equals(cell.Value.ToString())) == 0)
                                cell.ValueText = cell.Value.ToString();
                        }
                        else
                            cell.Value = value.ToString() ?? "--";
                    }
                    else if (dataType == DataType.DT_16位时分 || dataType == DataType.DT_48位时分秒 || dataType == DataType.DT_48位年月日时分秒)
                    {
                        // Time values keep the decoded object and are not converted to text.
                        cell.Value = value;
                    }
                    else if (item.HasDescription())
                    {
                        cell.Value = value.ToString() ?? "--";
                        if (cell.ValueDescriptions.Count(i => i.Id.Equals(cell.Value.ToString())) == 0)
                            cell.ValueText = cell.Value.ToString();
                    }
                    else
                    {
                        // The tuple holds the raw value, a Chinese text and a text for other
                        // languages. The text for the current UI language is used first, then the
                        // raw value's text, then "--".
                        var (rv, s, e) = item.GetDisplayValue(value)!.Value;
                        if ((System.Windows.Application.Current.GetCurrentLang() == "zh-Hans"))
                        {
                            cell.Value = s ?? rv.ToString() ?? "--";
                        }
                        else
                        {
                            cell.Value = e ?? rv.ToString() ?? "--";
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Checks every matching point, not just the first bad one: each failure sets hasError and
    /// writes its message into the point's info cell, and each success clears it. Returns false
    /// also when the station has no points.
    /// </summary>
    private async Task<bool> VerifyCore()
    {
        var hasError = false;
        if (pointManager.TryGetPoints(station.Id, out var points, out var grids))
        {
            var writePoints = points
                .Where(i => i.RWRole == (RWRole.Read | RWRole.Write))
                .Where(i => i.Type == PointType.MultiPointDelivery)
                .Where(i => group == null || (group != null && i.GroupName.Equals(group)))
                .ToList();
            foreach (var point in writePoints)
            {
                if (cellDict.TryGetValue($"current_{point.PointId}", out var cell))
                {
                    PointCell? cellInfo = null;
                    cellDict.TryGetValue($"info_{point.PointId}", out cellInfo);
                    try
                    {
                        // Text input must be non-empty and then passes VerifyUpLo3 for this point;
                        // non-text values, such as time objects, only need to be non-null.
                        if (cell.Value is string v)
                        {
                            v.CheckNullOrEmpty(string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty")!, Application.Current.FindResourceSafe<string>("Text_Input")));
                            await VerifyHelper.VerifyUpLo3(v, station.Id, realTimeDataCenter, pointManager, stationManager, point);
                        }
                        else
                        {
                            cell.Value.CheckNull(string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty")!, Application.Current.FindResourceSafe<string>("Text_Input")));
                        }
                        if (cellInfo != null)
                            cellInfo.Value = string.Empty;
                    }
                    catch (VerifyException ex)
                    {
                        hasError = true;
                        if (cellInfo != null)
                            cellInfo.Value = ex.Message;
                    }
                }
                else
                    throw new Exception("Not found point.");
            }
            return !hasError;
        }
        return false;
    }

    private async Task WriteCore()
    {
        // TryGetPoints2 also gives the payload, action, grid and battery points, which are needed
        // to resolve readback points after the write.
        if (pointManager.TryGetPoints2(station.Id, out var points, out var payloads, out var actions, out var grids, out var batteries))
        {
            var pointList = points
                .Where(i => i.RWRole == (RWRole.Read | RWRole.Write))
                .Where(i => i.Type == PointType.MultiPointDelivery)
                .Where(i => group == null || (group != null && i.GroupName.Equals(group)))
                .OrderBy(i => i.Address)
                .GroupBy(i => i.RegisterType);
            foreach (var pointType in pointList)
            {
                // Points of one register type are grouped by address. An address with one point
                // yields its own raw data with count 1. An address shared by several points is
                // packed into one 16-bit unsigned word whose count is the number of points sharing
                // that address.
                var datas = pointType
                    .GroupBy(point => point.Address)
                    .Select(k =>
                    {
                        if (k.Count() == 1)
                        {
                            var point = k.First();
                            if (cellDict.TryGetValue($"current_{point.PointId}", out var cell))
                            {
                                RawPointData rrd;
                                // For a multi-bit point, the cell text is parsed as an integer and
                                // set as the selected value of a bit-array item, so the raw data
                                // can place it in its bits.
                                if (point.DataType == DataType.DT_多位)
                                {
                                    var b = new BitArrayBox(point.BitArray, point.BitArrayDescription2).ToItem();
                                    b.SelectValue = int.Parse((string)cell.Value);
                                    rrd = RawPointData.From(point.DataType, point.ControlFormula, cell.Value, b);
                                }
                                else
                                {
                                    rrd = RawPointData.From(point.DataType, point.ControlFormula, cell.Value, null);
                                }
                                if (rrd == null)
                                {
                                    logger.LogWarning("can not get value to bytes");
                                }
                                return (item: (point: (CollectionPoint)point, data: rrd!), count: 1);
                            }
                            else
                                return default!;
                        }
                        else
                        {
                            using var buff = MemoryBuffer.Create(2);
                            foreach (var point in k)
                            {
                                if (cellDict.TryGetValue($"current_{point.PointId}", out var cell))
                                {
                                    // Sharing an address is only supported for multi-bit points,
                                    // and any other data type aborts the write.
                                    if (point.DataType != DataType.DT_多位)
                                        throw new Exception("Point datatype is not muti-bits!");
                                    // Bit i of the word is stored in byte j-1-i/8, so bits 0 to 7
                                    // go in byte 1 and bits 8 to 15 in byte 0, which is high byte
                                    // first. This loop first clears bits S to E of the field.
                                    var j = 2;
                                    var value = int.Parse((string)cell.Value);
                                    var bit = point.BitArray;
                                    for (int i = bit.S; i < bit.E + 1; i++)
                                    {
                                        buff.Memory.Span[j - 1 - i / 8] = (byte)(buff.Memory.Span[j - 1 - (i / 8)] & ~(1 << (i % 8)));
                                    }
                                    // The binary text is most significant digit first, and Take
                                    // keeps the leading digits when the value is wider than the
                                    // field. For example, a field with S=4 and E=5 given value 5
                                    // ("101") keeps "10" and writes 2.
                                    var bbb = Convert.ToString(value, 2)
                                        .Select(i => i == '1')
                                        .Take(bit.E - bit.S + 1)
                                        .ToArray();
                                    // Digit i lands at bit S+len-1-i, so the last digit goes to
                                    // bit S. For example, S=4, E=6 and value 5 give "101": i=2
                                    // sets bit 4 and i=0 sets bit 6, so byte 1 becomes 0x50.
                                    for (int i = bbb.Length - 1; i >= 0; i--)
                                    {
                                        if (bbb[i])
                                        {
                                            var x = bit.S + bbb.Length - 1 - i;
                                            buff.Memory.Span[j - 1 - x / 8] = (byte)(buff.Memory.Span[j - 1 - (x / 8)] | (1 << (x % 8)));
                                        }
                                    }
                                }
                                else
                                {
                                    // A shared-address point without a value cell only logs a
                                    // warning. Its bits stay cleared, and it still counts toward
                                    // the address group's count.
                                    logger.LogWarning("can not get value to bytes for muti bits.");
                                }
                            }
                            // The word is copied into a new array before the using block disposes
                            // the buffer, and the address's first point names the target of the
                            // write.
                            return (item: (point: (CollectionPoint)k.First(), data: new RawPointData(buff.Span.ToArray(), DataType.DT_16位_无符号, null)), count: k.Count());
                        }
                    })
                    .ToList();
                if (datas.Any())
                {
                    // Writes only when every point of the register type got data, so a partial
                    // block is never sent.
                    if (datas.Sum(i => i!.count) == pointType.Count())
                    {
                        // Because the points are in ascending address order, the first entry gives
                        // the start address of the contiguous write.
                        var address = datas.First()!.item.point.Address;
                        await stationManager.WriteSome(
                            station.Id,
                            pointType.Key,
                            address,
                            datas.Select(i => i.item));

                        var allPoints = points
                            .ConcatAllPoints(payloads, actions, grids!, batteries!);
                        // After the write, each written point's readback points are read again
                        // against the combined point list.
                        foreach (var rrs in datas.SelectMany(i => ((CollectionPoint2)i!.item.point).ReadbackPoint))
                        {
                            await stationManager.ReadbackPoint(
                                station.Id,
                                rrs,
                                allPoints);
                        }
                    }
                }
            }
            // Refreshes the cells from the device, so the grid shows the values now stored rather
            // than the typed input.
            await MethodExtensions.TryDoAsync(ReadCore);
        }
    }
    #endregion

    #region ISettingContentViewModel

    /// <summary>
    /// Builds the grid synchronously, with no device access.
    /// </summary>
    internal override Task Loaded()
    {
        Update(null!);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Each point takes row r, with a label in column 0, a value in column 1, a unit in column 2
    /// and a message in column 3. Keys are added with Dictionary.Add, which throws on a duplicate,
    /// so cellDict must not already hold this station's keys.
    /// </summary>
    private void LoadPoints()
    {
        if (!pointManager.TryGetPoints(station.Id, out var points, out var grids))
        {
            logger.LogWarning("Station<{station}> do not has points.", station.Name);
            return;
        }

        var pointList = points
            .Where(i => i.RWRole == (RWRole.Read | RWRole.Write))
            .Where(i => i.Type == PointType.MultiPointDelivery)
            .Where(i => group == null || (group != null && i.GroupName.Equals(group)))
            .ToList();

        var r = 0;

        foreach (var p in pointList)
        {
            cellDict.Add($"lb_{p.PointId}", new PointCell(p.PointId, p.Name)
            {
                Type = -1,
                Row = r,
                Column = 0,
                Value = p.Name,
                Visibility = p.PlatformDisplayConfig,
                Remark = p.Remark
            });
            var searchCombox = p.GetDisplayValueViewModel();
            cellDict.Add($"current_{p.PointId}", new PointCell(p.PointId, p.Name)
            {
                Type = GroupTablePointViewModel.ConvertToType(p) + (p.PlatformEditConfig ? 0 : 1),
                Row = r,
                Column = 1,
                Value = p.GetDisplayValueViewModel() == null && GroupTablePointViewModel.ConvertToType(p) + (p.PlatformEditConfig ? 0 : 1) >= 100 && GroupTablePointViewModel.ConvertToType(p) + (p.PlatformEditConfig ? 0 : 1) < 200 ? "False" : "",
                ValueDescriptions = searchCombox == null ? null : new(searchCombox.ToList(), new SimpleKeyIEqualityComparer<ComboxItemViewModel<string>, string>(i => i.Id)),
                Visibility = p.PlatformDisplayConfig,
            });
            cellDict.Add($"unit_{p.PointId}", new PointCell(p.PointId, p.Name)
            {
                Row = r,
                Column = 2,
                Value = p.Unit ?? string.Empty,
                Visibility = p.PlatformDisplayConfig
            });
            cellDict.Add($"info_{p.PointId}", new PointCell(p.PointId, p.Name)
            {
                Type = -6,
                Row = r,
                Column = 3,
                Value = string.Empty,
                Visibility = p.PlatformDisplayConfig
            });
            r++;
        }

        // Publishes a new list, so SetProperty raises its change notification once for the whole
        // grid.
        PointCells = cellDict.Values.ToList();
    }

    #endregion

    #region IExportSettingContentViewModel

    /// <summary>
    /// The explicit interface member forwards to the internal Loaded, so both paths run Update.
    /// </summary>
    Task ISettingContentViewModel.Loaded()
    {
        return Loaded();
    }

    /// <summary>
    /// Reads fresh values from the device, but formats them through each point's value cell, so
    /// points without a cell or without a reading are left out. Each entry holds the PointId, the
    /// point name, the formatted reading and the unit, in that tuple order. Returns an empty list
    /// when the station has no points.
    /// </summary>
    public async Task<List<(string title, string value, string description, string? defaultValue)>?> Export()
    {
        var key = station.Id;
        var list = new List<(string title, string value, string description, string? defaultValue)>();
        if (pointManager.TryGetPoints(key, out var points, out var grids))
        {
            var pointList = points
                .Where(i => i.RWRole == (RWRole.Read | RWRole.Write))
                .Where(i => i.Type == PointType.MultiPointDelivery)
                .Where(i => group == null || (group != null && i.GroupName.Equals(group)))
                .OrderBy(i => i.Address)
                .GroupBy(i => i.RegisterType);
            var productValue = await StationManagerExtensions.ReadOne(key, i => i.PointId == "ModelLimitations", realTimeDataCenter, pointManager, stationManager);
            foreach (var pointType in pointList)
            {
                var reads = await stationManager.ReadSome(
                    key,
                    pointType.Key,
                    pointType.First().Address,
                    pointType);

                foreach (var item in pointType)
                {
                    if (!cellDict.TryGetValue($"current_{item.PointId}", out var cell) || !reads.TryGetValue(item.PointId, out var data)) continue;
                    list.Add((item.PointId, item.Name, data.ReadCore2ToString(item, cell, productValue), item.Unit));
                }
            }
        }
        return list;
    }

    /// <summary>
    /// Values are keyed by PointId, and points missing from the dictionary or from cellDict are
    /// skipped. Unlike Write, no progress dialog or pool suspension is set up here, and any
    /// exception reaches the caller.
    /// </summary>
    public async Task Import(string? language, IDictionary<string, string> values)
    {
        var key = station.Id;
        if (pointManager.TryGetPoints(key, out var points, out var grids))
        {
            var pointList = points
                .Where(i => i.RWRole == (RWRole.Read | RWRole.Write))
                .Where(i => i.Type == PointType.MultiPointDelivery)
                .Where(i => group == null || (group != null && i.GroupName.Equals(group)))
                .OrderBy(i => i.Address)
                .GroupBy(i => i.RegisterType);
            double? productValue = await StationManagerExtensions.ReadOne(key, i => i.PointId == "ModelLimitations", realTimeDataCenter, pointManager, stationManager);
            foreach (var pointType in pointList)
            {
                foreach (var item in pointType)
                {
                    if (!cellDict.TryGetValue($"current_{item.PointId}", out var cell)) continue;
                    if (!values.TryGetValue(item.PointId, out var value)) continue;
                    // Cuts the text at the first occurrence of the unit. For example, with unit
                    // "kW", "12.5kW" becomes "12.5"; text without the unit is kept whole.
                    if (!string.IsNullOrEmpty(item.Unit))
                    {
                        var unitIndex = value.IndexOf(item.Unit);
                        value = value.Substring(0, unitIndex < 0 ? value.Length : unitIndex);
                    }
                    value = item.GetValueByDescription(value, language)!;
                    // A value outside its checks throws here, before any cell is changed or
                    // anything is written.
                    await VerifyHelper.VerifyUpLo3(value, key, realTimeDataCenter, pointManager, stationManager, item);
                    // The imported text is encoded and then decoded again, so the cell gets the
                    // same display form that ReadCore would give for that value.
                    var rawDatas = RawPointData.FromString(
                        item.DataType,
                        value,
                        item.BitArray == null ? null : new BitArrayBox(item.BitArray!, item.BitArrayDescription2)!.ToItem(),
                        item.ControlFormula,
                        item.PollFormula);
                    var raw = rawDatas.GetData(out var type);
                    if (productValue != null)
                    {
                        var itt = item.GetDisplayValueViewModel2(productValue);
                        if (itt != null)
                            cell.ValueDescriptions = new(itt, new SimpleKeyIEqualityComparer<ComboxItemViewModel<string>, string>(i => i.Id));
                    }
                    if (type == DataType.DT_EXT_Byte_Bit_0)
                    {
                        if (item.HasDescription())
                        {
                            cell.Value = (bool)raw ? "1" : "0";
                            if (cell.ValueDescriptions.Count(i => i.Id.Equals(cell.Value.ToString())) == 0)
                                cell.ValueText = cell.Value.ToString();

                        }
                        else
                            cell.Value = raw.ToString() ?? "--";
                    }
                    else if (type == DataType.DT_16位时分 || type == DataType.DT_48位时分秒 || type == DataType.DT_48位年月日时分秒)
                    {
                        cell.Value = raw;
                    }
                    else if (item.HasDescription())
                    {
                        cell.Value = raw.ToString() ?? "--";
                        if (cell.ValueDescriptions.Count(i => i.Id.Equals(cell.Value.ToString())) == 0)
                            cell.ValueText = cell.Value.ToString();
                    }
                    else
                    {
                        var (rv, s, e) = item.GetDisplayValue(raw)!.Value;
                        if (System.Windows.Application.Current.GetCurrentLang() == "zh-Hans")
                        {
                            cell.Value = s ?? rv.ToString() ?? "--";
                        }
                        else
                        {
                            cell.Value = e ?? rv.ToString() ?? "--";
                        }
                    }
                }

            }
            // The imported values are now in the cells, so the same check and write as the Write
            // command apply. One bad value stops the whole import.
            if (!await VerifyCore())
                throw new VerifyException(Error_Settings_Verify);
            await WriteCore();
        }
        else
            logger.LogWarning("Station<{station}> do not has points.", station.Name);
    }

    #endregion
}

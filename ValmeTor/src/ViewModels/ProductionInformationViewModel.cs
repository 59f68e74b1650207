/*
 * Shows the Info-type points of one station as a two-column grid of labels and live values. When
 * the view loads, Loaded runs Update inside a progress dialog over the owner window, formatting
 * and logging any error. Update first builds the label and placeholder cells in LoadPoints, then
 * reads each point's value in ReadPoints while the station's communication pool is suspended. Both
 * steps share cellDict, keyed by a prefix plus the point id, so the read step can find the value
 * cell the load step created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using CoreLib.Wpf;
using CoreLib.Wpf.Controls;
using CoreLib.Wpf.Domain;
using CoreLib.Wpf.Mvvm;
using ValmeTor.Abstractions;
using ValmeTor.Exceptions;
using ValmeTor.Internals;
using ValmeTor.Models;
using Microsoft.Extensions.Logging;

namespace ValmeTor.ViewModels;

internal class ProductionInformationViewModel : BaseViewModel
{
    private readonly SimpleWindow owner;
    private readonly Station station;
    private readonly PointManager pointManager;
    private readonly IStationManager stationManager;
    private readonly ILogger logger;

    public ProductionInformationViewModel(
        SimpleWindow owner,
        Station station,
        PointManager pointManager,
        IStationManager stationManager,
        ILogger<ProductionInformationViewModel> logger)
    {
        this.owner = owner ?? throw new ArgumentNullException(nameof(owner));
        this.station = station ?? throw new ArgumentNullException(nameof(station));
        this.pointManager = pointManager ?? throw new ArgumentNullException(nameof(pointManager));
        this.stationManager = stationManager ?? throw new ArgumentNullException(nameof(stationManager));
        this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Set while Update runs, so a second call made in the meantime returns at once instead of
    /// loading and reading in parallel.
    /// </summary>
    private bool loading;
    /// <summary>
    /// Holds every grid cell under "lb_"+PointId for the label and "current_"+PointId for the
    /// value; ReadPoints looks cells up by the second key form.
    /// </summary>
    private Dictionary<string, PointCell> cellDict = new();

    public List<PointCell>? PointCells
    {
        get => pointCells;
        set => SetProperty(ref pointCells, value);
    }

    public ICommand LoadedCommand => new AsyncAnotherCommandImplementation(Loaded);

    private List<PointCell>? pointCells;

    private async Task Loaded(object obj)
    {
        await Application.Current.ShowNotMainProgressDialogTask(
            async t =>
            {
                await Update(null);
            },
            owner,
            exFormatter: ex => ExceptionsHelper.GetFriendlyError(ex),
            exHandler: (ex, err) => logger.LogError(ex, err));
    }

    private async Task Update(object obj)
    {
        if (loading)
        {
            return;
        }

        try
        {
            loading = true;

            LoadPoints();

            try
            {
                // The pool stays paused for the duration of the reads, and ResumePool sits in
                // finally so the pool is resumed even when a read throws.
                await stationManager.SuspendPool(station.CommConfig!.Value);
                await ReadPoints();
            }
            finally
            {
                stationManager.ResumePool(station.CommConfig!.Value);
            }
        }
        finally
        {
            loading = false;
        }
    }

    private void LoadPoints()
    {
        var stationId = station.Id;
        if (!pointManager.TryGetPoints2(stationId, out var points, out _, out _, out _, out _))
        {
            logger.LogWarning("Station<{station}> do not has points.", station.Name);
            return;
        }

        var infoPoints = points.Where(i => i.Type == PointType.Info).ToList();

        // Each Info point takes one row: with points A and B, A gets row 0 and B gets row 1, each
        // with a label cell in column 0 and a value cell in column 1 that shows "--" until it is
        // read.
        var rowNo = 0;
        foreach (var item in infoPoints)
        {
            // Dictionary.Add throws on a duplicate key, so PointIds must be unique among the
            // station's Info points.
            cellDict.Add(
                "lb_" + item.PointId,
                new(item.PointId, item.Name)
                {
                    Type = -1, Row = rowNo, Column = 0, Value = item.Name, Remark = item.Remark
                });
            cellDict.Add(
                "current_" + item.PointId,
                new(item.PointId, item.Name)
                {
                    Type = -1, Row = rowNo, Column = 1, Value = "--"
                });

            rowNo++;
        }

        PointCells = cellDict.Values.ToList();
    }

    private async Task ReadPoints()
    {
        var stationId = station.Id;
        if (!pointManager.TryGetPoints2(stationId, out var points, out _, out _, out _, out _))
        {
            return;
        }

        var infoPoints = points.Where(i => i.Type == PointType.Info).ToList();

        foreach (var infoPoint in infoPoints)
        {
            // Points without a value cell are skipped rather than read.
            if (!cellDict.TryGetValue("current_" + infoPoint.PointId, out var cell))
            {
                continue;
            }

            // Reads run one at a time, each awaited before the next; the point turns the raw value
            // and its data type into display text.
            var value = (await stationManager.Read(stationId, infoPoint)).GetData(out var dataType);
            cell.Value = infoPoint.GetDisplayValueString(value, dataType);
        }
    }
}

/*
 * Builds the cell layouts for groups on an overview screen, where each point becomes a label cell
 * in column 0 and a value cell in column 1 of the same row. The base class holds the shared title,
 * status and visibility. Each derived group exposes the cells it creates through CellDict, under
 * "lb_" plus the point key for the label and "current_" plus the point key for the value. The
 * general group lays out all its points once, in its constructor. The grid group shows a fixed
 * main point and rebuilds its sub-point cells when the main value cell's Value changes, keeping
 * only the sub points whose enum list holds the main point's raw value.
 */
using CoreLib.Wpf.Mvvm;
using ValmeTor.Models;

namespace ValmeTor.ViewModels;

// ======================================================
//                       分组
// ======================================================

internal abstract class OverviewGroupViewModel : BaseViewModel
{
    private bool? status;

    private bool visibility;

    public OverviewGroupViewModel(string title)
    {
        Title = title;
    }


    /// <summary>
    /// Lookup of the cells a group has created, keyed by prefix plus point key, so a caller can
    /// reach a single cell by point key without walking the row lists.
    /// </summary>
    public abstract Dictionary<string, PointCell> CellDict { get; }

    public string GroupBitmap { get; set; }

    public string Title { get; set; }

    public bool? Status
    {
        get { return status; }
        set { SetProperty(ref status, value); }
    }

    public bool Visibility
    {
        get { return visibility; }
        set { SetProperty(ref visibility, value); }
    }
}

// ======================================================
//                       普通分组
// ======================================================

internal class OverviewGeneralGroupViewModel : OverviewGroupViewModel
{
    private readonly Dictionary<string, PointCell> cellDict;

    public OverviewGeneralGroupViewModel(string title, 
        Dictionary<string, GroupTablePointViewModel> points) : base(title)
    {
        cellDict = new Dictionary<string, PointCell>();

        // Rows follow the enumeration order of points, so three points fill rows 0, 1 and 2, with
        // two cells per row.
        var cells = new List<PointCell>();
        var row = 0;
        foreach (var vm in points)
        {
            // The label cell shows the point's title as its Value and carries the remark but not
            // the unit.
            var bl = new PointCell(vm.Key, vm.Value.Title)
            {
                Type = vm.Value.LabelType,
                Row = row,
                Column = 0,
                Value = vm.Value.Title,
                Remark = vm.Value.Remark
            };

            // The value cell carries the current value and the unit; both cells share the point
            // key, so only the dictionary prefix tells them apart.
            var bc = new PointCell(vm.Key, vm.Value.Title)
            {
                Type = vm.Value.InputValueType,
                Row = row,
                Column = 1,
                Value = vm.Value.Value,
                Unit = vm.Value.Unit
            };

            row++;

            cellDict.Add($"lb_{vm.Key}", bl);
            cellDict.Add($"current_{vm.Key}", bc);
            cells.Add(bl);
            cells.Add(bc);
        }

        PointCells = cells;

        // A general group is always shown; only the grid group turns Visibility off.
        Visibility = true;
    }

    public override Dictionary<string, PointCell> CellDict => cellDict;

    public List<PointCell> PointCells { get; }
}

// ==============================================
//                    网格分组
// ==============================================

internal class OverviewGridGroupViewModel : OverviewGroupViewModel
{
    /// <summary>
    /// UpdateSubPoints replaces this list as a whole, which raises a change notification through
    /// SubPointCells; the list is not edited in place.
    /// </summary>
    private List<PointCell> subPointCells = new List<PointCell>();

    /// <summary>
    /// The main point's own visibility, kept so UpdateSubPoints can hide the group only when the
    /// main point is hidden and no sub point matches.
    /// </summary>
    private bool mainVisibility;

    private PointCell mainCell;

    private readonly Dictionary<string, PointCell> cellDict;

    /// <summary>
    /// Every candidate sub point, keyed by point key; the GridCollectionPoint half gives the enum
    /// values under which the point appears, and the other half gives the cell contents.
    /// </summary>
    private readonly Dictionary<string, (GridCollectionPoint, GroupTablePointViewModel)> subPoints;

    public OverviewGridGroupViewModel(string title,
        (string key, GroupTablePointViewModel vm)  mainPointVm,
        Dictionary<string, (GridCollectionPoint , GroupTablePointViewModel)> points) : base(title)
    {
        subPoints = points;

        cellDict = new Dictionary<string, PointCell>();

        mainVisibility = mainPointVm.vm.Visibility;

        var cells = new List<PointCell>();
        
        // This local label cell has the same name as the field; the field receives the value cell
        // below, which is the cell whose changes are watched.
        var mainCell = new PointCell(mainPointVm.key, mainPointVm.vm.Title)
        {
            Type = mainPointVm.vm.LabelType,
            Row = 0,
            Column = 0,
            Value = mainPointVm.vm.Title,
            Visibility = mainPointVm.vm.Visibility,
            Remark = mainPointVm.vm.Remark
        };

        // Unlike the sub-point cells, this value cell also carries ValueRaw from Value2, which is
        // the input UpdateSubPoints parses.
        this.mainCell = new PointCell(mainPointVm.key, mainPointVm.vm.Title)
        {
            Type = mainPointVm.vm.InputValueType,
            Row = 0,
            Column = 1,
            Value = mainPointVm.vm.Value,
            ValueRaw = mainPointVm.vm.Value2,
            Unit = mainPointVm.vm.Unit,
            Visibility = mainPointVm.vm.Visibility
        };

        // Subscribed before the first UpdateSubPoints call and removed again in OnDispose.
        this.mainCell.PropertyChanged += ValCell_PropertyChanged;

        cellDict.Add($"lb_{mainPointVm.key}", mainCell);
        cellDict.Add($"current_{mainPointVm.key}", this.mainCell);
        cells.Add(mainCell);
        cells.Add(this.mainCell);
        MainPointCells = cells;

        UpdateSubPoints();
    }

    private void ValCell_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only a change of Value triggers a rebuild; a change of ValueRaw on its own does not,
        // even though ValueRaw is what the filter reads.
        if (e.PropertyName != nameof(PointCell.Value))
        {
            return;
        }

        UpdateSubPoints();
    }

    public override Dictionary<string, PointCell> CellDict => cellDict;

    public List<PointCell> MainPointCells { get; }

    public List<PointCell> SubPointCells
    {
        get { return subPointCells; }
        set { SetProperty(ref subPointCells, value); }
    }

    private void UpdateSubPoints()
    {
        var cells = new List<PointCell>();

        // ValueRaw is formatted as text and parsed as an int, so an int 3 and the string "3" both
        // give 3. Null, an empty value or non-integer text gives an empty sub-point list.
        if (int.TryParse($"{mainCell.ValueRaw}", out var mainValue))
        {
            var row = 0;

            // With mainValue 2, a sub point whose GridEnums holds 1 and 2 is shown, and one
            // holding only 3 is skipped; the matches take rows 0, 1 and so on in subPoints order.
            var vms = subPoints.Where(i => i.Value.Item1.GridEnums.Contains(mainValue));

            foreach (var vm in vms)
            {
                var bl = new PointCell(vm.Key, vm.Value.Item2.Title)
                {
                    Type = vm.Value.Item2.LabelType,
                    Row = row,
                    Column = 0,
                    Value = vm.Value.Item2.Title,
                    Remark = vm.Value.Item2.Remark
                };

                var bc = new PointCell(vm.Key, vm.Value.Item2.Title)
                {
                    Type = vm.Value.Item2.InputValueType,
                    Row = row,
                    Column = 1,
                    Value = vm.Value.Item2.Value,
                    Unit = vm.Value.Item2.Unit
                };

                row++;

                // A key left over from an earlier update is overwritten, so CellDict refers to the
                // newest cell object for that point.
                if (!cellDict.TryAdd($"lb_{vm.Key}", bl))
                {
                    cellDict[$"lb_{vm.Key}"] = bl;
                }

                if (!cellDict.TryAdd($"current_{vm.Key}", bc))
                {
                    cellDict[$"current_{vm.Key}"] = bc;
                }

                cells.Add(bl);
                cells.Add(bc);
            }
        }

        SubPointCells = cells;

        // A visible main point keeps the group shown even when no sub point matches.
        if (mainVisibility == false && !SubPointCells.Any())
        {
            Visibility = false;
        }
        else
        {
            Visibility = true;
        }
    }

    protected override void OnDispose(bool disposing)
    {
        if (disposing)
        {
            mainCell.PropertyChanged -= ValCell_PropertyChanged;
        }

        base.OnDispose(disposing);
    }
}

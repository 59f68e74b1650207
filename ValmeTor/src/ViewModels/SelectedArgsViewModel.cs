/*
 * Models selectable arguments grouped into tabs, with at most three checked across all tabs
 * together. Each argument holds a delegate that returns the current tabs, which its Checked setter
 * uses to count the checked items in every group before it allows a new check. It also takes
 * optional callbacks, one for a change that is applied and one for a check that is refused.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CoreLib.Wpf.Mvvm;
using ValmeTor.Models;

namespace ValmeTor.ViewModels;

internal class SelectedArgsTabViewModel : BaseViewModel
{
    public ObservableCollection<SelectedArgsViewModel> Items
    {
        get => items;
        set => SetProperty(ref items, value);
    }

    public bool IsSelected
    {
        get => isSelected;
        set => SetProperty(ref isSelected, value);
    }

    private ObservableCollection<SelectedArgsViewModel> items = new();
    private bool isSelected;
}

internal class SelectedArgsViewModel : BaseViewModel
{
    public SelectedArgsViewModel(string key, Func<Dictionary<string, SelectedArgsTabViewModel>> groupsFunc, Action<SelectedArgsViewModel>? onCheckedChanged = null, Action? onSelectedOverflow = null)
    {
        Key = key;
        this.groupsFunc = groupsFunc;
        this.onCheckedChanged = onCheckedChanged;
        this.onSelectedOverflow = onSelectedOverflow;
    }

    public string Key { get; }

    /// <summary>
    /// Joins the two titles with a hyphen; for example, GroupTitle "Pump" and Title "Speed" give
    /// "Pump-Speed".
    /// </summary>
    public string FullName => GroupTitle + "-" + Title;

    public string GroupTitle
    {
        get => groupTitle;
        set => SetProperty(ref groupTitle, value);
    }

    public string Title
    {
        get => title;
        set => SetProperty(ref title, value);
    }

    public bool Checked
    {
        get => @checked;
        set
        {
            if (value)
            {
                // With two items checked, a third check succeeds because the count is 2; a fourth
                // attempt sees a count of 3, calls onSelectedOverflow and leaves the value false.
                if (groupsFunc.Invoke().SelectMany(i => i.Value.Items).Count(i => i.Checked) < 3)
                {
                    SetProperty(ref @checked, value);

                    onCheckedChanged?.Invoke(this);
                }
                else
                {
                    onSelectedOverflow?.Invoke();
                }
            }
            else
            {
                // Unchecking has no limit, and onCheckedChanged runs even if the item was already
                // unchecked.
                SetProperty(ref @checked, value);

                onCheckedChanged?.Invoke(this);
            }
        }
    }

    public string Unit
    {
        get => unit;
        set => SetProperty(ref unit, value);
    }

    public string ValueFormat
    {
        get => valueFormat;
        set => SetProperty(ref valueFormat, value);
    }

    public Dictionary<string, ValueDescription>? Description { get; set; }

    public void UnCheck()
    {
        // Goes through the setter, so onCheckedChanged still fires.
        Checked = false;
    }

    private string title = null!;
    private string groupTitle = null!;
    private bool @checked;
    private string unit = null!;
    private string valueFormat = null!;
    /// <summary>
    /// Invoked on each check attempt, so the limit always counts the tabs as they stand at that
    /// moment.
    /// </summary>
    private Func<Dictionary<string, SelectedArgsTabViewModel>> groupsFunc;
    private readonly Action<SelectedArgsViewModel>? onCheckedChanged;
    private readonly Action? onSelectedOverflow;
}

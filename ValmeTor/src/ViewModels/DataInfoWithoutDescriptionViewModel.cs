/*
 * View models for a table of data points shown in a grid. GroupTablePointViewModel carries one
 * point's bilingual title, value and remark, along with its cell types, unit and optional async
 * value-changed, read and write handlers. GroupWithInputTableViewModel takes a keyed set of those
 * points and lays each one out as a row of PointCell objects, also indexing every cell by a
 * prefixed key. PointCell is the bindable grid cell, holding row, column, value, choices, flags
 * and a click command. Language-dependent text is resolved on every read by comparing the current
 * language to "zh-Hans", so bindings only update when change notifications are raised.
 */
using CoreLib.Wpf;
using CoreLib.Wpf.Domain;
using CoreLib.Wpf.Mvvm;
using CoreLib.Wpf.Mvvm.Models;
using ValmeTor.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace ValmeTor.ViewModels
{
    /// <summary>
    ///  表格点位ViewModel
    /// </summary>
    internal class GroupTablePointViewModel : BaseViewModel
    {
        /// <summary>
        /// Titles are fixed at construction; only the two value strings, the raw value and the
        /// enable flag are held in mutable fields.
        /// </summary>
        private readonly string title_Zh_Cn;
        private readonly string title_En;
        private string value_Zh_cn;
        private string value_En;
        /// <summary>
        /// Optional raw value; when it is non-null, Value2 shows it instead of the
        /// language-specific text.
        /// </summary>
        private object? value;
        private bool valueIsEnable = true;

        public GroupTablePointViewModel(string title_zh_cn, string title_en, string value_zh_cn, string value_en)
        {
            this.title_Zh_Cn = title_zh_cn;
            this.title_En = title_en;
            this.value_Zh_cn = value_zh_cn;
            this.value_En = value_en;
        }

        public GroupTablePointViewModel(string title_zh_cn, string title_en, string value_zh_cn, string value_en, object? value) : this(title_zh_cn, title_en, value_zh_cn, value_en)
        {
            this.value = value;
        }

        /// <summary>
        /// Any language other than "zh-Hans" falls back to the English title.
        /// </summary>
        public string Title => Application.Current.GetCurrentLang() == "zh-Hans" ? title_Zh_Cn : title_En;

        /// <summary>
        /// When ValueIsEnable is false the value is masked as "--" regardless of language.
        /// </summary>
        public string Value => ValueIsEnable ? (Application.Current.GetCurrentLang() == "zh-Hans" ? ValueZhCn : ValueEn) : "--";

        /// <summary>
        /// Value2 prefers the raw value: a bool becomes "1" for true or "0" for false, anything
        /// else its string form, and only a null raw value falls back to the language-specific
        /// text; disabled still gives "--".
        /// </summary>
        public string Value2 => ValueIsEnable ? (value != null ? (value is bool b ? $"{(b ? 1 : 0)}" : $"{value}") : (Application.Current.GetCurrentLang() == "zh-Hans" ? ValueZhCn : ValueEn)) : "--";

        /// <summary>
        /// Appends the unit in parentheses unless it is null, empty or the placeholder "--"; for
        /// example Title "Speed" with Unit "rpm" gives "Speed(rpm)", while Unit "--" gives just
        /// "Speed".
        /// </summary>
        public string TitleWithUnit => $"{Title}{(string.IsNullOrEmpty(Unit) ? string.Empty : (Unit == "--" ? string.Empty : "(" + Unit + ")"))}";

        /// <summary>
        /// The unit is appended without a separator, and a null Unit adds nothing.
        /// </summary>
        public string ValueWithUnit => $"{Value}{Unit}";

        public string ValueZhCn
        {
            get => value_Zh_cn;
            set
            {
                // Value and ValueWithUnit are derived from this field, so both are notified as
                // well.
                SetProperty(ref value_Zh_cn, value);
                RaisePropertyChanged(nameof(Value));
                RaisePropertyChanged(nameof(ValueWithUnit));
            }
        }

        public string ValueEn
        {
            get => value_En;
            set
            {
                SetProperty(ref value_En, value);
                RaisePropertyChanged(nameof(Value));
                RaisePropertyChanged(nameof(ValueWithUnit));
            }
        }

        /// <summary>
        /// Defaults to an empty array so readers never get null.
        /// </summary>
        public int[] GridEnums { get; init; } = Array.Empty<int>();

        public string? Unit { get; init; }

        public int LabelType { get; init; }

        public int InputValueType { get; init; }

        public int ReadButtonType { get; init; }

        public int WriteButtonType { get; init; }

        /// <summary>
        /// 表格值改变
        /// </summary>
        public Func<object, System.Threading.Tasks.Task>? OnValueChanged { get; init; }

        /// <summary>
        /// 读取点击
        /// </summary>
        public Func<object, System.Threading.Tasks.Task>? OnRead { get; init; }

        /// <summary>
        /// 下载点击
        /// </summary>
        public Func<object, System.Threading.Tasks.Task>? OnWrite { get; init; }

        public string? Bitmap { get; set; }

        public ComboxItemViewModel<string>[] ValueDescription { get; init; }

        public double VarOrder { get; set; }
        public bool Visibility { get; init; } = true;
        /// <summary>
        /// Toggling this re-notifies Value and ValueWithUnit because both switch to "--" while
        /// disabled.
        /// </summary>
        public bool ValueIsEnable { get => valueIsEnable; set { valueIsEnable = value; RaisePropertyChanged(nameof(Value)); RaisePropertyChanged(nameof(ValueWithUnit)); } }
        public string? RemarkZHCN { get; init; }
        public string? RemarkEN { get; init; }
        public string? Remark => Application.Current.GetCurrentLang() == "zh-Hans" ? RemarkZHCN : RemarkEN;

        /// <summary>
        /// On a language change, Title and Value are re-notified so bindings re-read the text for
        /// the new language.
        /// </summary>
        protected override void OnChangeLang(CoreLib.Events.SettingChangedEventArgs e)
        {
            RaisePropertyChanged(nameof(Title));
            RaisePropertyChanged(nameof(Value));
        }

        internal static int ConvertToType(CollectionPoint cp)
        {
            // A point with a description is classified as 400 before its data type is considered;
            // otherwise each listed data type maps to its own fixed code and every other type to
            // 0.
            if (cp.HasDescription()) return 400;
            return cp.DataType switch
            {
                DataType.DT_位 => 100,
                DataType.DT_16位时分 => 522,
                DataType.DT_48位时分秒 => 510,
                DataType.DT_48位年月日时分秒 => 500,
                _ => 0,
            };
        }
    }

    /// <summary>
    /// 表格分类ViewModel
    /// </summary>
    internal class GroupWithInputTableViewModel
    {
        /// <summary>
        /// 表格键-点位字段
        /// </summary>
        private Dictionary<string, PointCell> cellDict;

        /// <summary>
        /// Builds one row per point in dictionary enumeration order: label in column 0, input in
        /// column 1, unit in column 2, optional read and write buttons in columns 3 and 4, and an
        /// info cell in column 5.
        /// </summary>
        public GroupWithInputTableViewModel(string title, Dictionary<string, GroupTablePointViewModel> points, bool hasRW, bool firstRw = false)
        {
            this.Title = title;
            this.cellDict = new();

            var cells = new List<PointCell>();
            int i = 0;
            // The value cell starts as "False" when the point has no value description and
            // InputValueType is in 100..199, otherwise as empty; its choices are copied into new
            // combo items compared by Id string, and OnValueChanged, if present, becomes its click
            // command.
            foreach (var item in points)
            {
                // 名称
                var lb = new PointCell(item.Key, item.Value.Title) { Type = item.Value.LabelType, Row = i, Column = 0, Value = item.Value.Title, Remark = item.Value.Remark };
                // 值
                var tb = new PointCell(item.Key, item.Value.Title) { Type = item.Value.InputValueType, Row = i, Column = 1, Value = (item.Value.ValueDescription == null && (item.Value.InputValueType >= 100 && item.Value.InputValueType < 200)) ? "False" : "", ValueDescriptions = item.Value.ValueDescription == null ? null : new CoreLib.Wpf.ComponentModel.CacheableList<ComboxItemViewModel<string>>(item.Value.ValueDescription.Select(i => new ComboxItemViewModel<string>(i.Id.ToString(), i.CaptionZHCN, i.CaptionEn)).ToList(), new CoreLib.Wpf.ComponentModel.SimpleKeyIEqualityComparer<ComboxItemViewModel<string>, string>(i => i.Id)), ClickCommand = item.Value.OnValueChanged != null ? new AsyncAnotherCommandImplementation(item.Value.OnValueChanged) : null };
                // The unit cell shows the unit text, or an empty string when the point has none.
                var un = new PointCell(item.Key, item.Value.Title) { Row = i, Column = 2, Value = item.Value.Unit ?? "" };

                // Each cell is stored under a type prefix plus the point key, e.g. key "P1" gives
                // "lb_P1", "current_P1" and "unit_P1"; Dictionary.Add throws if a key repeats.
                this.cellDict.Add($"lb_{item.Key}", lb);
                this.cellDict.Add($"current_{item.Key}", tb);
                this.cellDict.Add($"unit_{item.Key}", un);

                cells.Add(lb);
                cells.Add(tb);
                cells.Add(un);

                // Per-row read and write buttons exist only when hasRW is set and firstRw is not;
                // with firstRw the table-level commands below are used instead.
                if (hasRW && !firstRw)
                {
                    var br = new PointCell(item.Key, item.Value.Title) { Type = item.Value.ReadButtonType, Row = i, Column = 3, Value = "res:Text_Read", ClickCommand = item.Value.OnRead != null ? new AsyncAnotherCommandImplementation(item.Value.OnRead) : null };
                    var bw = new PointCell(item.Key, item.Value.Title) { Type = item.Value.WriteButtonType, Row = i, Column = 4, Value = "res:Text_Write", ClickCommand = item.Value.OnWrite != null ? new AsyncAnotherCommandImplementation(item.Value.OnWrite) : null };
                    this.cellDict.Add($"br_{item.Key}", br);
                    this.cellDict.Add($"bw_{item.Key}", bw);
                    cells.Add(br);
                    cells.Add(bw);
                }
                // An info cell with type -6 is added to every row, whether or not it has
                // read/write buttons, and starts empty.
                PointCell info = new(item.Key, item.Value.Title) { Type = -6, Row = i, Column = 5, Value = string.Empty };
                cellDict.Add($"info_{item.Key}", info);
                cells.Add(info);
                // These are assigned on every iteration, so the table-level commands and
                // parameters end up holding the handlers and key of the last enumerated point.
                if (firstRw)
                {
                    ReadCommand = item.Value.OnRead != null ? new AsyncAnotherCommandImplementation(item.Value.OnRead) : null;
                    ReadCommandCommandParameter = item.Key;
                    WriteCommand = item.Value.OnWrite != null ? new AsyncAnotherCommandImplementation(item.Value.OnWrite) : null;
                    WriteCommandCommandParameter = item.Key;
                }
                i++;
            }
            this.PointCells = cells;
            this.RWOne = firstRw;
        }

        public string Title { get; set; }

        public bool RWOne { get; }

        public ICommand? ReadCommand { get; }
        public object ReadCommandCommandParameter { get; }
        public ICommand? WriteCommand { get; }
        public object WriteCommandCommandParameter { get; }

        public Dictionary<string, PointCell> CellDict { get => cellDict; }
        public List<PointCell> PointCells { get; }
    }

    /// <summary>
    /// A single grid cell; Key is fixed at construction, while row, column, value, choices and
    /// flags notify bindings when they change.
    /// </summary>
    internal class PointCell : BaseViewModel
    {
        private readonly string key;
        /// <summary>
        /// Cells show "--" until a value is assigned.
        /// </summary>
        private object? value = "--";
        private int row;
        private int column;
        private string? valueText;
        private object? valueRaw;
        private CoreLib.Wpf.ComponentModel.CacheableList<CoreLib.Wpf.Mvvm.Models.ComboxItemViewModel<string>>? valueDescriptions;
        private string unit;
        private bool visibility = true;
        private bool enable = true;
        private string? remark;

        public PointCell(string key, string name)
        {
            this.key = key;
            this.Name = name;
        }

        /// <summary>
        /// Cells that never set a type keep -1, as the unit cell built above does.
        /// </summary>
        public int Type { get; set; } = -1;
        internal string Key { get => key;  }
        internal string Name { get; set; }
        public int Row { get => row; set => SetProperty(ref row, value); }
        public int Column { get => column; set => SetProperty(ref column, value); }
        public object? Value
        {
            get => value;
            // The setter runs through Application.Current.Invoke; if the new value's string form
            // equals the Id of any description, ValueText is cleared to null before the value is
            // stored and ValueWithUnit is re-notified.
            set => Application.Current.Invoke(() =>
            {
                if (valueDescriptions != null)
                {
                    if (valueDescriptions.Count(i => i.Id.Equals($"{value}")) > 0)
                    {
                        ValueText = null;
                    }
                }
                SetProperty(ref this.value, value);
                RaisePropertyChanged(nameof(ValueWithUnit));
            });
        }
        public string? ValueText { get => valueText; set => SetProperty(ref valueText, value); }
        /// <summary>
        /// Plain field access without change notification.
        /// </summary>
        public object? ValueRaw { get => valueRaw; set => valueRaw = value; }
        public CoreLib.Wpf.ComponentModel.CacheableList<ComboxItemViewModel<string>>? ValueDescriptions { get => valueDescriptions; set => SetProperty(ref valueDescriptions, value); }
        public string Unit { get => unit; init { SetProperty(ref this.unit, value); RaisePropertyChanged(nameof(ValueWithUnit)); } }
        public string ValueWithUnit => $"{Value}{Unit}";
        public bool Visibility { get => visibility; set => SetProperty(ref visibility, value); }
        public bool Enable { get => enable; set => SetProperty(ref enable, value); }
        public string? Remark { get => remark; set => SetProperty(ref remark, value); }

        public ICommand? ClickCommand { get; init; }
    }
}

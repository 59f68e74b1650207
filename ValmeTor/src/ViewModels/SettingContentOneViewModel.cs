/*
 * Builds a station's settings page as a set of setting groups and lets the user export or import
 * their values as INI-formatted text files. Loaded calls Update, which rebuilds GroupTables
 * through GetDataGroup from the station's points. It then awaits each group's own view model in
 * turn. The constructor subscribes to three station events: a product change reloads the page, an
 * info change replaces the station and title, and a delete switches the launcher content. Export
 * and Import wrap their calls to the group view models between SuspendPool and ResumePool on the
 * station's communication config, and OnDispose releases the three subscriptions.
 */
using Autofac;
using CoreLib.Events;
using CoreLib.Exceptions;
using CoreLib.Wpf;
using CoreLib.Wpf.Controls;
using CoreLib.Wpf.Domain;
using ValmeTor.Abstractions;
using ValmeTor.Events;
using ValmeTor.Exceptions;
using ValmeTor.Internals;
using ValmeTor.Models;
using ValmeTor.Resources.Language;
using ValmeTor.ViewModels;
using ValmeTor.Views;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using MessagePipe;
using PeanutButter.INI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace ValmeTor.ViewModels
{
    internal class SettingContentOneViewModel : BaseContentViewModel
    {
        private string title = string.Empty;

        private readonly SimpleWindow ownerWin;
        /// <summary>
        /// Not readonly because OnStationInfoChangedSubscriber replaces it with a freshly fetched
        /// station. The event filters and Export/Import read the current object each time.
        /// </summary>
        private Station station;
        private readonly PointManager pointManager;
        private readonly IStationManager stationManager;
        private readonly ILogger logger;

        /// <summary>
        /// Keyed by the points' GroupName and replaced wholesale on each Update. Loaded,
        /// OnChangeLang, Export and Import all walk its values to reach the per-group view models.
        /// </summary>
        private Dictionary<string, SettingContentOneGroup> groupTables = new();
        /// <summary>
        /// Guards Update against re-entry. A call made while a rebuild is running returns at once
        /// and is not queued.
        /// </summary>
        private bool loading = false;
        /// <summary>
        /// Subscription handles returned by MessagePipe. They are disposed in OnDispose to stop
        /// event delivery to this instance.
        /// </summary>
        private IDisposable? onStationProductChanged;
        private IDisposable? stationInfoChangedSubscriber;
        private IDisposable? onStationDelete;

        /// <summary>
        /// The first five arguments are null-checked. The subscriptions start here, so events can
        /// arrive before Loaded has built any groups.
        /// </summary>
        public SettingContentOneViewModel(
            SimpleWindow ownerWin,
            Station station,
            PointManager pointManager,
            IStationManager stationManager,
            ILogger<SettingContentOneViewModel> logger,
            IAsyncSubscriber<StationProductChangedEventArgs> stationChangedSubscriber,
            IAsyncSubscriber<StationInfoChangedEventArgs> stationInfoChangedSubscriber,
            IAsyncSubscriber<StationDeleteEventArgs> stationDeleteSubscriber)
        {
            this.ownerWin = ownerWin ?? throw new ArgumentNullException(nameof(ownerWin));
            this.station = station ?? throw new ArgumentNullException(nameof(station));
            this.pointManager = pointManager ?? throw new ArgumentNullException(nameof(pointManager));
            this.stationManager = stationManager ?? throw new ArgumentNullException(nameof(stationManager));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));

            // Each handler compares the event's station id with this.station.Id, so events for
            // other stations are ignored.
            this.onStationProductChanged = stationChangedSubscriber.Subscribe(OnStationProductChanged);
            this.stationInfoChangedSubscriber = stationInfoChangedSubscriber.Subscribe(OnStationInfoChangedSubscriber);
            this.onStationDelete = stationDeleteSubscriber.Subscribe(OnStationDelete);
        }

        public string Title
        {
            get => this.title;
            set
            {
                SetProperty(ref this.title, value);
            }
        }

        public Dictionary<string, SettingContentOneGroup> GroupTables
        {
            get => this.groupTables;
            set
            {
                SetProperty(ref this.groupTables, value);
            }
        }

        /// <summary>
        /// Every read of the property builds a new command object around the private async method.
        /// </summary>
        public ICommand ExportCommand => new AsyncAnotherCommandImplementation(Export);

        public ICommand ImportCommand => new AsyncAnotherCommandImplementation(Import);

        /// <summary>
        /// Rebuilds the page: refreshes Title from the station, regenerates the group dictionary
        /// and marks one group selected.
        /// </summary>
        private void Update(object obj)
        {
            // The flag is reset in the finally block, so an exception from GetDataGroup does not
            // leave the page locked against later rebuilds.
            if (this.loading)
            {
                return;
            }

            try
            {
                this.loading = true;

                this.Title = this.station.Name;

                // GetDataGroup returns null when the station has no points. The page then shows an
                // empty dictionary instead of keeping the old groups.
                var tables = GetDataGroup() ?? new Dictionary<string, SettingContentOneGroup>();

                // GetDataGroup inserts groups sorted by GroupOrder, so the first entry enumerated
                // becomes the selected group after each rebuild.
                if (tables.Any())
                {
                    tables.First().Value.IsSelected = true;
                }

                // Assigning through the property lets SetProperty raise the change notification
                // for the bound view.
                this.GroupTables = tables;
            }
            finally
            {
                this.loading = false;
            }
        }

        /// <summary>
        /// Runs the whole reload, including each group's Loaded, on the thread pool. The returned
        /// ValueTask completes when that reload finishes.
        /// </summary>
        private ValueTask OnStationProductChanged(StationProductChangedEventArgs message, CancellationToken token)
        {
            if (message.StationId == this.station.Id)
            {
                return new ValueTask(Task.Run(async () => await this.Loaded()));
            }
            return ValueTask.CompletedTask;
        }

        private ValueTask OnStationInfoChangedSubscriber(StationInfoChangedEventArgs message, CancellationToken token)
        {
            // Events without an UpdateStation value are ignored. Only an event for this station
            // triggers the refetch.
            if (message.UpdateStation.HasValue && message.UpdateStation == this.station.Id)
            {
                return new ValueTask(Task.Run(async () =>
                {
                    // The station is re-read from the manager and swapped in, so later exports,
                    // imports and group rebuilds use the updated object and name.
                    var station = await this.stationManager.GetStation(this.station.Id);
                    this.station = station;
                    this.Title = station.Name;
                }));
            }

            return ValueTask.CompletedTask;
        }

        /// <summary>
        /// On deletion of this station, the owner window's DataContext is read through
        /// Application.Current.Invoke and cast to LauncherViewModel. The cast throws if the window
        /// holds a different context. The launcher is then told to switch content.
        /// </summary>
        private ValueTask OnStationDelete(StationDeleteEventArgs message, CancellationToken token)
        {
            if (message.StationId == this.station.Id)
            {
                return new ValueTask(Task.Run(async () =>
                {
                    var lavm = Application.Current.Invoke(() => (LauncherViewModel)this.ownerWin.DataContext);
                    await lavm.SwitchContent("h");
                }));
            }
            return ValueTask.CompletedTask;
        }

        /// <summary>
        /// Runs inside a non-cancelable progress dialog. It asks for a target file, then writes a
        /// language entry and every exportable group's values into one INI file.
        /// </summary>
        private async Task Export(object obj)
        {
            // Set when the user dismisses the save dialog, so the success callback can skip the
            // message.
            var canceled = false;
            await Application.Current.ShowProgressDialogTask(async (ph) =>
            {
                var stationId = this.station.Id;

                // The dialog is created through Application.Current.Invoke, the same way every
                // dialog and control in this class is created.
                var (dialogResult, file) = Application.Current.Invoke(() =>
                {
                    var dig = new SaveFileDialog()
                    {
                        Filter = "txt (*.txt)|*.txt",
                        FileName = Resources.Language.Resources.Text_Parameter_Setting + " " + DateTime.Now.ToString(Resources.Language.Resources.Format_Date_History)
                    };
                    return (dig.ShowDialog(), dig.FileName);
                });
                // ShowDialog returns a nullable bool. Only true proceeds; false or null both count
                // as canceled.
                if (dialogResult == true)
                {
                    var inis = new INIFile()
                    {
                        WrapValueInQuotes = false,
                        DefaultEncoding = Encoding.UTF8,
                    };
                    // Records the UI language so Import can choose section names. For example,
                    // "en" is written as En, while "zh-Hans" and any other culture are written as
                    // Cn.
                    inis.SetValue("InstallSetup", "language", Application.Current.GetCurrentLang() switch
                    {
                        "zh-Hans" => "Cn",
                        "en" => "En",
                        _ => "Cn",
                    });
                    // When no group view model supports export, the file is not written at all.
                    // The success message still appears because canceled stays false.
                    if (this.groupTables.Values.Any(i => i.ViewModel is IExportSettingContentViewModel))
                    {
                        try
                        {
                            // The pool is suspended before any group reads its values. The finally
                            // block resumes it even if an export or the file write throws.
                            await this.stationManager.SuspendPool(station.CommConfig.Value, false);
                            foreach (var group in this.groupTables)
                            {
                                if (group.Value.ViewModel is IExportSettingContentViewModel eivm)
                                {
                                    var exports = await eivm.Export();
                                    foreach ((string groupName, string name, string key, string value) in exports)
                                    {
                                        // The section is the dictionary key. Each entry is named
                                        // groupName*name, and its value is key and value joined
                                        // with no separator; for example ("G","N","k","v") becomes
                                        // G*N=kv. Import, by contrast, looks sections up by the
                                        // group's localized name.
                                        inis.SetValue(group.Key, groupName + "*" + name, key + value);
                                    }
                                }
                            }
                            // Writes the whole INI text at once, replacing any existing file, and
                            // only after every group has exported.
                            await File.WriteAllTextAsync(file, inis.ToString());
                        }
                        finally
                        {
                            this.stationManager.ResumePool(station.CommConfig.Value);
                        }
                    }
                }
                else
                {
                    canceled = true;
                }
            },
            () => Task.FromResult(true),
            exFormatter: (ex) => ExceptionsHelper.GetFriendlyError(ex),
            exHandler: (ex, err) => this.logger.LogError(ex, err),
            success: () =>
            {
                // Runs after the body finishes without error. The canceled flag keeps a dismissed
                // file dialog from being reported as success.
                if (!canceled)
                {
                    Application.Current.ShowWindowsMessageBox(this.ownerWin, Resources.Language.Resources.Msg_Success);
                }
            },
            cancelable: false);
        }

        /// <summary>
        /// Mirrors Export. It reads an INI file, picks the section name per group from the file's
        /// recorded language and passes each found section to that group's import view model.
        /// </summary>
        private async Task Import(object obj)
        {
            var canceled = false;
            await Application.Current.ShowProgressDialogTask(async (ph) =>
            {
                var stationId = this.station.Id;

                var (dialogResult, file) = Application.Current.Invoke(() =>
                {
                    var dig = new OpenFileDialog()
                    {
                        Filter = "txt (*.txt)|*.txt"
                    };
                    return (dig.ShowDialog(), dig.FileName);
                });
                if (dialogResult == true)
                {
                    var inis = new INIFile()
                    {
                        WrapValueInQuotes = false,
                        DefaultEncoding = Encoding.UTF8,
                    };
                    // The whole file is parsed before any group is touched, so a read failure
                    // changes nothing.
                    inis.Parse(await File.ReadAllTextAsync(file));
                    // Maps the recorded language back to a culture. For example, En gives "en"; a
                    // missing entry (default null) or any other value gives "zh-Hans".
                    var lang = inis.GetValue("InstallSetup", "language", null) switch
                    {
                        "Cn" => "zh-Hans",
                        "En" => "en",
                        _ => "zh-Hans",
                    };
                    if (this.groupTables.Values.Any(i => i.ViewModel is IImportSettingContentViewModel))
                    {
                        try
                        {
                            await this.stationManager.SuspendPool(station.CommConfig.Value, false);
                            foreach (var group in this.groupTables)
                            {
                                try
                                {
                                    if (group.Value.ViewModel is IImportSettingContentViewModel iivm)
                                    {
                                        // Sections are matched by the group's localized name for
                                        // the file's language, not by the dictionary key.
                                        var gname = lang switch
                                        {
                                            "zh-Hans" => group.Value.NameZHCN,
                                            "en" => group.Value.NameEN,
                                            _ => group.Value.NameZHCN,
                                        };

                                        // Groups whose section is missing from the file are
                                        // skipped and keep their current values.
                                        if (inis.HasSection(gname))
                                        {
                                            // Only the text before the first '*' is kept as the
                                            // key; for example, "A*Volt" becomes "A". Two entries
                                            // in a section with the same prefix make ToDictionary
                                            // throw ArgumentException.
                                            var values = inis.GetSection(gname).ToDictionary(i => i.Key.Split('*').First(), i => i.Value);

                                            await iivm.Import(lang, values);
                                        }
                                    }
                                }
                                catch (VerifyException ve)
                                {
                                    // Adds the group key and the failing item's name to the
                                    // message; for example, group "Bat", Name "V" and message
                                    // "bad" give "Bat->V bad". The throw ends the loop, and groups
                                    // imported earlier keep their new values.
                                    throw new VerifyException($"{group.Key}->{ve.Name} {ve.Message}");
                                }
                            }
                        }
                        finally
                        {
                            // The pool is resumed whether the import completed or stopped on a
                            // failing group.
                            this.stationManager.ResumePool(station.CommConfig.Value);
                        }
                    }
                }
                else
                {
                    canceled = true;
                }
            },
            () => Task.FromResult(true),
            exFormatter: (ex) => ExceptionsHelper.GetFriendlyError(ex),
            exHandler: (ex, err) => this.logger.LogError(ex, err),
            success: () =>
            {
                if (!canceled)
                {
                    Application.Current.ShowWindowsMessageBox(this.ownerWin, Resources.Language.Resources.Msg_Success);
                }
            },
            cancelable: false);
        }

        /// <summary>
        /// The rebuild runs first, so the loop awaits the Loaded of the newly created group view
        /// models one after another. If Update skipped because a rebuild was in progress, the loop
        /// walks the current groups.
        /// </summary>
        internal override async Task Loaded()
        {
            this.Update(null);
            foreach (var item in this.groupTables.Values)
            {
                await item.ViewModel.Loaded();
            }
        }

        /// <summary>
        /// Turns the station's points into an ordered dictionary of group name to view/view-model
        /// pair. It returns null when the manager has no points for the station.
        /// </summary>
        private Dictionary<string, SettingContentOneGroup>? GetDataGroup()
        {
            if (this.pointManager.TryGetPoints2(this.station.Id, out var genPoints, out var pldPoints, out var actPoints, out var gridPoints, out var batPoints))
            {
                // Action points only need GroupDisplay; the write-role and Info-type filters below
                // do not apply to them.
                var groupedActPoints = actPoints.Where(i => i.GroupDisplay).GroupBy(i => i.GroupName);

                // genPoints, pldPoints and batPoints must be writable, not of type Info and marked
                // GroupDisplay. They are then grouped by GroupName.
                var selectGroups =
                    genPoints.Cast<CollectionPoint>()
                .Concat(pldPoints.Cast<CollectionPoint>())
                .Concat(batPoints.Cast<CollectionPoint>())
                .Where(i => i.RWRole.HasFlag(RWRole.Write))
                .Where(i => i.Type != PointType.Info)
                .Where(i => i.GroupDisplay)

                .GroupBy(i => i.GroupName)
                .Concat(groupedActPoints)
                .Where(i => i.Count() > 0)
                .Where(i => i.Count(j => (j as CollectionPoint2)?.PlatformDisplayConfig ?? true) > 0)
                .OrderBy(i => i.First().GroupOrder)
                .ToDictionary(i => i.Key, i =>
                {
                    var type = i.First().Type;
                    var group = i.First().GroupName;
                    var bitmap = i.First().GroupBitmap;
                    // Each branch resolves a view and view model through
                    // Application.Current.Invoke, passing the owner window, the station and the
                    // group name as Autofac named parameters.
                    switch (type)
                    {
                        case PointType.General:
                            {
                                (var view, var vm) = Application.Current.Invoke(() => Application.Current.CreateControlAndVM<SettingGroupConetntView, SettingGroupConetntViewModel>(options: new NamedParameter[]
                                    {
                                   new NamedParameter("ownerWin", this.ownerWin),
                                   new NamedParameter("station", this.station),
                                   new NamedParameter("group", group)
                                    }));
                                return new SettingContentOneGroup(view, vm, i.First().GroupZHCH, i.First().GroupEN)
                                {
                                    GroupBitmap = bitmap,
                                };
                            }
                        case PointType.Battery:
                            SimpleUserControl view2;
                            ISettingContentViewModel vm2;
                            // The first point is cast to BatteryCollectionPoint, which throws if
                            // it is another type. Each listed BatteryMode selects its own numbered
                            // view pair, and any unlisted mode uses the 0 variant.
                            switch (((BatteryCollectionPoint)i.First()).BatteryMode)
                            {
                                case BatteryMode.电压等级只读电池类型可写处理机制:
                                    (view2, vm2) = Application.Current.Invoke(() => Application.Current.CreateControlAndVM<BatterySettingContent1View, BatterySettingContent1ViewModel>(options: new NamedParameter[]
                                        {
                                      new NamedParameter("ownerWin", this.ownerWin),
                                      new NamedParameter("station", this.station),
                                      new NamedParameter("group", group),
                                        }));
                                    break;
                                case BatteryMode.不支持锂电类型无默认值标准处理机制:
                                    (view2, vm2) = Application.Current.Invoke(() => Application.Current.CreateControlAndVM<BatterySettingContent2View, BatterySettingContent2ViewModel>(options: new NamedParameter[]
                                    {
                                      new NamedParameter("ownerWin", this.ownerWin),
                                      new NamedParameter("station", this.station),
                                      new NamedParameter("group", group),
                                    }));
                                    break;
                                case BatteryMode.不支持锂电类型有默认值标准处理机制:
                                    (view2, vm2) = Application.Current.Invoke(() => Application.Current.CreateControlAndVM<BatterySettingContent3View, BatterySettingContent3ViewModel>(options: new NamedParameter[]
                                    {
                                      new NamedParameter("ownerWin", this.ownerWin),
                                      new NamedParameter("station", this.station),
                                      new NamedParameter("group", group),
                                    }));
                                    break;
                                case BatteryMode.支持锂电类型无默认值标准处理机制:
                                    (view2, vm2) = Application.Current.Invoke(() => Application.Current.CreateControlAndVM<BatterySettingContent4View, BatterySettingContent4ViewModel>(options: new NamedParameter[]
                                    {
                                      new NamedParameter("ownerWin", this.ownerWin),
                                      new NamedParameter("station", this.station),
                                      new NamedParameter("group", group),
                                    }));
                                    break;
                                case BatteryMode.支持锂电类型有默认值标准处理机制_协议不支持:
                                    (view2, vm2) = Application.Current.Invoke(() => Application.Current.CreateControlAndVM<BatterySettingContent5View, BatterySettingContent5ViewModel>(options: new NamedParameter[]
                                    {
                                      new NamedParameter("ownerWin", this.ownerWin),
                                      new NamedParameter("station", this.station),
                                      new NamedParameter("group", group),
                                    }));
                                    break;
                                case BatteryMode.支持锂电类型有默认值标准处理机制_协议支持:
                                    (view2, vm2) = Application.Current.Invoke(() => Application.Current.CreateControlAndVM<BatterySettingContent6View, BatterySettingContent6ViewModel>(options: new NamedParameter[]
                                    {
                                      new NamedParameter("ownerWin", this.ownerWin),
                                      new NamedParameter("station", this.station),
                                      new NamedParameter("group", group),
                                    }));
                                    break;
                                case BatteryMode.无额定电压等级无默认值处理机制:
                                    (view2, vm2) = Application.Current.Invoke(() => Application.Current.CreateControlAndVM<BatterySettingContent7View, BatterySettingContent7ViewModel>(options: new NamedParameter[]
                                    {
                                      new NamedParameter("ownerWin", this.ownerWin),
                                      new NamedParameter("station", this.station),
                                      new NamedParameter("group", group),
                                    }));
                                    break;
                                default:
                                    (view2, vm2) = Application.Current.Invoke(() => Application.Current.CreateControlAndVM<BatterySettingContent0View, BatterySettingContent0ViewModel>(options: new NamedParameter[]
                                    {
                                      new NamedParameter("ownerWin", this.ownerWin),
                                      new NamedParameter("station", this.station),
                                      new NamedParameter("group", group),
                                    }));
                                    break;
                            }
                            return new SettingContentOneGroup(view2, vm2, i.First().GroupZHCH, i.First().GroupEN)
                            {
                                GroupBitmap = bitmap,
                            };
                        case PointType.MultiPointDelivery:
                            {
                                (var view, var vm) = Application.Current.Invoke(() => Application.Current.CreateControlAndVM<MultiPointSettingContentView, MultiPointSettingContentViewModel>(options: new NamedParameter[]
                                {
                                   new NamedParameter("ownerWin", this.ownerWin),
                                   new NamedParameter("station", this.station),
                                   new NamedParameter("group", group)
                                }));
                                return new SettingContentOneGroup(view, vm, i.First().GroupZHCH, i.First().GroupEN)
                                {
                                    GroupBitmap = bitmap,
                                };
                            }
                        case PointType.Playload:
                            {
                                (var view, var vm) = Application.Current.Invoke(() => Application.Current.CreateControlAndVM<SettingPayloadsGroupConetntView, SettingPayloadsGroupConetntViewModel>(options: new NamedParameter[]
                                    {
                                   new NamedParameter("ownerWin", this.ownerWin),
                                   new NamedParameter("station", this.station),
                                   new NamedParameter("group", group)
                                    }));
                                return new SettingContentOneGroup(view, vm, i.First().GroupZHCH, i.First().GroupEN)
                                {
                                    GroupBitmap = bitmap,
                                };
                            }
                        case PointType.Action:
                            {
                                (var view, var vm) = Application.Current.Invoke(() => Application.Current.CreateControlAndVM<SettingActionGroupConetntView, SettingActionGroupConetntViewModel>(options: new NamedParameter[]
                                    {
                                   new NamedParameter("ownerWin", this.ownerWin),
                                   new NamedParameter("station", this.station),
                                   new NamedParameter("group", group)
                                    }));
                                return new SettingContentOneGroup(view, vm, i.First().GroupZHCH, i.First().GroupEN)
                                {
                                    GroupBitmap = bitmap,
                                };
                            }
                        // An unhandled point type aborts the whole ToDictionary, so Update
                        // propagates the exception and builds no groups.
                        default:
                            throw new NotSupportedException();
                    }
                });
                return selectGroups;
            }
            // A station without points only logs a warning here; Update then shows an empty group
            // list.
            logger.LogWarning("Station<{station}> do not has points.", station.Name);

            return null;
        }

        /// <summary>
        /// Rebuilds the groups so their titles follow the new language, then blocks on each group's
        /// Loaded in turn instead of awaiting it.
        /// </summary>
        protected override void OnChangeLang(SettingChangedEventArgs e)
        {
            this.Update(null);
            foreach (var item in this.groupTables.Values)
            {
                item.ViewModel.Loaded().GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// Disposing the three subscriptions stops the event handlers from reloading or switching
        /// content after this view model is gone.
        /// </summary>
        protected override void OnDispose(bool disposing)
        {
            if (disposing)
            {
                this.onStationProductChanged?.Dispose();
                this.onStationDelete?.Dispose();
                this.stationInfoChangedSubscriber?.Dispose();
            }
        }
    }
}

/*
 * Reads a station's device history records, shows them one page at a time in a DataTable, and
 * exports the cached records to an Excel file. Loaded and Update fill HistoryHeaderTypes from the
 * station's HistoryHeader, which comes from pointManager.TryGetPoints3. Choosing a type through
 * HeaderSelection drops any cached records and builds the list of checkable columns. Query
 * suspends the station's communication pool, reads the records into cacheDatas and shows page one
 * through LoadByPage, while Export writes the same cache using the enabled column ids. Station
 * events refresh the view, reload the station or switch the host content, and OnDispose releases
 * their subscriptions.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using Autofac;
using CoreLib;
using CoreLib.Events;
using CoreLib.Exceptions;
using CoreLib.Utils;
using CoreLib.Wpf;
using CoreLib.Wpf.Controls;
using CoreLib.Wpf.Controls.Pager;
using CoreLib.Wpf.Domain;
using CoreLib.Wpf.Mvvm.Models;
using CoreLib.Wpf.Mvvm.ViewModels;
using ValmeTor.Abstractions;
using ValmeTor.Exceptions;
using ValmeTor.Internals;
using ValmeTor.Models;
using ValmeTor.Resources.Language;
using ValmeTor.Views.Controls;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using System.Data;
using MessagePipe;
using ValmeTor.Events;
using System.Collections.Concurrent;

namespace ValmeTor.ViewModels
{
    internal class DeviceHistoryExportViewModel : BaseContentViewModel
    {
        private readonly SimpleWindow ownerWin;
        /// <summary>
        /// Not readonly because OnStationInfoChangedSubscriber replaces it from a thread-pool task.
        /// Later reads pick up the refreshed Station.
        /// </summary>
        private Station station;
        private readonly PointManager pointManager;
        private readonly IStationManager stationManager;
        private readonly ILogger logger;

        /// <summary>
        /// Subscription handles created in the constructor and disposed in OnDispose.
        /// </summary>
        private IDisposable onStationProductChanged;
        private IDisposable stationInfoChangedSubscriber;
        private IDisposable onStationDelete;

        /// <summary>
        /// Re-entrancy guard: while LoadHeaders runs, a nested Update call returns at once.
        /// </summary>
        private bool loading;
        private bool selectHeadersOpened;
        private ObservableCollection<ComboxItemViewModel<int>> historyHeaderTypes = [];
        /// <summary>
        /// Index into HistoryHeaderTypes. Every user of it first checks that it has a value and
        /// lies within 0..Count-1, or relies on Query's validation having done so.
        /// </summary>
        private int? selectedHistoryHeaderTypeIndex;
        /// <summary>
        /// The first entry has Id -1 and acts as "select all". Every other entry's Id is its
        /// position in HistoryHeader.GetList(type), and that position doubles as the record
        /// dictionary key.
        /// </summary>
        private ObservableCollection<HistoryHeaderRecordVm> selectedHistoryHeaders = [];
        /// <summary>
        /// One dictionary per record, keyed by column position. It stays null until Query
        /// completes, and ClearData sets it back to null whenever the header type changes.
        /// </summary>
        private List<Dictionary<int, object>>? cacheDatas;
        private DataTable datas = new();
        /// <summary>
        /// Shows 50 rows per page. Page requests come back through LoadPageCommand, which the
        /// constructor wires to Pager.
        /// </summary>
        public PagerViewMode Pager { get; } = new PagerViewMode(10)
        {
            PageSize = 50
        };

        public DeviceHistoryExportViewModel(SimpleWindow ownerWin,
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

            onStationProductChanged = stationChangedSubscriber.Subscribe(OnStationProductChanged);
            this.stationInfoChangedSubscriber = stationInfoChangedSubscriber.Subscribe(OnStationInfoChangedSubscriber);
            onStationDelete = stationDeleteSubscriber.Subscribe(OnStationDelete);
            // Lets the pager request a page. LoadPage handles the request and marks it as handled.
            Pager.LoadPageCommand = LoadPageCommand;
        }

        public int? SelectedHistoryHeaderTypeIndex
        {
            get => selectedHistoryHeaderTypeIndex;
            set => SetProperty(ref selectedHistoryHeaderTypeIndex, value);
        }

        public ObservableCollection<ComboxItemViewModel<int>> HistoryHeaderTypes
        {
            get => historyHeaderTypes;
            set => SetProperty(ref historyHeaderTypes, value);
        }

        /// <summary>
        /// Like the other command properties, this builds a new command object on every get.
        /// </summary>
        public ICommand HeaderSelectionChangedCommand => new AnotherCommandImplementation(HeaderSelection);

        public bool SelectHeadersOpened
        {
            get => selectHeadersOpened;
            set => SetProperty(ref selectHeadersOpened, value);
        }

        public ObservableCollection<HistoryHeaderRecordVm> SelectedHistoryHeaders
        {
            get => selectedHistoryHeaders;
            set => SetProperty(ref selectedHistoryHeaders, value);
        }

        public ICommand SelectHeadersClosedCommand => new AnotherCommandImplementation(SelectHeadersClosed);

        public DataTable Datas
        {
            get => datas;
            set => SetProperty(ref datas, value);
        }

        public ICommand LoadPageCommand => new AnotherCommandImplementation(LoadPage);

        public ICommand SelectHeadersCommand => new AnotherCommandImplementation(SelectHeaders);
        public ICommand QueryCommand => new AsyncAnotherCommandImplementation(Query);
        public ICommand ExportCommand => new AsyncAnotherCommandImplementation(Export);

        /// <summary>
        /// Rebuilds the header type list. The finally block clears the guard even if LoadHeaders
        /// throws.
        /// </summary>
        private void Update(object? obj)
        {
            if (loading)
                return;
            try
            {
                loading = true;
                LoadHeaders();
            }
            finally
            {
                loading = false;
            }
        }

        private ValueTask OnStationProductChanged(StationProductChangedEventArgs message, CancellationToken token)
        {
            // Events for other stations are ignored. The work is queued to the UI thread through
            // the dispatcher.
            if (message.StationId == station.Id)
                return new ValueTask(Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // Update rebuilds the lists first; the pager is reset after that.
                    Update(null);
                    Pager.Reset();
                }).Task);

            return ValueTask.CompletedTask;
        }

        private ValueTask OnStationInfoChangedSubscriber(StationInfoChangedEventArgs message, CancellationToken token)
        {
            // UpdateStation is nullable. Only a change to this view's station triggers a reload.
            if (message.UpdateStation != null && message.UpdateStation == station.Id)
            {
                // The awaited GetStation result replaces the field off the UI thread. The returned
                // ValueTask completes once the assignment is done.
                return new ValueTask(Task.Run(async () => station = await stationManager.GetStation(station.Id)));
            }

            return ValueTask.CompletedTask;
        }

        private ValueTask OnStationDelete(StationDeleteEventArgs message, CancellationToken token)
        {
            if (message.StationId == station.Id)
            {
                return new ValueTask(Task.Run(async () =>
                {
                    // DataContext is read on the UI thread through Invoke, and the cast assumes
                    // the owner window hosts a LauncherViewModel.
                    var host =
                        (LauncherViewModel)Application.Current.Invoke(() => ownerWin.DataContext);
                    await host.SwitchContent("h");
                }));
            }

            return ValueTask.CompletedTask;
        }

        /// <summary>
        /// Arguments that are not LoadPageEventArgs are ignored. Setting Handled tells the pager
        /// the page was loaded here.
        /// </summary>
        private void LoadPage(object? obj)
        {
            if (obj is not LoadPageEventArgs e)
                return;

            LoadByPage(e.PageIndex, e.PageSize);

            e.Handled = true;
        }

        private void SelectHeaders(object? obj)
        {
            SelectHeadersOpened = true;
        }

        /// <summary>
        /// Shows a progress dialog built from callbacks: a dialog factory resolved from the
        /// container, the read work, a precondition check run as the third argument, an
        /// exception-to-message mapper and an error logger.
        /// </summary>
        private async Task Query(object? obj)
        {
            await Application.Current.ShowCustomHostDialogTask<DeviceHistoryExportProgressDialog>((i, m) =>
            {
                return GlobalHelperCore<BaseGlobalHelperExtraObject>.Default.ExtraObject.ContainerHost.Resolve<DeviceHistoryExportProgressDialog>(new NamedParameter("isIndeterminate", i), new NamedParameter("maximum", m));
            }, async (pd, ph) =>
            {
                var token = pd.GetCancellationToken();
                // Cancelling during this delay throws OperationCanceledException, which the mapper
                // below turns into the timeout-and-retry message.
                await Task.Delay(1000, token);

                var id = station.Id;
                if (!pointManager.TryGetPoints3(id, out _, out _, out _, out _, out _, out HistoryHeader header))
                {
                    logger.LogWarning("Station<{station}> do not has history header.", station.Name);
                    return;
                }

                // The precondition callback has already checked that the index is in range.
                var item = HistoryHeaderTypes[selectedHistoryHeaderTypeIndex!.Value];
                var type = (HistoryHeaderType)item.Id;
                var headers = selectedHistoryHeaders.Where(static i => i.Id >= 0 && i.Enable).Select(static i => i).ToArray();

                var source = header.GetList(type);

                try
                {
                    // Communication is paused for the whole read. The finally block resumes it on
                    // success, failure or cancellation.
                    await stationManager.SuspendPool(station.CommConfig.Value, false, token);

                    // ReadDeviceHistoryRecord sets the total record count here before the full
                    // read ends. Registering on the token cancels it, so the await below cannot
                    // hang after cancellation.
                    var totalWaiter = new TaskCompletionSource<int>();
                    token.Register(() =>
                    {
                        totalWaiter.TrySetCanceled();
                    });
                    /*
                     * Interval to avoid totalWaiter not completed.
                     * task execute first then count need waut, task will finish in timeout 
                     */
                    var task = stationManager.ReadDeviceHistoryRecord(id, type, source, totalWaiter, token)
                        .OkError(static t => t,
                        e =>
                        {
                            totalWaiter.TrySetException(e);
                            throw e;
                        });

                    var count = await totalWaiter.Task;
                    // Allows 100 ms per record. For example, 300 records put the estimated finish
                    // 30 seconds after now, formatted with the resource date-time pattern.
                    pd.EstimatedCompletionTime = (DateTime.Now + TimeSpan.FromMilliseconds(count * 100)).ToString(Resources.Language.Resources.Format_DateTime) ?? "";

                    // The read returns both records and an error. Whatever records arrived are
                    // cached and shown before the error is rethrown.
                    var (datas, error) = await task;
                    this.cacheDatas = datas;

                    // The pager total is set on the UI thread before page one is built from the
                    // new cache.
                    Application.Current.Invoke(() =>
                    {
                        Pager.Reset();
                        Pager.TotalCount = cacheDatas.Count;
                    }, System.Windows.Threading.DispatcherPriority.Normal);

                    LoadByPage(1, Pager.PageSize);

                    if (error != null)
                        throw error;

                    // An empty result raises a VerifyException. The mapper shows its message as
                    // is, without the retry text.
                    if (!datas.Any())
                        throw new VerifyException(Resources.Language.Resources.Err_Export_Data_Null);
                }
                finally
                {
                    stationManager.ResumePool(station.CommConfig.Value);
                }
            }, () =>
            {
                // Precondition: the station must allow communication, a header type must be
                // selected within range, and at least one header entry must be enabled.
                if (!station.AllowComm)
                    throw new Exception("Communication is not allowed at the station.");
                if (HistoryHeaderTypes.Any() && selectedHistoryHeaderTypeIndex.HasValue && selectedHistoryHeaderTypeIndex >= 0 && HistoryHeaderTypes.Count - 1 >= selectedHistoryHeaderTypeIndex)
                {
                    if (selectedHistoryHeaders.Count(static i => i.Enable) > 0)
                        return Task.FromResult(true);
                }

                throw new VerifyException(Resources.Language.Resources.Text_Read_Device_History_Not_Selected);
            },
            null, null,
            ex => ex switch
            {
                OperationCanceledException => (string.Format("{0}{1}", Resources.Language.Resources.Text_Read_Device_History_Failed_Timeout, Resources.Language.Resources.Text_Retry), true),
                VerifyException => (ex.Message, false),
                _ => (string.Format("{0}{1}", Resources.Language.Resources.Text_Read_Device_History_Failed, Resources.Language.Resources.Text_Retry), true)
            }, (ex, err) =>
            {
                logger.LogError(ex, err);
            }, success: () =>
            {
            });
        }

        /// <summary>
        /// Exports the cached records of the last Query. The type and columns used are the ones
        /// selected at export time.
        /// </summary>
        private async Task Export(object? obj)
        {
            // Set when the save dialog is dismissed, so the success message is skipped while the
            // dialog still completes normally.
            var canceled = false;

            await Application.Current.ShowProgressDialogTask((ph) =>
            {
                var id = station.Id;
                if (!pointManager.TryGetPoints3(id, out _, out _, out _, out _, out _, out HistoryHeader header))
                {
                    logger.LogWarning("Station<{station}> do not has history header.", station.Name);
                    return Task.CompletedTask;
                }

                // Query's validation is not repeated here, so the type index must already be
                // valid.
                var type = (HistoryHeaderType)HistoryHeaderTypes[selectedHistoryHeaderTypeIndex!.Value].Id;
                var headerIds = selectedHistoryHeaders.Where(static i => i.Id >= 0 && i.Enable).Select(static i => i.Id).ToArray();
                var source = header.GetList(type).ToList();

                // The save dialog runs on the UI thread. ShowDialog returns bool?, and
                // GetValueOrDefault treats both null and false as a cancel.
                var (bl, path) = Application.Current.Invoke(() =>
                {
                    var dialog = new SaveFileDialog
                    {
                        Filter = @"Microsoft Excel (*.xlsx;*.xls)|*.xlsx;*.xls",
                        FileName = station.Name + "_" + DateTime.Now.ToString(Resources.Language.Resources.Format_Date_History)
                    };
                    return (dialog.ShowDialog(), dialog.FileName);
                });

                if (bl.GetValueOrDefault())
                {
                    // headerIds are column positions, matching the keys in each cached dictionary.
                    stationManager.ExportArchiveData3(path, cacheDatas!, source, headerIds);
                }
                else
                {
                    canceled = true;
                }

                return Task.CompletedTask;
            }, () =>
            {
                // Precondition: a Query must have produced at least one record.
                if (cacheDatas == null || !cacheDatas.Any())
                {
                    throw new VerifyException(Resources.Language.Resources.Text_Read_Device_History_Not_Den);
                }
                return Task.FromResult(true);
            },
            null, null,
            (ex) => ex.GetFriendlyError(),
            (ex, err) =>
            {
                logger.LogError(ex, err);
            }, success: () =>
            {
                if (!canceled)
                {
                    Application.Current.ShowWindowsMessageBox(ownerWin, Resources.Language.Resources.Msg_Success);
                }
            }, cancelable: false);
        }

        /// <summary>
        /// A new type has different columns, so cached records are discarded before the header list
        /// is rebuilt. An invalid selection leaves an empty header list.
        /// </summary>
        private void HeaderSelection(object? obj)
        {
            ClearData();

            if (HistoryHeaderTypes.Any() && selectedHistoryHeaderTypeIndex.HasValue && selectedHistoryHeaderTypeIndex >= 0 && HistoryHeaderTypes.Count - 1 >= selectedHistoryHeaderTypeIndex)
            {
                var type = (HistoryHeaderType)HistoryHeaderTypes[selectedHistoryHeaderTypeIndex.Value].Id;

                LoadSelectedHeaders(type);
                ReloadCurrentPage();
            }
            else
                SelectedHistoryHeaders = new ObservableCollection<HistoryHeaderRecordVm>();
        }

        /// <summary>
        /// Once the column picker closes, the current page is redrawn with the newly enabled
        /// columns.
        /// </summary>
        private void SelectHeadersClosed(object? obj)
        {
            ReloadCurrentPage();
        }

        /// <summary>
        /// Initial load builds the type list and resets the pager. No records are read until Query.
        /// </summary>
        internal override Task Loaded()
        {
            Update(null);
            Pager.Reset();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Check returns a flag set of available types. Each non-zero enum value whose flag is set
        /// becomes an item carrying zh-Hans and en text; for example, flags A|C give a two-item
        /// list where index 0 is A. The header list is emptied because no type is loaded yet.
        /// </summary>
        private void LoadHeaders()
        {
            if (pointManager.TryGetPoints3(station.Id, out _, out _, out _, out _, out _, out HistoryHeader collectionHeader))
            {
                var headerType = collectionHeader.Check();
                var items = Enum.GetValues<HistoryHeaderType>()
                    .Where(static i => i != 0)
                    .Where(i => headerType.HasFlag(i))
                    .Select(static i =>
                         new ComboxItemViewModel<int>((int)i,
                        HistoryHeader.GetHistoryHeaderTypeTrans(i, "zh-Hans"),
                        HistoryHeader.GetHistoryHeaderTypeTrans(i, "en")
                   ));

                HistoryHeaderTypes = new ObservableCollection<ComboxItemViewModel<int>>(items);
                SelectedHistoryHeaders = new ObservableCollection<HistoryHeaderRecordVm>();
            }
        }

        /// <summary>
        /// With a cache, the current page index is kept and redrawn. Without one, the pager is
        /// cleared and LoadByPage(0, 0) produces only the placeholder row.
        /// </summary>
        private void ReloadCurrentPage()
        {
            if (cacheDatas != null)
            {
                //keep current
                Pager.TotalCount = cacheDatas.Count;
                LoadByPage(Pager.CurrentPageIndex, Pager.PageSize);
            }
            else
            {
                Pager.Reset();
                Pager.TotalCount = 0;
                LoadByPage(0, 0);
            }
        }

        /// <summary>
        /// A "select all" entry with Id -1 is prepended, and all entries start enabled. The event
        /// handlers are attached inside the lazy Select, which runs when the ObservableCollection
        /// constructor enumerates the items.
        /// </summary>
        private void LoadSelectedHeaders(HistoryHeaderType type)
        {
            if (pointManager.TryGetPoints3(station.Id, out _, out _, out _, out _, out _, out HistoryHeader collectionHeader))
            {
                var list = collectionHeader.GetList(type);
                var items = new HistoryHeaderRecordVm[] { new(-1, true, "全选", "Select All") }.Concat(list.Select((e, i) => new HistoryHeaderRecordVm(i, true, e.TableNameZ, e.TableNameE)))
                    .Select(i =>
                    {
                        if (i.Id == -1)
                        {
                            i.EnablePropertyChanged += SelectedAllHeaderEnableChanged;
                        }

                        if (i.Id >= 0)
                        {
                            i.EnablePropertyChanged += SelectedHeaderEnableChanged;
                        }

                        return i;
                    });

                SelectedHistoryHeaders = new ObservableCollection<HistoryHeaderRecordVm>(items);
            }

        }

        /// <summary>
        /// Rebuilds the type list so the names follow the new language, then redraws the current
        /// page.
        /// </summary>
        protected override void OnChangeLang(SettingChangedEventArgs e)
        {
            Update(null);
            ReloadCurrentPage();
        }

        protected override void OnDispose(bool disposing)
        {
            if (disposing)
            {
                onStationProductChanged.Dispose();
                onStationDelete.Dispose();
                stationInfoChangedSubscriber.Dispose();
            }
        }

        /// <summary>
        /// Item2 is the new state of "select all", and every real header entry is set to it.
        /// </summary>
        private void SelectedAllHeaderEnableChanged(object? sender, (int Item1, bool Item2) e)
        {
            foreach (var item in SelectedHistoryHeaders)
            {
                if (item.Id >= 0)
                {
                    item.Enable = e.Item2;
                }
            }
        }

        /// <summary>
        /// Enabling the last unchecked header ticks "select all", and unchecking any header clears
        /// it. SetEnable is used here rather than the Enable setter that
        /// SelectedAllHeaderEnableChanged sets.
        /// </summary>
        private void SelectedHeaderEnableChanged(object? sender, (int Item1, bool Item2) e)
        {
            if (e.Item2)
            {
                if (SelectedHistoryHeaders.Where(static i => i.Id >= 0).And(static i => i.Enable))
                {
                    var all = SelectedHistoryHeaders.First(static i => i.Id == -1);
                    if (all != null)
                    {
                        all.SetEnable(true);
                    }
                }
            }
            else
            {
                var all = SelectedHistoryHeaders.First(static i => i.Id == -1);
                if (all != null)
                {
                    all.SetEnable(false);
                }
            }
        }

        /// <summary>
        /// Builds the visible page as a fresh table. It has a number column followed by one string
        /// column per enabled header, in list order, with full-width brackets replaced by ASCII
        /// ones and spaces trimmed from the ends.
        /// </summary>
        private void LoadByPage(int pageIndex, int pageSize)
        {
            var id = station.Id;
            if (!pointManager.TryGetPoints3(id, out _, out _, out _, out _, out _, out HistoryHeader header))
            {
                logger.LogWarning("Station<{station}> do not has history header.", station.Name);
                return;
            }

            if (!(HistoryHeaderTypes.Any() && selectedHistoryHeaderTypeIndex.HasValue && selectedHistoryHeaderTypeIndex >= 0 && HistoryHeaderTypes.Count - 1 >= selectedHistoryHeaderTypeIndex))
            {
                logger.LogWarning("Station<{station}> not select header type.", station.Name);
                return;
            }

            var type = (HistoryHeaderType)HistoryHeaderTypes[selectedHistoryHeaderTypeIndex!.Value].Id;
            var headerIds = selectedHistoryHeaders.Where(static i => i.Id >= 0 && i.Enable).Select(static i => i.Id).ToArray();

            var source = header.GetList(type);

            var dt = new DataTable();
            dt.Columns.Add(new DataColumn(Resources.Language.Resources.Text_Number, typeof(int)) { AllowDBNull = true });
            foreach (var item in source.Where((e, i) => headerIds.Contains(i)))
            {
                dt.Columns.Add(new DataColumn(item.TableNameWithUnit.Replace('）', ')')
                    .Replace('（', '(')
                    .Replace('【', '[')
                    .Replace('】', ']')
                    .Trim(' '), typeof(string)) { AllowDBNull = true });
            }

            // With no records, the table still gets one all-null row and is assigned, so the grid
            // shows the chosen columns.
            if (cacheDatas == null || !cacheDatas.Any())
            {
                if (dt.Columns.Count > 0)
                {
                    dt.Rows.Add(DBNull.Value);
                }

                Datas = dt;
                return;
            }

            // Skips the rows of earlier pages. For pageIndex 3 and pageSize 50 it skips 100, takes
            // 50 and numbers them 101..150; ordering each record by key keeps its cells aligned
            // with the columns added above.
            foreach (var (x, i) in cacheDatas.Skip(pageSize * (pageIndex - 1)).Take(pageSize).Select(static (e, i) => (e, i)))
            {
                var items = from t in x.OrderBy(static i => i.Key)
                            where headerIds.Contains(t.Key)
                            select t.Value;
                dt.Rows.Add((new object[] { (i + 1) + pageSize * (pageIndex - 1) }).Concat(items).ToArray());
            }

            Datas = dt;
        }

        /// <summary>
        /// Leaves an empty table and no cache. ReloadCurrentPage then treats the view as having no
        /// records.
        /// </summary>
        private void ClearData()
        {
            cacheDatas = null;
            Datas = new DataTable();
        }
    }
}

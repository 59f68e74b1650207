/*
 * Drives the launcher window: a tree of communication channels (serial ports and TCP endpoints)
 * with their stations, the content pane beside it, and the commands for menus and tree context
 * actions. LoadStation reads serial settings, TCP settings and stations from the station manager,
 * then rebuilds the tree under the first child of the root on the UI thread. Most actions open a
 * modal dialog and, if it returns true, reload the tree inside a progress dialog.
 * SwitchContentCore swaps the right-hand pane by content key, awaits the new view model's Loaded
 * and disposes the previous one. Two message subscriptions push channel and device status changes
 * onto tree nodes found by id.
 */
using AutoMapper;
using Autofac;
using CoreLib;
using CoreLib.Configurations;
using CoreLib.Events;
using CoreLib.Exceptions;
using CoreLib.Location;
using CoreLib.Utils;
using CoreLib.Wpf;
using CoreLib.Wpf.Controls;
using CoreLib.Wpf.Domain;
using CoreLib.Wpf.Mvvm;
using CoreLib.Wpf.Mvvm.ViewModels;
using ValmeTor.Abstractions;
using ValmeTor.Events;
using ValmeTor.Exceptions;
using ValmeTor.Internals;
using ValmeTor.Models;
using ValmeTor.Resources.Language;
using ValmeTor.Views;
using MessagePipe;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace ValmeTor.ViewModels
{
    /// <summary>
    /// LauncherView - ViewModel
    /// </summary>
    internal class LauncherViewModel : BaseViewModel, ILauncherViewModel
    {
        /// <summary>
        /// Window that owns every dialog and message box opened here; its DialogHostId hosts the
        /// in-window progress dialogs.
        /// </summary>
        private readonly SimpleWindow owner;
        private readonly ConfigHelper configHelper;
        private readonly LocationManager locationManager;
        private readonly IStationManager stationManager;
        private readonly PointManager pointManager;
        private readonly ILogger logger;
        private readonly IAsyncPublisher<StationInfoChangedEventArgs> stationChangedPublisher;
        private readonly RealTimeDataCenter realTimeDataCenter;
        private readonly IMapper mapper;
        /// <summary>
        /// Subscription handles returned by the message subscribers; they are kept so the
        /// subscriptions stay reachable for the life of this view model.
        /// </summary>
        private readonly IDisposable dtStateSubscriber;
        private readonly IDisposable deviceStatusChangedSubscriber;
        /// <summary>
        /// Last station tree node reported by SelectedItemChanged; it is not the SelectedItem
        /// property, and it stays at the previous node when a non-station node is selected.
        /// </summary>
        private BaseStationTreeNode selectedNode = null!;
        /// <summary>
        /// Root of the tree built in the constructor; LoadStation rebuilds only the contents of its
        /// first child.
        /// </summary>
        private BaseTreeNode stationNode = null!;
        private object? content;
        /// <summary>
        /// View model of the pane currently shown; it is kept so it can be disposed once a
        /// replacement has finished loading.
        /// </summary>
        private BaseContentViewModel? contentVm;
        /// <summary>
        /// Window caption, built once at construction from the version reported by the global
        /// helper.
        /// </summary>
        private string title = $"SolarGuardian {CoreLib.GlobalHelperCore<_GlobalObject>.Default.ExtraObject.GetVersion()}";
        /// <summary>
        /// Id of the station whose overview is shown now; ShowStationOverview uses it to skip
        /// rebuilding the same overview, and SwitchContentCore clears it for any content key other
        /// than "d".
        /// </summary>
        private Guid? currentOverviewStation;
        private BaseStationTreeNode selectedItem = null!;

        /// <summary>
        /// Receives its collaborators through the container, checks most of them for null,
        /// subscribes both status handlers, then builds a fixed two-level tree whose single group
        /// node holds every channel and station.
        /// </summary>
        public LauncherViewModel(
            SimpleWindow owner,
            ConfigHelper configHelper,
            LocationManager locationManager,
            IStationManager stationManager,
            PointManager pointManager,
            ILogger<LauncherViewModel> logger,
            IAsyncPublisher<StationInfoChangedEventArgs> stationChangedPublisher,
            IAsyncSubscriber<DTStatusChangedEventArgs> dtStateSubscriber,
            IAsyncSubscriber<DeviceStatusChangedEventArgs<Guid>> deviceStatusChangedSubscriber,
            RealTimeDataCenter realTimeDataCenter,
            IMapper mapper)
        {
            this.owner = owner ?? throw new ArgumentNullException(nameof(owner));
            this.configHelper = configHelper ?? throw new ArgumentNullException(nameof(configHelper));
            this.locationManager = locationManager ?? throw new ArgumentNullException(nameof(locationManager));
            this.stationManager = stationManager ?? throw new ArgumentNullException(nameof(stationManager));
            this.pointManager = pointManager ?? throw new ArgumentNullException(nameof(pointManager));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.stationChangedPublisher = stationChangedPublisher;
            this.realTimeDataCenter = realTimeDataCenter ?? throw new ArgumentNullException(nameof(realTimeDataCenter));
            this.mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));

            // From here on the two handlers update nodes in StationNode, so StationNode must exist
            // before any message is published; until LoadStation runs, lookups find only the group
            // nodes.
            this.dtStateSubscriber = dtStateSubscriber.Subscribe(OnDTStatusChanged);
            this.deviceStatusChangedSubscriber = deviceStatusChangedSubscriber.Subscribe(OnDeviceStatusChanged);

            // The group created here is Children[0] of the root; LoadStation and OnChangeLang both
            // depend on it being the first child.
            stationNode = new StationGroupTreeNode("root", this)
            {
                Children = new System.Collections.ObjectModel.ObservableCollection<BaseTreeNode>([
                    new StationGroupTreeNode("root_station", this)
                    {
                        // The caption comes from the current resource dictionary and is not
                        // rebound by itself; OnChangeLang asks this group to refresh it.
                        Caption = Application.Current.FindResourceSafe<string>("Text_Launcher_Stations_Group_Caption")
                    },
                ])
            };
        }

        /// <summary>
        /// 站点树
        /// </summary>
        public BaseTreeNode StationNode
        {
            get { return stationNode; }
            set { SetProperty(ref stationNode, value); }
        }

        /// <summary>
        /// Bound selection of the tree; the actions in this class read selectedNode instead, which
        /// SelectedItemChanged maintains.
        /// </summary>
        public BaseStationTreeNode SelectedItem
        {
            get { return selectedItem; }
            set { SetProperty(ref selectedItem, value); }
        }

        /// <summary>
        /// 右侧内容
        /// </summary>
        public object? Content
        {
            get { return content; }
            set { SetProperty(ref content, value); }
        }

        /// <summary>
        /// 窗口加载触发命令
        /// </summary>
        public ICommand LoadedCommand => new AsyncAnotherCommandImplementation(Loaded);

        /// <summary>
        /// 重新加载
        /// </summary>
        public ICommand ReloadCommand => new AsyncAnotherCommandImplementation(Reload);

        /// <summary>
        /// 添加站点命令
        /// </summary>
        public ICommand AddStationCommand => new AnotherCommandImplementation(AddStation);

        /// <summary>
        /// 切换右侧内容命令
        /// </summary>
        public ICommand SwitchContentCommand => new AsyncAnotherCommandImplementation(SwitchContent);

        /// <summary>
        /// 配置串口服务器
        /// </summary>
        public ICommand SettingSerialCommand => new AnotherCommandImplementation(SettingSerial);

        /// <summary>
        /// 配置网口服务器
        /// </summary>
        public ICommand SettingTcpCommand => new AnotherCommandImplementation(SettingTcp);

        /// <summary>
        /// 切换语言
        /// </summary>
        public ICommand ChangeLanguageCommand => new AnotherCommandImplementation(ChangeLanguage);

        /// <summary>
        /// 输入产品程序
        /// </summary>
        public ICommand ProductImportCommand => new AnotherCommandImplementation(ProductImport);

        /// <summary>
        /// 导出设置命令
        /// </summary>
        public ICommand HistoryExportSettingCommand => new AnotherCommandImplementation(HistoryExportSetting);

        /// <summary>
        /// Each command below opens a settings or management dialog; only some of the handlers
        /// reload the tree afterwards.
        /// </summary>
        public ICommand PollingSettingCommand => new AnotherCommandImplementation(PollingSetting);
        public ICommand ProductDeleteCommand => new AnotherCommandImplementation(ProductDelete);

        public ICommand DataStorageCommand => new AnotherCommandImplementation(DataStorage);
        public ICommand ViewProductionInformationCommand => new AnotherCommandImplementation(ViewProductionInformation);

        /// <summary>
        /// Receives the tree's selection-changed event args as its parameter and keeps the new node
        /// if it is a station tree node.
        /// </summary>
        public ICommand SelectedItemChangedCommand => new AnotherCommandImplementation(SelectedItemChanged);
        /// <summary>
        /// Double-click on a tree item opens the overview of the selected station, if it is a
        /// station.
        /// </summary>
        public ICommand DeviceMouseDoubleCommand => new AsyncAnotherCommandImplementation(ShowStationOverview);

        /// <summary>
        /// 历史数据导出
        /// </summary>
        public ICommand HistoryExportCommand => new AnotherCommandImplementation(HistoryExport);

        /// <summary>
        /// 设备历史数据导出
        /// </summary>
        public ICommand HistoryDeviceExportCommand => new AnotherCommandImplementation(HistoryDeviceExport);

        /// <summary>
        /// 参数导出
        /// </summary>
        public ICommand SettingExportCommand => new AsyncAnotherCommandImplementation(SettingExport);

        /// <summary>
        /// 参数导入
        /// </summary>
        public ICommand SettingImportCommand => new AnotherCommandImplementation(SettingImport);

        /// <summary>
        /// Window title; the initial value includes the version string read at construction.
        /// </summary>
        public string Title
        {
            get { return title; }
            set { SetProperty(ref title, value); }
        }

        #region action
        /// <summary>
        /// 窗口加载
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        private async Task Loaded(object obj)
        {
            // The tree must be filled before the home view is created, because SwitchContent looks
            // stations up in StationNode; errors are shown through the friendly formatter and
            // logged.
            await Application.Current.ShowProgressDialogTask(async (ph) =>
            {
                await LoadStation();
                // No station id is passed, so the home view is created with a null station.
                await SwitchContent("h");
            }, ownerHost: owner.DialogHostId, exFormatter: ex =>
            {
                return ExceptionsHelper.GetFriendlyError(ex);
            }, exHandler: (ex, err) => { logger.LogError(ex, err); }, fixedHeight: 100);
        }

        /// <summary>
        /// 重新加载
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        private async Task Reload(object obj)
        {
            // Rebuilds the tree only; the right-hand content and its view model are left as they
            // are.
            await Application.Current.ShowProgressDialogTask(async (ph) =>
            {
                await LoadStation();
            }, ownerHost: owner.DialogHostId, exFormatter: ex =>
            {
                return ExceptionsHelper.GetFriendlyError(ex);
            }, exHandler: (ex, err) => { logger.LogError(ex, err); }, fixedHeight: 100);
        }

        /// <summary>
        /// 添加站点
        /// </summary>
        /// <param name="obj"></param>
        private async void AddStation(object obj)
        {
            // The dialog's result comes back through the out parameter; only an explicit true
            // triggers a reload, so false or null (closed) does nothing.
            _ = Application.Current.OpenNewWindowDialog<AddStationView, AddStationViewModel>(out var ret, owner: owner);
            if (ret == true)
            {
                await Application.Current.ShowProgressDialogTask(async (ph) =>
                {
                    await LoadStation();
                }, ownerHost: owner.DialogHostId, exFormatter: ex =>
                {
                    return ExceptionsHelper.GetFriendlyError(ex);
                }, exHandler: (ex, err) => { logger.LogError(ex, err); }, fixedHeight: 100);
            }
        }

        /// <summary>
        /// Same content switch as the command path, but inside a progress dialog that shows and
        /// logs failures instead of letting them escape.
        /// </summary>
        private async Task SwitchContentCore(object obj)
        {
            await Application.Current.ShowProgressDialogTask(async (ph) =>
            {
                await SwitchContent(obj);
            }, ownerHost: owner.DialogHostId, exFormatter: ex =>
            {
                return ExceptionsHelper.GetFriendlyError(ex);
            }, exHandler: (ex, err) => { logger.LogError(ex, err); }, fixedHeight: 100);
        }

        /// <summary>
        /// 串口服务器参数设置
        /// </summary>
        /// <param name="obj"></param>
        private async void SettingSerial(object obj)
        {
            // Tree is reloaded only when the serial dialog reports success, so the new channel
            // appears as a node.
            _ = Application.Current.OpenNewWindowDialog<SettingSerialView, SettingSerialViewModel>(out var ret, owner: owner);
            if (ret == true)
            {
                await Application.Current.ShowProgressDialogTask(async (ph) =>
                {
                    await LoadStation();
                }, ownerHost: owner.DialogHostId, exFormatter: ex =>
                {
                    return ExceptionsHelper.GetFriendlyError(ex);
                }, exHandler: (ex, err) => { logger.LogError(ex, err); }, fixedHeight: 100);
            }
        }

        /// <summary>
        /// 网口服务器参数设置
        /// </summary>
        /// <param name="obj"></param>
        private async void SettingTcp(object obj)
        {
            // Same flow as the serial dialog, for TCP client or server channels.
            _ = Application.Current.OpenNewWindowDialog<SettingTcpView, SettingTcpViewModel>(out var ret, owner: owner);
            if (ret == true)
            {
                await Application.Current.ShowProgressDialogTask(async (ph) =>
                {
                    await LoadStation();
                }, ownerHost: owner.DialogHostId, exFormatter: ex =>
                {
                    return ExceptionsHelper.GetFriendlyError(ex);
                }, exHandler: (ex, err) => { logger.LogError(ex, err); }, fixedHeight: 100);
            }
        }

        /// <summary>
        /// 修改语言
        /// </summary>
        /// <param name="obj"></param>
        private async void ChangeLanguage(object obj)
        {
            // Toggles between two languages: from "zh-Hans" it goes to "en", and from any other
            // current language, including "en", it goes back to "zh-Hans".
            string curLang = Application.Current.GetCurrentLang();
            string targetLang = curLang == "zh-Hans" ? "en" : "zh-Hans";
            // The UI language changes before the choice is saved, so a save failure still leaves
            // the new language on screen for this session.
            Application.Current.SetLanguage(targetLang);
            // Stores the choice under the "lang" section of config.json; both the updater and the
            // factory write the same target value, so the saved value is the same whether the
            // section already existed or not.
            await configHelper.SaveJsonFileConfigAsync<LangConfig>("lang", o => { o.Lang = targetLang; }, "config.json", () => new LangConfig { Lang = targetLang }, null);
            // Lets the location manager react to the new language after the setting is stored.
            locationManager.ChangeLocation();
        }

        /// <summary>
        /// Opens the product import dialog; the result is ignored and the tree is not reloaded.
        /// </summary>
        private void ProductImport(object obj)
        {
            _ = Application.Current.OpenNewWindowDialog<ProductImportView, ProductImportViewModel>(out var ret, owner: owner);
        }

        /// <summary>
        /// 历史数据输出设置
        /// </summary>
        /// <param name="obj"></param>
        private void HistoryExportSetting(object obj)
        {
            // Opens the history export settings dialog; nothing here depends on its result.
            _ = Application.Current.OpenNewWindowDialog<HistoryExportSettingView, HistoryExportSettingViewModel>(out var ret, owner: owner);
        }

        /// <summary>
        /// 轮询设置
        /// </summary>
        /// <param name="obj"></param>
        private void PollingSetting(object obj)
        {
            _ = Application.Current.OpenNewWindowDialog<PollSettingView, PollSettingViewModel>(out var ret, owner: owner);
        }

        /// <summary>
        /// 删除产品程序
        /// </summary>
        /// <param name="obj"></param>
        private void ProductDelete(object obj)
        {
            _ = Application.Current.OpenNewWindowDialog<ProductDeleteView, ProductDeleteViewModel>(out var ret, owner: owner);
        }

        /// <summary>
        /// 数据存储
        /// </summary>
        /// <param name="obj"></param>
        private void DataStorage(object obj)
        {
            _ = Application.Current.OpenNewWindowDialog<DataSettingView, DataSettingViewModel>(out var ret, owner: owner);
        }

        /// <summary>
        /// Menu version of the production information action; it works on the last selected station
        /// node rather than on a node passed in.
        /// </summary>
        private void ViewProductionInformation(object obj)
        {
            // No selection, or a selected channel node whose Tag is not a Station, yields null and
            // the method does nothing.
            var station = selectedNode?.Tag as Station;
            if (station is not null && station.Id is Guid stationId)
            {
                // The station must still be in the current tree (node id "S_" plus the station
                // Guid), so a station removed by a reload is ignored.
                if (StationNode.TryFindByNodeId($"S_{stationId}", out var node))
                {
                    if (node?.Tag as Station is null)
                    {
                        throw new VerifyException(Application.Current.FindResourceSafe<string>("Text_No_Station_Selected"));
                    }

                    if (pointManager.TryGetPoints2(stationId,
                        out var gps, out var psps, out var apoints, out var gpoints, out var bpoints))
                    {
                        // The dialog opens only if at least one point group has Type Info and
                        // GroupDisplay set; for example, with groups {Info, hidden} and {Alarm,
                        // shown} the count is 0 and only the information box appears.
                        if (gps.Where(i => i.Type == PointType.Info).Where(i => i.GroupDisplay).Count() <= 0)
                        {
                            Application.Current.ShowWindowsMessageBox(owner, Resources.Language.Resources.Info_No_Info_Point_Group, icon: MessageBoxImage.Information);
                            return;
                        }
                    }
                    else
                    {
                        // When no points are registered for the station at all, the user gets the
                        // same message as when no displayable info group exists.
                        Application.Current.ShowWindowsMessageBox(owner, Resources.Language.Resources.Info_No_Info_Point_Group, icon: MessageBoxImage.Information);
                        return;
                    }

                    // The Station object is handed to the dialog's view model as a named
                    // constructor parameter.
                    _ = Application.Current.OpenNewWindowDialog<ProductionInformationView, ProductionInformationViewModel>(out var ret, owner: owner, parameters: [
                        new NamedParameter("station",station)
                    ]);
                }
            }
        }
        #endregion

        #region method
        /// <summary>
        /// The command receives the raw event args; anything that is not
        /// RoutedPropertyChangedEventArgs of object, or has a null NewValue, is ignored.
        /// </summary>
        private void SelectedItemChanged(object e)
        {
            logger.LogDebug("SelectedItemChanged");
            var nv = (e as RoutedPropertyChangedEventArgs<object>)?.NewValue;
            if (nv is null)
            {
                return;
            }
            // Non-station nodes such as the group nodes leave selectedNode unchanged, so later
            // actions still use the last station-type selection.
            if (nv is BaseStationTreeNode)
            {
                selectedNode = nv as BaseStationTreeNode;
            }
        }

        /// <summary>
        /// Shows the overview only for a StationTreeNode whose Tag is a Station; channel nodes and
        /// groups are ignored.
        /// </summary>
        private async Task ShowStationOverview(object e)
        {
            if (selectedNode == null)
            {
                return;
            }
            if (selectedNode is StationTreeNode && selectedNode.Tag != null && selectedNode.Tag is Station station)
            {
                // Double-clicking the station whose overview is already shown does nothing, which
                // avoids recreating and reloading the same view.
                if (currentOverviewStation == null || currentOverviewStation != station.Id)
                {
                    await Application.Current.ShowProgressDialogTask(async (ph) =>
                    {
                        await SwitchContent("d", station.Id);
                    }, ownerHost: owner.DialogHostId, exFormatter: ex =>
                          {
                              return ExceptionsHelper.GetFriendlyError(ex);
                          }, exHandler: (ex, err) => { logger.LogError(ex, err); }, fixedHeight: 100);
                    // Recorded after the switch completes; SwitchContentCore has already handled
                    // the reset for other content keys, so this value survives only for "d".
                    currentOverviewStation = station.Id;
                }
            }
        }

        private void HistoryExport(object e)
        {
            // Opens the history export dialog; the return value and the dialog result are not
            // used.
            var ret = Application.Current.OpenNewWindowDialog<HistoryExportView, HistoryExportViewModel>(out var r, owner: owner);
        }

        private void HistoryDeviceExport(object e)
        {
        }

        /// <summary>
        /// Handles a channel status message by matching the Guid against both channel id schemes:
        /// "SP_" nodes must be serial nodes and "TS_" nodes must be TCP nodes, so the same Guid can
        /// update either kind.
        /// </summary>
        private ValueTask OnDTStatusChanged(DTStatusChangedEventArgs dTStatusChanged, CancellationToken token)
        {
            if (StationNode.TryFindByNodeId($"SP_{dTStatusChanged.Id}", out var node))
            {
                if (node is StationSerialTreeNode s)
                {
                    s.DTStatus = dTStatusChanged.Status;
                }
            }
            if (StationNode.TryFindByNodeId($"TS_{dTStatusChanged.Id}", out node))
            {
                if (node is StationTcpServerTreeNode s)
                {
                    s.DTStatus = dTStatusChanged.Status;
                }
            }
            // Work is synchronous, so a completed ValueTask is returned to the async subscriber.
            return ValueTask.CompletedTask;
        }

        /// <summary>
        /// Handles a device status message by setting DeviceStatus on the matching station tree
        /// node; a node of another type with that id is left alone.
        /// </summary>
        private ValueTask OnDeviceStatusChanged(DeviceStatusChangedEventArgs<Guid> statusChanged, CancellationToken token)
        {
            if (StationNode.TryFindByNodeId($"S_{statusChanged.DeviceId}", out var node))
            {
                if (node is StationTreeNode s)
                {
                    s.DeviceStatus = statusChanged.Status;
                }
            }
            if (StationNode.TryFindByNodeId($"TS_{statusChanged.DeviceId}", out node))
            {
                if (node is StationTreeNode s)
                {
                    s.DeviceStatus = statusChanged.Status;
                }
            }
            return ValueTask.CompletedTask;
        }

        /// <summary>
        /// Exports serial settings, TCP settings, stations and the products they use into one
        /// encrypted file chosen by the user.
        /// </summary>
        private async Task SettingExport(object obj)
        {
            // The save dialog must run on the UI thread, so it is invoked there and its result and
            // path come back as a tuple.
            var saveReuslt = Application.Current.Invoke(() =>
            {
                var sf = new SaveFileDialog { Filter = "hnsetting|*.hnsetting" };
                var r = sf.ShowDialog();

                return (ret: r, filePath: sf.FileName);
            });

            // Cancel or close returns false or null, so nothing is read or written.
            if (saveReuslt.ret != true)
            {
                return;
            }
            string filePath = saveReuslt.filePath;
            await Application.Current.ShowProgressDialogTask(async ph =>
            {
                // All four lists are read inside the progress dialog, so a failure in any read is
                // shown and logged and no file is written.
                var ss = await stationManager.GetSerialSettings();
                var ts = await stationManager.GetTcpSettings();
                var stations = await stationManager.GetStations();
                var products = await stationManager.GetProducts();
                // Each list is mapped to its DTO type with AutoMapper; a null serial, TCP or
                // station list gives a null list in the object.
                var settings = new SettingObject
                {
                    SerialSettings = ss?.Select(i => mapper.Map<SerialSettingSettingDTO>(i)).ToList(),
                    TcpSettings = ts?.Select(i => mapper.Map<TcpSettingSettingDTO>(i)).ToList(),
                    Stations = stations?.Select(i => mapper.Map<StationSettingDTO>(i)).ToList(),
                    Products = products.Join(stations!, p => p.Id, s => s.Product, (p, s) => p).Distinct()
                            .Select(i => mapper.Map<ProductSettingDTO>(i)).ToList(),
                };
                var json = JsonSerializer.SerializeToUtf8Bytes(settings, new JsonSerializerOptions() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping, WriteIndented = false });
                // The JSON bytes are AES-encrypted with the shared settings key, so the import
                // path has to decrypt with the same key.
                byte[] bytes = json.AESEncrypt(_GlobalHelper.SETTING_SECURITY_KEY);
                // Writes the whole file in one call, replacing any existing file at that path.
                File.WriteAllBytes(filePath, bytes);
            }, ownerHost: owner.DialogHostId, exFormatter: ex =>
            {
                return ExceptionsHelper.GetFriendlyError(ex);
            }, exHandler: (ex, err) => { logger.LogError(ex, err); }, fixedHeight: 100, success: () =>
            {
                // Runs only on the success path of the progress dialog.
                Application.Current.ShowWindowsMessageBox(owner, Resources.Language.Resources.Msg_Success, icon: MessageBoxImage.None);
            });
        }

        /// <summary>
        /// After a successful import dialog the tree is rebuilt so imported channels and stations
        /// appear.
        /// </summary>
        private async void SettingImport(object obj)
        {
            _ = Application.Current.OpenNewWindowDialog<SettingImportView, SettingImportViewModel>(out var ret, owner: owner);
            if (ret == true)
            {
                await Application.Current.ShowProgressDialogTask(async (ph) =>
                {
                    await LoadStation();
                }, ownerHost: owner.DialogHostId, exFormatter: ex =>
                {
                    return ExceptionsHelper.GetFriendlyError(ex);
                }, exHandler: (ex, err) => { logger.LogError(ex, err); }, fixedHeight: 100);
            }
        }

        /// <summary>
        /// On a language change only the station group's captions are refreshed; channel and
        /// station captions come from data, not resources.
        /// </summary>
        protected override void OnChangeLang(SettingChangedEventArgs e)
        {
            // The lookup expects the group created in the constructor under the id formed from
            // "G_" and its name "root_station".
            if (StationNode.TryFindByNodeId($"G_root_station", out var node))
            {
                node!.ChangeLang();
            }
        }

        /// <summary>
        /// Reads the channels and stations, groups the stations by channel, and rebuilds the first
        /// group's children on the UI thread; it is the single refresh used after every change.
        /// </summary>
        private async Task LoadStation()
        {
            // Reads run before the UI invoke so the dispatcher is not held during data access.
            var serials = await stationManager.GetSerialSettings();
            var tcps = await stationManager.GetTcpSettings();
            var stations = await stationManager.GetStations();
            // Builds a two-level lookup: comm type, then channel id (a null CommConfig becomes
            // Guid.Empty). For stations A(Serial, X), B(Serial, X) and C(None, null) this gives
            // Serial→X→[A, B] and None→Empty→[C].
            var sg = stations
                .GroupBy(i => i.CommType)
                .ToDictionary(i => i.Key, i => i
                        .AsEnumerable()
                        .GroupBy(j => j.CommConfig ?? Guid.Empty)
                        .ToDictionary(j => j.Key, j => j.ToList()));
            // Tree nodes are bound to the UI, so the clear-and-refill must run on the dispatcher
            // thread.
            Application.Current.Invoke(() =>
            {
                // Children[0] is the station group from the constructor; clearing it drops every
                // old channel and station node before the new ones are added.
                var w = StationNode.Children[0];
                w.CleanChildren();
                foreach (var serial in serials)
                {
                    var id = serial.Id;
                    // The node id is the channel Guid as a string; its start state and current
                    // channel status come from the setting and the station manager.
                    StationSerialTreeNode serialNode = new(id.ToString(), serial.IsRunning, this)
                    {
                        Caption = serial.Port,
                        ToolTip = $"{serial.Port}[{serial.BaudRate},{serial.Parity},8,{(int)serial.StopBits}]",
                        Tag = serial,
                        DTStatus = stationManager.GetDTStatus(serial.Id)
                    };
                    // Only stations whose comm type is Serial and whose CommConfig equals this
                    // channel's Id are placed under it; a serial station pointing to a missing
                    // channel gets no node.
                    if (sg.TryGetValue(StationCommType.Serial, out var serialStations) && serialStations.TryGetValue(serial.Id, out var list))
                    {
                        if (list.Any())
                        {
                            foreach (var station in list)
                            {
                                // The parent's IsRunningOnChanged is passed by ref so the child
                                // works with the parent node's own field rather than a copy; the
                                // child also receives both the channel's and the station's running
                                // flags.
                                serialNode.Children.Add(new StationTreeNode(station.Id, serial.IsRunning, station.IsRunning, ref serialNode.IsRunningOnChanged!, this)
                                {
                                    Caption = station.Name,
                                    ToolTip = station.Name,
                                    Tag = station,
                                    DeviceStatus = realTimeDataCenter.GetDeviceStatus(station.Id)
                                });
                            }
                        }
                    }
                    w.Children.Add(serialNode);
                }

                // TCP channels are added after all serial channels, so tree order is serials, then
                // TCP channels, then stations without a channel.
                foreach (var tcp in tcps)
                {
                    var id = tcp.Id;
                    StationTcpServerTreeNode tcpNode = new(id.ToString(), tcp.IsRunning, this)
                    {
                        Caption = tcp.Name,
                        ToolTip = $"{tcp.Name}[{(tcp.Type == TcpType.Client ? "CLIENT" : (tcp.Type == TcpType.Server ? "SERVER" : ""))}:{tcp.IPEndPoint.Host}:{tcp.IPEndPoint.Port}]",
                        Tag = tcp,
                        DTStatus = stationManager.GetDTStatus(tcp.Id)
                    };
                    // Matches stations whose comm type is Tcp and whose CommConfig equals this
                    // channel's Id, the same way as the serial branch.
                    if (sg.TryGetValue(StationCommType.Tcp, out var serialStations) && serialStations.TryGetValue(tcp.Id, out var list))
                    {
                        if (list.Any())
                        {
                            foreach (var station in list)
                            {
                                tcpNode.Children.Add(new StationTreeNode(station.Id, tcp.IsRunning, station.IsRunning, ref tcpNode.IsRunningOnChanged!, this)
                                {
                                    Caption = station.Name,
                                    ToolTip = station.Name,
                                    Tag = station,
                                    DeviceStatus = realTimeDataCenter.GetDeviceStatus(station.Id)
                                });
                            }
                        }
                    }
                    w.Children.Add(tcpNode);
                }
                // Stations with comm type None are keyed under Guid.Empty by the grouping above
                // and are added directly to the group, without a parent channel.
                if (sg.TryGetValue(StationCommType.None, out var serialStations2) && serialStations2.TryGetValue(Guid.Empty, out var list2))
                {
                    if (list2.Any())
                    {
                        foreach (var station in list2)
                        {
                            // This constructor overload takes no running flags and no parent
                            // event, since such stations have no channel to follow.
                            w.Children.Add(new StationTreeNode(station.Id, this)
                            {
                                Caption = station.Name,
                                ToolTip = station.Name,
                                Tag = station,
                                DeviceStatus = realTimeDataCenter.GetDeviceStatus(station.Id)
                            });
                        }
                    }
                }
            }, priority: System.Windows.Threading.DispatcherPriority.Normal);
        }

        /// <summary>
        /// 切换右侧内容
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public Task SwitchContent(string obj, Guid? stationId = null)
        {
            return SwitchContentCore(obj, stationId);
        }

        /// <summary>
        /// 切换右侧内容
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        private async Task SwitchContent(object obj)
        {
            // The command parameter must be a string content key; any other type makes this cast
            // throw.
            string contentType = (string)obj;
            // Uses the station of the last selected station node; a selected channel node has a
            // non-Station Tag and yields null.
            var stationId = (selectedNode?.Tag as Station)?.Id;
            await SwitchContentCore(contentType, stationId);
        }

        /// <summary>
        /// 切换右侧内容
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        private async Task SwitchContentCore(string obj, Guid? stationId)
        {

            string contentType = obj;
            // Stays null when a branch creates nothing, for example "d" with an unknown station,
            // and then the shown content and contentVm are left unchanged.
            BaseContentViewModel _vm = null!;
            switch (contentType)
            {
                // Home view: the station is optional and passed as null when there is no id or the
                // node is not found.
                case "h":
                    {

                        Station? _station = null;
                        if (stationId is not null)
                        {
                            if (StationNode.TryFindByNodeId($"S_{stationId}", out var node))
                            {
                                _station = node?.Tag as Station;
                            }
                        }

                        // Control and view model are created on the UI thread, with the owner
                        // window and station injected as named parameters.
                        var (c, vm) = Application.Current.Invoke(() => Application.Current.CreateControlAndVM<HomeContentView, HomeContentViewModel>(
                            options: [
                                new NamedParameter("ownerWin", owner),
                                new NamedParameter("station", _station)
                            ]));
                        _vm = vm;
                        Content = c;
                    }
                    break;

                // Overview: a missing id or a node not in the tree silently keeps the current
                // content, unlike "s" and "his", which warn.
                case "d":
                    {
                        if (stationId is not null)
                        {
                            if (StationNode.TryFindByNodeId($"S_{stationId}", out var node))
                            {
                                var station = node?.Tag as Station;
                                // A node is found but its Tag is not a Station; the
                                // VerifyException reaches the caller, and inside a progress dialog
                                // it is shown as a friendly error.
                                if (station is null)
                                {
                                    throw new VerifyException(Application.Current.FindResourceSafe<string>("Text_No_Station_Selected"));
                                }
                                var (c, vm) = Application.Current.Invoke(() => Application.Current.CreateControlAndVM<StationOverviewContentView, StationOverviewContentViewModel>(
                                  options: [
                                      new NamedParameter("ownerWin", owner),
                                      new NamedParameter("station", station)
                                  ]));
                                _vm = vm;
                                Content = c;
                            }
                        }
                    }
                    break;

                // Settings view for one station; a missing id or a missing node shows a warning
                // box instead of throwing.
                case "s":
                    {
                        if (stationId is not null)
                        {
                            if (StationNode.TryFindByNodeId($"S_{stationId}", out var node))
                            {
                                var station = node?.Tag as Station;
                                if (station is null)
                                {
                                    throw new VerifyException(Application.Current.FindResourceSafe<string>("Text_No_Station_Selected"));
                                }
                                var (c, vm) = Application.Current.Invoke(() => Application.Current.CreateControlAndVM<SettingContentOneView, SettingContentOneViewModel>(
                                  options: [
                                      new NamedParameter("ownerWin", owner),
                                      new NamedParameter("station", station)
                                  ]));
                                _vm = vm;
                                Content = c;
                            }
                            else
                            {
                                Application.Current.ShowWindowsMessageBox(owner, Application.Current.FindResourceSafe<string>("Text_No_Station_Selected"), icon: MessageBoxImage.Warning);
                            }
                        }
                        else
                        {
                            Application.Current.ShowWindowsMessageBox(owner, Application.Current.FindResourceSafe<string>("Text_No_Station_Selected"), icon: MessageBoxImage.Warning);
                        }
                    }
                    break;

                // Device history export for one station, with the same station checks and warnings
                // as "s".
                case "his":
                    {
                        if (stationId is not null)
                        {
                            if (StationNode.TryFindByNodeId($"S_{stationId}", out var node))
                            {
                                var station = node?.Tag as Station;
                                if (station is null)
                                {
                                    throw new VerifyException(Application.Current.FindResourceSafe<string>("Text_No_Station_Selected"));
                                }
                                var (c, vm) = Application.Current.Invoke(() => Application.Current.CreateControlAndVM<DeviceHistoryExportView, DeviceHistoryExportViewModel>(
                                  options: [
                                      new NamedParameter("ownerWin", owner),
                                      new NamedParameter("station", station)
                                  ]));
                                _vm = vm;
                                Content = c;
                            }
                            else
                            {
                                Application.Current.ShowWindowsMessageBox(owner, Application.Current.FindResourceSafe<string>("Text_No_Station_Selected"), icon: MessageBoxImage.Warning);
                            }
                        }
                        else
                        {
                            Application.Current.ShowWindowsMessageBox(owner, Application.Current.FindResourceSafe<string>("Text_No_Station_Selected"), icon: MessageBoxImage.Warning);
                        }
                    }
                    break;

                // Unknown keys are logged and an error view is shown in place of the requested
                // content.
                default:
                    this.logger.LogWarning("unknow contentType {contentType}", contentType);
                    {
                        var (c, vm) = Application.Current.Invoke(() => Application.Current.CreateControlAndVM<ErrorView, ErrorViewModel>(
                                  options: [new NamedParameter("errorInfo", "没有实现")]));
                        _vm = vm;
                        Content = c;
                    }
                    break;
            }
            // The new control is already in Content at this point; its view model is loaded before
            // the old one is disposed.
            if (_vm is not null)
            {
                // If Loaded throws, the old view model is neither disposed nor replaced, and
                // contentVm keeps pointing to it.
                await _vm.Loaded();
                contentVm?.Dispose();
                contentVm = _vm;
            }
            // Any content other than an overview clears the marker, so the next double-click on a
            // station rebuilds its overview.
            if (contentType is not "d")
            {
                currentOverviewStation = null;
            }
        }

        /// <summary>
        /// Starts or stops a serial channel. It re-reads the stored settings and matches on Port,
        /// updates the running status, stores the flag, updates the node and, when stopping, stops
        /// every station under the channel.
        /// </summary>
        private async Task SwitchSerialState(StationSerialTreeNode serialSetting, bool running)
        {
            object? obj = serialSetting.Tag;
            if (obj is null || obj is not SerialSetting)
            {
                return;
            }

            var _serialSetting = (SerialSetting)obj!;
            await Application.Current.ShowNotMainProgressDialogTask(async (ph) =>
            {
                var serials = await stationManager.GetSerialSettings();
                // The stored setting is found by port string, not by the node's Id, so the fresh
                // copy from the manager is used from here on.
                var setting = serials.FirstOrDefault(i => i.Port.Equals(_serialSetting.Port));
                await stationManager.ChangeDTRunningStatus(setting!.Id, running);
                // Stores a new SerialSetting with Guid.Empty as its id, copying port, baud rate,
                // parity and stop bits from the stored one and setting the new running flag.
                await stationManager.AddSerialSetting(new SerialSetting(Guid.Empty, setting.Port, setting.BaudRate, setting.Parity, setting.StopBits, running));
                // The node is updated only after both manager calls succeed, so a failure leaves
                // the tree showing the old state.
                serialSetting.IsRunning = running;
                //轮询停止，把配置内所有设备都关掉
                if (!running)
                {
                    // Stopping a channel also stops each station tree node below it; starting does
                    // not start them.
                    await SwitchAllStationStateByDt(setting.Id, serialSetting, running);
                }
            }, owner, exFormatter: ex =>
            {
                return ExceptionsHelper.GetFriendlyError(ex);
            }, exHandler: (ex, err) => { logger.LogError(ex, err); }, success: () =>
            {
                Application.Current.ShowWindowsMessageBox(owner, Resources.Language.Resources.Msg_Success, icon: MessageBoxImage.None);
            });
        }

        /// <summary>
        /// TCP counterpart of SwitchSerialState; the stored setting is matched by Name instead of
        /// Port.
        /// </summary>
        private async Task SwitchTcpState(StationTcpServerTreeNode tcpSetting, bool running)
        {
            object? obj = tcpSetting.Tag;
            if (obj == null || obj is not TcpSetting)
            {
                return;
            }

            var _tcpSetting = (TcpSetting)obj!;
            await Application.Current.ShowNotMainProgressDialogTask(async (ph) =>
            {
                var tcps = await stationManager.GetTcpSettings();
                var setting = tcps.FirstOrDefault(i => i.Name.Equals(_tcpSetting.Name));
                await stationManager.ChangeDTRunningStatus(setting!.Id, running);
                // Stores a new TcpSetting with Guid.Empty as id and the same name, endpoint and
                // type, plus the new running flag.
                await stationManager.AddTcpServerSetting(new TcpSetting(Guid.Empty, setting.Name, setting.IPEndPoint, setting.Type, running));
                tcpSetting.IsRunning = running;
                //轮询停止，把配置内所有设备都关掉
                if (!running)
                {
                    await SwitchAllStationStateByDt(setting.Id, tcpSetting, running);
                }
            }, owner, exFormatter: ex =>
            {
                return ExceptionsHelper.GetFriendlyError(ex);
            }, exHandler: (ex, err) => { logger.LogError(ex, err); }, success: () =>
            {
                Application.Current.ShowWindowsMessageBox(owner, Resources.Language.Resources.Msg_Success, icon: MessageBoxImage.None);
            });
        }

        /// <summary>
        /// Starts or stops one station. For a station that communicates, it pauses that channel's
        /// polling while the stored station is rewritten and its real-time data, monitors and
        /// device status are cleared, and resumes polling in finally.
        /// </summary>
        private async Task SwitchStationState(StationTreeNode station, bool running)
        {
            object? obj = station.Tag;
            if (obj == null || obj is not Station)
            {
                return;
            }

            var _station = (Station)obj;
            await Application.Current.ShowNotMainProgressDialogTask(async (ph) =>
            {
                Guid stationId = _station.Id;
                try
                {
                    // Stations with AllowComm false skip both the channel check and the polling
                    // pause; only their stored status and real-time data change.
                    if (_station.AllowComm)
                    {
                        if (running)
                        {
                            // Uses the cached running status of the channel when there is one and
                            // asks for the real status otherwise.
                            var curRunning = stationManager.GetDTRunningStatus(_station.CommConfig!.Value) ?? await stationManager.GetRealDTRunningStatus(_station.CommConfig!.Value);
                            if (!curRunning)
                            {
                                // Picks a message by channel type; any type other than serial
                                // server, TCP client or TCP server throws NotSupportedException
                                // instead.
                                var error = stationManager.GetDTType(_station.CommConfig.Value) switch
                                {
                                    DTAccessorTypes.SerialServer => Resources.Language.Resources.Error_Serial_Port_Not_Enable,
                                    DTAccessorTypes.TcpClient => Resources.Language.Resources.Error_Tcpc_Not_Enable,
                                    DTAccessorTypes.TcpServer => Resources.Language.Resources.Error_Tcps_Not_Enable,
                                    _ => throw new NotSupportedException()
                                };
                                throw new VerifyException(error);
                            }
                        }
                        // A VerifyException from SuspendPool is swallowed, per the comment on the
                        // catch, as the polling-not-running case; other exceptions propagate.
                        try
                        {
                            await stationManager.SuspendPool(_station.CommConfig!.Value, false);
                        }
                        catch (VerifyException)
                        {
                            //忽略掉轮询未运行异常
                        }
                    }
                    // Reloads the station so the copy below carries the latest stored fields and
                    // only IsRunning changes.
                    _station = await stationManager.GetStation(stationId);
                    // Every field is copied across, with IsRunning as the only changed value; a
                    // field added to Station would have to be added here too, or it would be lost
                    // by this write.
                    await stationManager.EditStationStatus(new Station(_station.Id, _station.Product)
                    {
                        Name = _station.Name,
                        CommId = _station.CommId,
                        OwnerName = _station.OwnerName,
                        OwnerPhone = _station.OwnerPhone,
                        OwnerUnit = _station.OwnerUnit,
                        OwnerRemark = _station.OwnerRemark,
                        Date = _station.Date,
                        Location = _station.Location,
                        Image = _station.Image,
                        AllowComm = _station.AllowComm,
                        CommType = _station.CommType,
                        CommConfig = _station.CommConfig,
                        IsRunning = running
                    });
                    // Updates the node's stored running flag only after the edit succeeds.
                    station.OriginalIsRunning = running;
                    // Real-time data, monitors and device status for the station are cleared after
                    // each start or stop.
                    await realTimeDataCenter.DeleteStationRtData(stationId);
                    await realTimeDataCenter.DeleteMonitors(stationId);
                    await realTimeDataCenter.DeleteDeviceStatus(stationId);
                }
                finally
                {
                    // _station may be the reloaded copy at this point, so AllowComm and CommConfig
                    // are read from whatever object was loaded last.
                    if (_station.AllowComm)
                    {
                        stationManager.ResumePool(_station.CommConfig!.Value);
                    }
                }
            }, owner, exFormatter: ex =>
            {
                return ExceptionsHelper.GetFriendlyError(ex);
            }, exHandler: (ex, err) => { logger.LogError(ex, err); }, success: () =>
            {
                Application.Current.ShowWindowsMessageBox(owner, Resources.Language.Resources.Msg_Success, icon: MessageBoxImage.None);
            });
        }

        /// <summary>
        /// Stops or starts every station node under one channel, used when a channel stops. Polling
        /// for the channel is paused once around the whole loop, and each station's failure is
        /// swallowed so the rest are still processed.
        /// </summary>
        private async Task SwitchAllStationStateByDt(Guid dtid, BaseStationTreeNode dtSetting, bool running)
        {
            // A channel without stations returns before pausing, so SuspendPool and ResumePool are
            // both skipped.
            if (!dtSetting.Children.Any())
            {
                return;
            }
            try
            {
                try
                {
                    // A VerifyException here is ignored, as in SwitchStationState, so the loop
                    // runs even when polling is not active.
                    await stationManager.SuspendPool(dtid, false);
                }
                catch (VerifyException)
                {
                }
                // The foreach casts each child to StationTreeNode; LoadStation adds only station
                // nodes under a channel, which this cast depends on.
                foreach (StationTreeNode station in dtSetting.Children)
                {
                    try
                    {
                        object? obj = station.Tag;
                        if (obj is null || obj is not Station)
                        {
                            // This return leaves the whole method, not just this child; the
                            // finally below still resumes polling.
                            return;
                        }

                        var _station = (Station)obj!;
                        var id = _station.Id;
                        _station = await stationManager.GetStation(id);
                        // Same copy-all-fields write as SwitchStationState, changing only
                        // IsRunning.
                        await stationManager.EditStationStatus(new Station(_station.Id, _station.Product)
                        {
                            Name = _station.Name,
                            CommId = _station.CommId,
                            OwnerName = _station.OwnerName,
                            OwnerPhone = _station.OwnerPhone,
                            OwnerUnit = _station.OwnerUnit,
                            OwnerRemark = _station.OwnerRemark,
                            Date = _station.Date,
                            Location = _station.Location,
                            Image = _station.Image,
                            AllowComm = _station.AllowComm,
                            CommType = _station.CommType,
                            CommConfig = _station.CommConfig,
                            IsRunning = running
                        });
                        station.OriginalIsRunning = running;
                        await realTimeDataCenter.DeleteStationRtData(id);
                        await realTimeDataCenter.DeleteMonitors(id);
                        await realTimeDataCenter.DeleteDeviceStatus(id);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            finally
            {
                // Runs on every exit after the first check, so the channel's polling resumes
                // whether or not the stations were updated.
                stationManager.ResumePool(dtid);
            }
        }
        #endregion

        /// <summary>
        /// 编辑串口服务器
        /// </summary>
        /// <param name="serial"></param>
        internal async Task EditSerial(StationSerialTreeNode serial)
        {
            object? obj = serial.Tag;
            if (obj is null || obj is not SerialSetting)
            {
                return;
            }

            var _serialSetting = (SerialSetting)obj!;

            // The node's SerialSetting is passed to the edit view model as the named parameter
            // "serial".
            _ = Application.Current.OpenNewWindowDialog<EditSerialView, EditSerialViewModel>(out var ret, owner: owner, parameters: [
                new NamedParameter("serial",_serialSetting)
            ]);
            if (ret == true)
            {
                await Application.Current.ShowProgressDialogTask(async (ph) =>
                {
                    await LoadStation();
                }, ownerHost: owner.DialogHostId, exFormatter: ex =>
                {
                    return ExceptionsHelper.GetFriendlyError(ex);
                }, exHandler: (ex, err) => { logger.LogError(ex, err); }, fixedHeight: 100);
            }
        }

        /// <summary>
        /// 编辑网口服务器
        /// </summary>
        /// <param name="tcp"></param>
        internal async Task EditTcp(StationTcpServerTreeNode tcp)
        {
            object? obj = tcp.Tag;
            if (obj is null || obj is not TcpSetting)
            {
                return;
            }

            var _tcpSetting = (TcpSetting)obj!;

            _ = Application.Current.OpenNewWindowDialog<EditTcpView, EditTcpViewModel>(out var ret, owner: owner, parameters: [
                new NamedParameter("tcp",_tcpSetting)
            ]);
            if (ret == true)
            {
                await Application.Current.ShowProgressDialogTask(async (ph) =>
                {
                    await LoadStation();
                }, ownerHost: owner.DialogHostId, exFormatter: ex =>
                {
                    return ExceptionsHelper.GetFriendlyError(ex);
                }, exHandler: (ex, err) => { logger.LogError(ex, err); }, fixedHeight: 100);
            }
        }

        /// <summary>
        /// 编辑设备
        /// </summary>
        /// <param name="station"></param>
        internal async void EditStation(StationTreeNode station)
        {
            object? obj = station.Tag;
            if (obj is null || obj is not Station)
            {
                return;
            }

            var _station = (Station)obj!;

            _ = Application.Current.OpenNewWindowDialog<EditStationView, EditStationViewModel>(out var ret, owner: owner, parameters: [
                new NamedParameter("station",_station)
            ]);
            if (ret == true)
            {
                await Application.Current.ShowProgressDialogTask(async (ph) =>
                {
                    await LoadStation();
                }, ownerHost: owner.DialogHostId, exFormatter: ex =>
                {
                    return ExceptionsHelper.GetFriendlyError(ex);
                }, exHandler: (ex, err) => { logger.LogError(ex, err); }, fixedHeight: 100);
            }
        }

        /// <summary>
        /// Read-only station information dialog; its result is ignored and the tree is not
        /// reloaded.
        /// </summary>
        internal void InfoStation(StationTreeNode station)
        {
            object? obj = station.Tag;
            if (obj is null || obj is not Station)
            {
                return;
            }

            var _station = (Station)obj!;

            _ = Application.Current.OpenNewWindowDialog<InfoStationView, InfoStationViewModel>(out var ret, owner: owner, parameters: [
                new NamedParameter("station",_station)
            ]);
        }

        /// <summary>
        /// 删除设备
        /// </summary>
        /// <param name="station"></param>
        internal async void DeleteStation(StationTreeNode station)
        {
            object? obj = station.Tag;
            if (obj is null || obj is not Station)
            {
                return;
            }

            var _station = (Station)obj!;
            if (Application.Current.ShowWindowsConfirm(owner, Application.Current.FindResourceSafe<string>("Text_Station_Delete_Confirm"))
                == MessageBoxResult.OK)
            {
                // Runs in a progress dialog owned by the window rather than the in-window host,
                // and shows a success box when it finishes.
                await Application.Current.ShowNotMainProgressDialogTask(async (ph) =>
                {
                    Guid stationId = _station.Id;
                    // The tree reload runs only after the delete succeeds, so a failed delete
                    // leaves the tree unchanged.
                    await stationManager.DeleteStation(stationId);
                    await LoadStation();
                }, owner, exFormatter: ex =>
                {
                    return ExceptionsHelper.GetFriendlyError(ex);
                }, exHandler: (ex, err) => { logger.LogError(ex, err); }, success: () =>
                {
                    Application.Current.ShowWindowsMessageBox(owner, Resources.Language.Resources.Msg_Success, icon: MessageBoxImage.None);
                });
            }
        }

        /// <summary>
        /// 删除串口服务器
        /// </summary>
        /// <param name="serialSetting"></param>
        internal async Task DeleteSerial(StationSerialTreeNode serialSetting)
        {
            object? obj = serialSetting.Tag;
            if (obj is null || obj is not SerialSetting)
            {
                return;
            }

            var _serialSetting = (SerialSetting)obj!;

            if (Application.Current.ShowWindowsConfirm(owner, Application.Current.FindResourceSafe<string>("Text_Serial_Delete_Confirm"))
                == MessageBoxResult.OK)
            {
                await Application.Current.ShowNotMainProgressDialogTask(async (ph) =>
                {
                    // The check runs inside the progress dialog so the VerifyException is shown as
                    // a friendly error and logged rather than escaping.
                    if (serialSetting.Children.Any())
                    {
                        throw new VerifyException(Application.Current.FindResourceSafe<string>("Text_Serial_Can_Not_Delete"));
                    }
                    // Deletes by the Id of the node's setting; no success box is shown, unlike
                    // DeleteStation.
                    await stationManager.DeleteSerialSetting(_serialSetting.Id);
                    await LoadStation();
                }, owner, exFormatter: ex =>
                {
                    return ExceptionsHelper.GetFriendlyError(ex);
                }, exHandler: (ex, err) => { logger.LogError(ex, err); });
            }
        }

        /// <summary>
        /// 启动串口服务器
        /// </summary>
        /// <param name="serialSetting"></param>
        internal async Task SwitchSerialStateToRun(StationSerialTreeNode serialSetting)
        {
            // The two entry points below only fix the running flag passed to SwitchSerialState.
            await SwitchSerialState(serialSetting, true);
        }

        /// <summary>
        /// 停止串口服务器
        /// </summary>
        /// <param name="serialSetting"></param>
        internal async Task SwitchSerialStateToStop(StationSerialTreeNode serialSetting)
        {
            await SwitchSerialState(serialSetting, false);
        }

        /// <summary>
        /// 删除网口服务器
        /// </summary>
        /// <param name="tcpServerSetting"></param>
        internal async Task DeleteTcpServer(StationTcpServerTreeNode tcpServerSetting)
        {
            object? obj = tcpServerSetting.Tag;
            if (obj is null || obj is not TcpSetting)
            {
                return;
            }

            var _tcpServerSetting = (TcpSetting)obj!;

            if (Application.Current.ShowWindowsConfirm(owner, Application.Current.FindResourceSafe<string>("Text_TcpServer_Delete_Confirm"))
                == MessageBoxResult.OK)
            {
                await Application.Current.ShowNotMainProgressDialogTask(async (ph) =>
                {
                    // Stations still under the TCP node block the delete; they have to be moved or
                    // deleted first.
                    if (tcpServerSetting.Children.Any())
                    {
                        throw new VerifyException(Application.Current.FindResourceSafe<string>("Text_TcpServer_Can_Not_Delete"));
                    }
                    await stationManager.DeleteTcpServerSetting(_tcpServerSetting.Id);
                    await LoadStation();
                }, owner, exFormatter: ex =>
                {
                    return ExceptionsHelper.GetFriendlyError(ex);
                }, exHandler: (ex, err) => { logger.LogError(ex, err); });
            }
        }

        /// <summary>
        /// 启动网口服务器
        /// </summary>
        /// <param name="tcpSetting"></param>
        internal async Task SwitchTcpStateToRun(StationTcpServerTreeNode tcpSetting)
        {
            // The two TCP entry points only fix the running flag passed to SwitchTcpState.
            await SwitchTcpState(tcpSetting, true);
        }

        /// <summary>
        /// 停止网口服务器
        /// </summary>
        /// <param name="tcpSetting"></param>
        internal async Task SwitchTcpStateToStop(StationTcpServerTreeNode tcpSetting)
        {
            await SwitchTcpState(tcpSetting, false);
        }

        /// <summary>
        /// 启动设备
        /// </summary>
        /// <param name="station"></param>
        internal async Task SwitchStationStateToRun(StationTreeNode station)
        {
            // Station start and stop both go through SwitchStationState, which checks the channel
            // when starting.
            await SwitchStationState(station, true);
        }

        /// <summary>
        /// 停止设备
        /// </summary>
        /// <param name="station"></param>
        internal async Task SwitchStationStateToStop(StationTreeNode station)
        {
            await SwitchStationState(station, false);
        }

        /// <summary>
        /// 修改Id
        /// </summary>
        /// <param name="station"></param>
        internal async Task ChangeCommId(StationTreeNode station)
        {
            object? obj = station.Tag;
            if (obj is null || obj is not Station)
            {
                return;
            }

            var _station = (Station)obj!;
            // A station with AllowComm false has no id to change, so only a warning is shown.
            if (!_station.AllowComm)
            {
                Application.Current.ShowWindowsMessageBox(owner, Application.Current.FindResourceSafe<string>("Text_Change_Comm_Id_Hot_Allow_Comm"), icon: MessageBoxImage.Warning);
                return;
            }
            //修改串口通道设备的Id，需要先查询通道下接的设备数量，如果大于1个，不能修改
            if (_station.CommType == StationCommType.Serial)
            {
                // Per the comment above, a channel with more than one station refuses the change;
                // the list includes the station itself, so a length of 1 passes.
                var list = await stationManager.GetStationByDT(_station.CommConfig!.Value);
                if (list.Length > 1)
                {
                    Application.Current.ShowWindowsMessageBox(owner, Application.Current.FindResourceSafe<string>("Text_Change_Comm_Id_Serial_Muti_Devices"), icon: MessageBoxImage.Warning);
                    return;
                }
            }

            if (_station.CommType == StationCommType.Tcp)
            {
                // Same rule for TCP channels, with its own warning text.
                var list = await stationManager.GetStationByDT(_station.CommConfig!.Value);
                if (list.Length > 1)
                {
                    Application.Current.ShowWindowsMessageBox(owner, Application.Current.FindResourceSafe<string>("Text_Change_Comm_Id_Tcp_Muti_Devices"), icon: MessageBoxImage.Warning);
                    return;
                }
            }

            _ = Application.Current.OpenNewWindowDialog<ChangeDeviceIdView, ChangeDeviceIdViewModel>(out var ret, owner: owner, parameters: [
                 new NamedParameter("station",_station)
            ]);
            // The tree is rebuilt after a successful change so the station node shows the stored
            // values.
            if (ret == true)
            {
                await Application.Current.ShowProgressDialogTask(async (ph) =>
                {
                    await LoadStation();
                }, ownerHost: owner.DialogHostId, exFormatter: ex =>
                {
                    return ExceptionsHelper.GetFriendlyError(ex);
                }, exHandler: (ex, err) => { logger.LogError(ex, err); }, fixedHeight: 100);
            }
        }

        /// <summary>
        /// Context-menu version of the production information action; it works on the node passed
        /// in rather than on the selection, with the same point-group checks.
        /// </summary>
        internal void ViewProductionInformation(StationTreeNode station)
        {
            object? obj = station.Tag;
            if (obj is null || obj is not Station)
            {
                return;
            }

            var _station = (Station)obj!;

            var stationId = _station?.Id;
            if (station is not null && stationId is Guid)
            {
                // The station must still be in the current tree under id "S_" plus its Guid;
                // otherwise nothing happens.
                if (StationNode.TryFindByNodeId($"S_{stationId}", out var node))
                {
                    if (_station as Station is null)
                    {
                        throw new VerifyException(Application.Current.FindResourceSafe<string>("Text_No_Station_Selected"));
                    }

                    // TryGetPoints2 returning false and finding no displayable Info group both
                    // lead to the same information box, and the dialog is not opened.
                    if (pointManager.TryGetPoints2(stationId.Value,
                        out var gps, out var psps, out var apoints, out var gpoints, out var bpoints))
                    {
                        if (gps.Where(i => i.Type == PointType.Info).Where(i => i.GroupDisplay).Count() <= 0)
                        {
                            Application.Current.ShowWindowsMessageBox(owner, Resources.Language.Resources.Info_No_Info_Point_Group, icon: MessageBoxImage.Information);
                            return;
                        }
                    }
                    else
                    {
                        Application.Current.ShowWindowsMessageBox(owner, Resources.Language.Resources.Info_No_Info_Point_Group, icon: MessageBoxImage.Information);
                        return;
                    }

                    // The Station from the node's Tag goes to the production information view
                    // model as "station".
                    _ = Application.Current.OpenNewWindowDialog<ProductionInformationView, ProductionInformationViewModel>(out var ret, owner: owner, parameters: [
                        new NamedParameter("station",_station)
                    ]);
                }
            }
        }
    }
}

/*
 * Exports archive data for the stations the user picks, writing one .xlsx file per station into a
 * chosen folder. Loaded fills Stations sorted by name with NumericStringComparer and gives each
 * StationViewModel a callback that recomputes the select-all flag. IsAllItems1Selected pushes its
 * value down to every station. Confirm snapshots the selected stations and calls
 * IStationManager.ExportArchiveData for each one inside the progress dialog helper, reporting
 * percentage progress, then on success shows a message and closes the owner.
 */
using CoreLib.Utils;
using CoreLib.Wpf;
using CoreLib.Wpf.Controls;
using CoreLib.Wpf.Domain;
using CoreLib.Wpf.Mvvm;
using ValmeTor.Exceptions;
using ValmeTor.Resources.Language;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Abstractions = ValmeTor.Abstractions;
using CoreLib.Exceptions;

namespace ValmeTor.ViewModels
{
    /// <summary>
    /// 数据历史导出
    /// </summary>
    internal class HistoryExportViewModel : BaseViewModel
    {
        private readonly SimpleWindow owner;
        private readonly ILogger<ProductImportViewModel> logger;
        private readonly Abstractions.IStationManager stationManager;
        /// <summary>
        /// Starts as an empty collection so the select-all setter works before Loaded replaces it.
        /// </summary>
        private ObservableCollection<StationViewModel> stations = new ObservableCollection<StationViewModel>();
        private string filePath;
        private bool isAllItems1Selected;

        public HistoryExportViewModel(SimpleWindow owner, ILogger<ProductImportViewModel> logger, Abstractions.IStationManager stationManager)
        {
            this.owner = owner ?? throw new ArgumentNullException(nameof(owner));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.stationManager = stationManager ?? throw new ArgumentNullException(nameof(stationManager));
        }

        /// <summary>
        /// 保存路径
        /// </summary>
        public string FilePath
        {
            get => filePath;
            set => SetProperty(ref filePath, value);
        }

        /// <summary>
        /// 全选（所有Item1）
        /// </summary>
        public bool IsAllItems1Selected
        {
            get => isAllItems1Selected;
            set
            {
                SetProperty(ref isAllItems1Selected, value);
                // Copies the select-all value onto every station now in the list; a change to a
                // single station flows the other way through the callback set in Loaded.
                foreach (var item in stations)
                {
                    item.IsSelected = value;
                }
            }
        }

        /// <summary>
        /// 场站列表
        /// </summary>
        public ObservableCollection<StationViewModel> Stations
        {
            get => stations;
            set => SetProperty(ref stations, value);
        }

        /// <summary>
        /// 加载事件处理
        /// </summary>
        public ICommand LoadedCommand
        {
            get
            {
                return new AsyncAnotherCommandImplementation(Loaded);
            }
        }

        /// <summary>
        /// 取消保存命令
        /// </summary>
        public ICommand CancelCommand
        {
            get
            {
                return new AnotherCommandImplementation(Cancel);
            }
        }

        /// <summary>
        /// 确定命令
        /// </summary>
        public ICommand ConfirmCommand
        {
            get
            {
                return new AsyncAnotherCommandImplementation(Confirm);
            }
        }

        private async Task Loaded(object? obj)
        {
            await Application.Current.ShowNotMainProgressDialogTask(
                async ph =>
                {
                    var stations = await stationManager.GetStations();
                    // The setter replaces the whole collection at once with the sorted, wrapped
                    // stations rather than adding them one by one.
                    Stations = new ObservableCollection<StationViewModel>(stations.OrderBy(i => i.Name, new NumericStringComparer()).Select(i => new StationViewModel(i.Id, i.Name, f =>
                    {
                        // Recomputes select-all from each station's IsSelected through And and
                        // writes the backing field, so the setter's push to every station is not
                        // triggered; this.stations by then refers to the collection built here.
                        isAllItems1Selected = this.stations.Select(a => a.IsSelected).And(c => c);
                        // Because the field was written directly, the change notification for
                        // IsAllItems1Selected is raised by hand.
                        this.RaisePropertyChanged(nameof(IsAllItems1Selected));
                    })).ToArray());
                },
                owner,
                null,
                null,
                ex =>
                {
                    return ExceptionsHelper.GetFriendlyError(ex);
                },
                (ex, err) =>
                {
                    logger.LogError(ex, err);
                }
                );
        }

        private void Cancel(object? obj)
        {
            owner.DialogResult = false;
            owner.Close();
        }

        private async Task Confirm(object? obj)
        {
            // Selected stations are captured before the dialog starts, so later ticks do not
            // change which files get written.
            var _stations = stations.Where(i => i.IsSelected).ToList();
            // The date format resource is read on the UI dispatcher.
            var dateFormat = Application.Current.Invoke(() => { return Resources.Language.Resources.Format_Date_History; });
            await Application.Current.ShowNotMainProgressDialogTask(async ph =>
            {
                int i = 0;
                foreach (var station in _stations)
                {
                    var date = DateTimeOffset.Now;
                    // Each file name is the station name, an underscore and the current time in
                    // that format, plus .xlsx; the time is read again for each station.
                    var name = Path.Combine(filePath, station.Name + "_" + date.ToString(dateFormat) + ".xlsx");
                    await stationManager.ExportArchiveData(name, station.Id);
                    // Progress is the share of stations done times 100; for example, with 4
                    // stations it reports 25, 50, 75 and 100.
                    ph?.Invoke(++i / (double)_stations.Count * 100);
                }
                if (_stations.Count > 1)
                {
                    // After a multi-station export, the task waits half a second before the helper
                    // carries on.
                    await Task.Delay(500);
                }
            },
            owner,
            () =>
            {
                // An empty folder path is rejected using the product import not-selected text.
                ThrowHelper.CheckNullOrEmpty(filePath, Application.Current.FindResourceSafe<string>("Text_Product_Import_Select_File_Not_Selected"));
                // The request is rejected when no station in the list has IsSelected set.
                ThrowHelper.CheckEmpty(stations, i => i.IsSelected, Application.Current.FindResourceSafe<string>("Text_History_Export_Select_Station_Not_Selected"));
                return Task.FromResult(true);
            },
            null,
            ex =>
            {
                return ExceptionsHelper.GetFriendlyError(ex);
            },
            (ex, err) =>
            {
                logger.LogError(ex, err);
            },
            startAfterTaskCompleted: _stations.Count == 1,
            success: () =>
            {
                Application.Current.ShowWindowsMessageBox(owner, Resources.Language.Resources.Msg_Success);
                // DialogResult true and Close run through Application.Current.Invoke so the window
                // is touched on the UI dispatcher.
                Application.Current.Invoke(() =>
                {
                    owner.DialogResult = true;
                    owner.Close();
                });
            }
                );
        }
    }
}

/*
 * Shows a stored station's details in a dialog window. When the window's LoadedCommand runs,
 * Loaded fetches product, serial and TCP settings as lookup tables keyed by Id, reloads the
 * station by its Id, and copies its fields into bindable properties. Product and communication IDs
 * are turned into display names through those tables, and the station image is decoded on the UI
 * thread. Load errors are turned into a friendly message and logged, and CancelCommand closes the
 * owner window with a false dialog result.
 */
using CoreLib.Wpf;
using CoreLib.Wpf.Controls;
using CoreLib.Wpf.Domain;
using CoreLib.Wpf.Mvvm;
using ValmeTor.Abstractions;
using ValmeTor.Exceptions;
using ValmeTor.Models;
using ValmeTor.Resources.Language;
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace ValmeTor.ViewModels
{
    /// <summary>
    /// 电站信息查看视图页的ViewModel
    /// </summary>
    internal class InfoStationViewModel : BaseViewModel
    {
        /// <summary>
        /// 名称
        /// </summary>
        private string name = string.Empty;

        /// <summary>
        /// AllowComm
        /// </summary>
        private bool allowComm = true;

        /// <summary>
        /// 依赖注入的构造函数
        /// </summary>
        /// <param name="owner"></param>
        /// <param name="station"></param>
        /// <param name="logger"></param>
        /// <param name="stationManager"></param>
        /// <exception cref="ArgumentNullException"></exception>
        public InfoStationViewModel(SimpleWindow owner, Station station, ILogger<InfoStationViewModel> logger,
            IStationManager stationManager)
        {
            // All four dependencies are checked here so that Loaded and Cancel can use them
            // without null checks.
            this.owner = owner ?? throw new ArgumentNullException(nameof(owner));
            this.stationManager = stationManager ?? throw new ArgumentNullException(nameof(stationManager));
            this.station = station ?? throw new ArgumentNullException(nameof(station));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Set 获取Name
        /// </summary>
        public string Name { 
            get => name;
            set => SetProperty(ref name, value);
        }

        /// <summary>
        /// Set 获取CommId
        /// </summary>
        public int CommId { 
            get => commId;
            set => SetProperty(ref commId, value);
        }

        /// <summary>
        /// Set 获取OwnerName
        /// </summary>
        public string OwnerName { 
            get => ownerName;
            set => SetProperty(ref ownerName, value);
        }

        /// <summary>
        /// Set 获取OwnerPhone
        /// </summary>
        public string OwnerPhone { 
            get => ownerPhone;
            set => SetProperty(ref ownerPhone, value);
        }

        /// <summary>
        /// Set 获取OwnerUnit
        /// </summary>
        public string OwnerUnit { 
            get => ownerUnit;
            set => SetProperty(ref ownerUnit, value);
        }

        /// <summary>
        /// Set 获取OwnerRemark
        /// </summary>
        public string OwnerRemark { 
            get => ownerRemark;
            set => SetProperty(ref ownerRemark, value);
        }

        /// <summary>
        /// Set 投运时间
        /// </summary>
        public string Date { 
            get => date;
            set => SetProperty(ref date, value);
        }

        /// <summary>
        /// Set 位置
        /// </summary>
        public string Location { 
            get => location;
            set => SetProperty(ref location, value);
        }

        /// <summary>
        /// Set 产品信息
        /// </summary>
        public string Product { 
            get => product;
            set => SetProperty(ref product, value);
        }

        /// <summary>
        /// Set 图像
        /// </summary>
        public ImageSource ImageSource { 
            get => imageSource;
            set => SetProperty(ref imageSource, value);
        }

        /// <summary>
        /// Set 获取是否允许通信
        /// </summary>
        public bool AllowComm { 
            get => allowComm;
            set => SetProperty(ref allowComm, value);
        }

        /// <summary>
        /// Set 获取串口号
        /// </summary>
        public string Serialport { 
            get => serialport;
            set => SetProperty(ref serialport, value);
        }

        /// <summary>
        /// Set 获取Tcp
        /// </summary>
        public string Tcp { 
            get => tcp;
            set => SetProperty(ref tcp, value);
        }
        private readonly SimpleWindow owner;
        private readonly IStationManager stationManager;
        /// <summary>
        /// Not readonly because Loaded replaces it with a freshly fetched copy; only the Id of the
        /// station passed in is used.
        /// </summary>
        private Station station;
        private readonly ILogger logger;
        private int commId;
        private string ownerName;
        private string ownerPhone;
        private string ownerUnit;
        private string ownerRemark;
        private string date;
        private string location;
        private string product;
        private string serialport;
        private string tcp;
        private ImageSource imageSource;

        /// <summary>
        /// 获取窗口加载时执行的命令
        /// </summary>
        public ICommand LoadedCommand => new AsyncAnotherCommandImplementation(Loaded);

        /// <summary>
        /// 取消命令
        /// </summary>
        public ICommand CancelCommand => new AnotherCommandImplementation(Cancel);

        private async Task Loaded(object obj)
        {
            // The whole load runs inside this callback, given the owner window; the formatter
            // turns an exception into text with ExceptionsHelper, and the handler logs the
            // exception together with that text.
            await Application.Current.ShowNotMainProgressDialogTask(async ph =>
            {
                // ToDictionary throws ArgumentException on duplicate Ids; these tables are later
                // looked up by station.Product and station.CommConfig.
                var products = (await stationManager.GetProducts()).ToDictionary(i => i.Id);
                var serials = (await stationManager.GetSerialSettings()).ToDictionary(i => i.Id);
                var tcps = (await stationManager.GetTcpSettings()).ToDictionary(i => i.Id);

                // Reloads by Id so the dialog shows stored values rather than those on the object
                // passed to the constructor.
                station = await stationManager.GetStation(station.Id);

                Name = station.Name;
                CommId = station.CommId;
                OwnerName = station.OwnerName;
                OwnerPhone = station.OwnerPhone;
                OwnerUnit = station.OwnerUnit;
                OwnerRemark = station.OwnerRemark;
                // A null Date gives a null string; otherwise the date is formatted with the
                // localized Format_DateTime resource.
                Date = station.Date?.ToString(Resources.Language.Resources.Format_DateTime);
                Location = station.Location;
                // The local product hides the field of the same name; an unknown Id leaves it
                // null, so Product becomes null rather than throwing.
                products.TryGetValue(station.Product, out var product);
                Product = product?.Name;
                AllowComm = station.AllowComm;
                // Port and TCP names are resolved only when communication is allowed; otherwise
                // Serialport and Tcp keep their earlier values.
                if (station.AllowComm)
                {
                    switch (station.CommType)
                    {
                        case StationCommType.Serial:
                            // CommConfig.Value throws InvalidOperationException when CommConfig is
                            // null; an Id that is not in the table gives a null Serialport.
                            serials.TryGetValue(station.CommConfig.Value, out var serial);
                            Serialport = serial?.Port;
                            break;
                        case StationCommType.Tcp:
                            tcps.TryGetValue(station.CommConfig.Value, out var tcp);
                            Tcp = tcp?.Name;
                            break;
                    }
                }
                if (station.Image != null)
                {
#pragma warning disable CA1416 // 验证平台兼容性
                    // The BitmapImage is built and assigned through Application.Current.Invoke, at
                    // Normal priority, so it is created on the UI thread.
                    Application.Current.Invoke(() =>
                    {
                        var image = new BitmapImage();
                        // StreamSource is applied at EndInit, so it must be set between BeginInit
                        // and EndInit.
                        image.BeginInit();
                        image.StreamSource = new MemoryStream(station.Image);
                        image.EndInit();
                        ImageSource = image;
                    }, DispatcherPriority.Normal);
#pragma warning restore CA1416 // 验证平台兼容性
                }
            }, owner, exFormatter: ex =>
            {
                return ExceptionsHelper.GetFriendlyError(ex);
            }, exHandler: (ex, err) =>
            {
                logger.LogError(ex, err);
            });
        }

        private void Cancel(object obj)
        {
            // DialogResult is set to false before Close, so the code that opened the dialog
            // receives false.
            owner.DialogResult = false;
            owner.Close();
        }
    }
}

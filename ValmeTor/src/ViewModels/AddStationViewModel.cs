/*
 * Backs the add-station dialog. When the window loads, it fills the product, serial and TCP pick
 * lists from the station manager, and it binds every form field as a property that raises change
 * notification. On confirm it validates the input, builds a Station and hands it to
 * IStationManager.AddStation. Loading and saving both run inside ShowNotMainProgressDialogTask
 * against the owner window, with errors turned into friendly text and logged. The owner
 * SimpleWindow is closed with DialogResult true on success and false on cancel, so the caller can
 * tell whether a station was added.
 */
using CoreLib.Exceptions;
using CoreLib.Wpf;
using CoreLib.Wpf.Controls;
using CoreLib.Wpf.Domain;
using CoreLib.Wpf.Mvvm;
using CoreLib.Wpf.Mvvm.Models;
using CoreLib.Wpf.Utils;
using ValmeTor.Abstractions;
using ValmeTor.Events;
using ValmeTor.Exceptions;
using ValmeTor.Models;
using ValmeTor.Resources.Language;
using Microsoft.Extensions.Logging;
using MessagePipe;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace ValmeTor.ViewModels
{
    internal class AddStationViewModel : BaseViewModel
    {
        private readonly SimpleWindow owner;
        private readonly ILogger logger;
        private readonly IStationManager stationManager;
        private readonly IAsyncPublisher<StationInfoChangedEventArgs> stationChangedPublisher;

        /// <summary>
        /// CommId is kept as text so the bound box can hold any input; Confirm's verify step
        /// range-checks it before int.Parse turns it into a number.
        /// </summary>
        private string name = String.Empty;
        private string commId = "1";
        private string? ownerName;
        private string? ownerPhone;
        private string? ownerUnit;
        private string? ownerRemark;
        private DateTime? date;
        private string? location;
        private Guid? product;
        private Guid? serialport;
        private Guid? tcp;
        private ImageSource? imageSource;
        /// <summary>
        /// Communication is on by default, and while it stays on, Confirm requires a serial or TCP
        /// setting to be chosen.
        /// </summary>
        private bool allowComm = true;
        private ComboxItemViewModel<Guid>[] products = Array.Empty<ComboxItemViewModel<Guid>>();
        private ComboxItemViewModel<Guid?>[] serialports = Array.Empty<ComboxItemViewModel<Guid?>>();
        private ComboxItemViewModel<Guid?>[] tcps = Array.Empty<ComboxItemViewModel<Guid?>>();

        public AddStationViewModel(SimpleWindow owner, ILogger<AddStationViewModel> logger, IStationManager stationManager,
            IAsyncPublisher<StationInfoChangedEventArgs> stationChangedPublisher)
        {
            // All four dependencies are required, and a null one throws ArgumentNullException at
            // construction.
            this.owner = owner ?? throw new ArgumentNullException(nameof(owner));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.stationManager = stationManager ?? throw new ArgumentNullException(nameof(stationManager));
            this.stationChangedPublisher = stationChangedPublisher ?? throw new ArgumentNullException(nameof(stationChangedPublisher));
        }

        public string Name
        {
            get => this.name;
            set => SetProperty(ref this.name, value);
        }

        public string CommId
        {
            get => this.commId;
            set => SetProperty(ref this.commId, value);
        }

        public string? OwnerName
        {
            get => this.ownerName;
            set => SetProperty(ref this.ownerName, value);
        }

        public string? OwnerPhone
        {
            get => this.ownerPhone;
            set => SetProperty(ref this.ownerPhone, value);
        }

        public string? OwnerUnit
        {
            get => this.ownerUnit;
            set => SetProperty(ref this.ownerUnit, value);
        }

        public string? OwnerRemark
        {
            get => this.ownerRemark;
            set => SetProperty(ref this.ownerRemark, value);
        }

        public DateTime? Date
        {
            get => this.date;
            set => SetProperty(ref this.date, value);
        }

        public string? Location
        {
            get => this.location;
            set => SetProperty(ref this.location, value);
        }

        public Guid? Product
        {
            get => this.product;
            set => SetProperty(ref this.product, value);
        }

        public ImageSource? ImageSource
        {
            get => this.imageSource;
            set => SetProperty(ref this.imageSource, value);
        }

        public bool AllowComm
        {
            get => this.allowComm;
            set => SetProperty(ref this.allowComm, value);
        }

        public Guid? Serialport
        {
            get => this.serialport;
            set => SetProperty(ref this.serialport, value);
        }

        public Guid? Tcp
        {
            get => this.tcp;
            set => SetProperty(ref this.tcp, value);
        }

        public ComboxItemViewModel<Guid>[] Products
        {
            get => this.products;
            set => SetProperty(ref this.products, value);
        }

        public ComboxItemViewModel<Guid?>[] Serialports
        {
            get => this.serialports;
            set => SetProperty(ref this.serialports, value);
        }

        public ComboxItemViewModel<Guid?>[] Tcps
        {
            get => this.tcps;
            set => SetProperty(ref this.tcps, value);
        }

        /// <summary>
        /// Each get of these command properties constructs a new command object that wraps the
        /// matching private method.
        /// </summary>
        public ICommand LoadedCommand => new AsyncAnotherCommandImplementation(Loaded);
        public ICommand CancelCommand => new AnotherCommandImplementation(Cancel);
        public ICommand ConfirmCommand => new AsyncAnotherCommandImplementation(Confirm);

        private async Task Loaded(object obj)
        {
            await Application.Current.ShowNotMainProgressDialogTask(async ph =>
            {
                // Products get no empty entry because a station must have a product. The serial
                // and TCP lists below start with a null "--" item so the user can leave that link
                // unset.
                var products = await this.stationManager.GetProducts();
                this.Products = Array.Empty<ComboxItemViewModel<Guid>>()
                    .Concat(products.Select(i => new ComboxItemViewModel<Guid>(i.Id, i.Name)))
                    .ToArray();

                var serialSettings = await this.stationManager.GetSerialSettings();
                this.Serialports = new[]
                    {
                        new ComboxItemViewModel<Guid?>(null, "--")
                    }
                    .Concat(serialSettings.Select(i => new ComboxItemViewModel<Guid?>(i.Id, i.Port)))
                    .ToArray();

                var tcpSettings = await this.stationManager.GetTcpSettings();
                this.Tcps = new[]
                    {
                        new ComboxItemViewModel<Guid?>(null, "--")
                    }
                    .Concat(tcpSettings.Select(i => new ComboxItemViewModel<Guid?>(i.Id, i.Name)))
                    .ToArray();
            }, owner, null, null, ex => ex.GetFriendlyError(), exHandler: (ex, err) =>
            {
                // Failures while loading are logged together with the friendly message produced by
                // GetFriendlyError.
                logger.LogError(ex, err);
            });
        }

        private void Cancel(object obj)
        {
            // Setting DialogResult to false before Close lets the code that opened the dialog see
            // that it was cancelled.
            this.owner.DialogResult = false;
            this.owner.Close();
        }

        private async Task Confirm(object obj)
        {
            // Computed once here so the verify and save delegates see the same values. Serial wins
            // over TCP when both are picked, and turning AllowComm off forces None whatever is
            // selected. Example: AllowComm true, Serialport null and Tcp set gives Tcp, and
            // commConfig below becomes the Tcp id.
            StationCommType commType = this.allowComm
                ? this.serialport != null ? StationCommType.Serial
                    : this.tcp != null ? StationCommType.Tcp : StationCommType.None
                : StationCommType.None;
            Guid? commConfig = commType switch
            {
                StationCommType.None => null,
                StationCommType.Tcp => this.tcp,
                StationCommType.Serial => this.serialport,
                _ => null
            };

            // Inside the saved Station, only a BitmapImage becomes image bytes, converted through
            // Application.Current.Invoke because a WPF BitmapImage belongs to the thread that
            // created it unless frozen; any other ImageSource saves no image. IsRunning takes the
            // cached running status of the chosen communication setting, awaits the real status
            // when the cache gives null, and is true when no setting is chosen.
            await Application.Current.ShowNotMainProgressDialogTask(async ph =>
            {
                // The Value access and int.Parse here rely on the verify delegate below rejecting
                // a missing product and a comm id outside 1 to 247. The Station is built with
                // Guid.Empty as its id.
                var station = new Station(Guid.Empty, this.product!.Value)
                {
                    Name = this.name,
                    CommId = int.Parse(this.commId),
                    OwnerName = this.ownerName,
                    OwnerPhone = this.ownerPhone,
                    OwnerUnit = this.ownerUnit,
                    OwnerRemark = this.ownerRemark,
                    Date = this.date,
                    Location = this.location,
                    Image = this.imageSource is System.Windows.Media.Imaging.BitmapImage
                        ? Application.Current.Invoke(() => ((System.Windows.Media.Imaging.BitmapImage)this.imageSource).ToBytes()) : null,
                    AllowComm = this.allowComm,
                    CommType = commType,
                    CommConfig = commConfig,
                    IsRunning = commConfig is { } gId
                        ? this.stationManager.GetDTRunningStatus(gId) ?? await this.stationManager.GetRealDTRunningStatus(gId)
                        : true
                };

                await this.stationManager.AddStation(station);
            }, this.owner, verify: async () =>
            {
                // These checks throw with localized messages built from resource templates.
                // CheckInt32 both validates the comm id and returns it parsed, limited to 1
                // through 247.
                ThrowHelper.CheckNullOrEmpty(this.name, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty")!, Application.Current.FindResourceSafe<string>("Text_Name")));
                var _commid = ThrowHelper.CheckInt32(CommId, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_Out_Of_Range_Integer")!, Application.Current.FindResourceSafe<string>("Text_Comm_Id"), "1~247"), 1, 247);
                ThrowHelper.CheckNull(this.product, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty")!, Application.Current.FindResourceSafe<string>("Text_Product")));

                var stations = await this.stationManager.GetStations();
                // Names are compared with exact, case-sensitive string equality against every
                // existing station.
                if (stations.Count(i => i.Name.Equals(this.name)) > 0)
                {
                    throw new VerifyException(Resources.Language.Resources.Err_Already_Has_Station);
                }

                if (this.allowComm)
                {
                    // With communication on, a null commConfig means neither a serial nor a TCP
                    // setting was picked.
                    ThrowHelper.CheckNull(commConfig, Application.Current.FindResourceSafe<string>("Text_Add_Station_Not_Select_Serial_Tcp_Error"));

                    if (commType == StationCommType.Serial)
                    {
                        var serial = await this.stationManager.GetSerialSettings();

                        // A comm id must be unique among the stations already on the same serial
                        // setting, matched on the second tuple element. The TCP branch below
                        // applies the same rule with its own message.
                        var dts = await this.stationManager.GetStationByDT(commConfig!.Value);
                        if (dts.Count(i => i.Item2 == _commid) > 0)
                        {
                            throw new VerifyException(Resources.Language.Resources.Err_Serial_Already_Has_CommId);
                        }
                    }

                    if (commType == StationCommType.Tcp)
                    {
                        var tcps = await this.stationManager.GetTcpSettings();

                        var dts = await this.stationManager.GetStationByDT(commConfig!.Value);
                        if (dts.Count(i => i.Item2 == _commid) > 0)
                        {
                            throw new VerifyException(Resources.Language.Resources.Err_Tcps_Already_Has_CommId);
                        }
                    }
                }

                return true;
            }, null, ex => ex.GetFriendlyError(), exHandler: (ex, err) =>
            {
                logger.LogError(ex, err);
            }, success: () =>
            {
                // On success a message box is shown first, and then the dialog closes with
                // DialogResult true via Application.Current.Invoke.
                Application.Current.ShowWindowsMessageBox(this.owner, Resources.Language.Resources.Msg_Success, String.Empty);
                Application.Current.Invoke(() =>
                {
                    this.owner.DialogResult = true;
                    this.owner.Close();
                });
            });
        }
    }
}

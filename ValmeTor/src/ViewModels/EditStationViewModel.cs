/*
 * Edits an existing station in a dialog window. Loaded fills the product, serial and TCP choice
 * lists, reloads the station by its Id and copies its fields into bindable properties. Confirm
 * works out the communication type and channel from the selections, checks the input in the verify
 * callback, then sends a new Station built from the properties to EditStation. On success it shows
 * a message and closes the window with DialogResult true; Cancel closes it with false. The station
 * field is shared state: Loaded replaces it, and Confirm reads its Id, Product and IsRunning.
 */
using CoreLib.Exceptions;
using CoreLib.Wpf;
using CoreLib.Wpf.Controls;
using CoreLib.Wpf.Domain;
using CoreLib.Wpf.Mvvm;
using CoreLib.Wpf.Mvvm.Models;
using CoreLib.Wpf.Utils;
using ValmeTor.Abstractions;
using ValmeTor.Exceptions;
using ValmeTor.Models;
using ValmeTor.Resources.Language;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace ValmeTor.ViewModels
{
    internal class EditStationViewModel : BaseViewModel
    {
        /// <summary>
        /// Name and CommId start empty rather than null; CommId is kept as text for editing and is
        /// only parsed to an int in Confirm, after verify has checked it.
        /// </summary>
        private string name = string.Empty;
        private string commId = string.Empty;
        private string ownerName;
        private string ownerPhone;
        private string ownerUnit;
        private string ownerRemark;
        private DateTime? date;
        private string location;
        private Guid? product;
        private Guid? serialport;
        private Guid? tcp;
        /// <summary>
        /// Defaults to true until Loaded copies the stored AllowComm value.
        /// </summary>
        private bool allowComm = true;
        private ImageSource imageSource;
        /// <summary>
        /// The choice lists start as empty arrays, so bindings see no null before Loaded fills
        /// them.
        /// </summary>
        private ComboxItemViewModel<Guid>[] products = Array.Empty<ComboxItemViewModel<Guid>>();
        private ComboxItemViewModel<Guid?>[] serialports = Array.Empty<ComboxItemViewModel<Guid?>>();
        private ComboxItemViewModel<Guid?>[] tcps = Array.Empty<ComboxItemViewModel<Guid?>>();

        private readonly SimpleWindow owner;
        private readonly ILogger logger;
        private readonly IStationManager stationManager;
        /// <summary>
        /// Not readonly because Loaded swaps in a freshly fetched copy; the instance passed to the
        /// constructor only supplies the Id.
        /// </summary>
        private Station station;

        public EditStationViewModel(SimpleWindow owner, ILogger<EditStationViewModel> logger,Station station, IStationManager stationManager)
        {
            this.owner = owner ?? throw new ArgumentNullException(nameof(owner));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.stationManager = stationManager ?? throw new ArgumentNullException(nameof(stationManager));
            this.station = station ?? throw new ArgumentNullException(nameof(station));
        }

        #region Properties
        public string Name { get => name; set => SetProperty(ref name, value); }
        public string CommId { get => commId; set => SetProperty(ref commId, value); }
        public string OwnerName { get => ownerName; set => SetProperty(ref ownerName, value); }
        public string OwnerPhone { get => ownerPhone; set => SetProperty(ref ownerPhone, value); }
        public string OwnerUnit { get => ownerUnit; set => SetProperty(ref ownerUnit, value); }
        public string OwnerRemark { get => ownerRemark; set => SetProperty(ref ownerRemark, value); }
        public DateTime? Date { get => date; set => SetProperty(ref date, value); }
        public string Location { get => location; set => SetProperty(ref location, value); }
        public Guid? Product { get => product; set => SetProperty(ref product, value); }
        public ImageSource ImageSource { get => imageSource; set => SetProperty(ref imageSource, value); }
        public bool AllowComm { get => allowComm; set => SetProperty(ref allowComm, value); }
        public Guid? Serialport { get => serialport; set => SetProperty(ref serialport, value); }
        public Guid? Tcp { get => tcp; set => SetProperty(ref tcp, value); }
        public ComboxItemViewModel<Guid>[] Products { get => products; set => SetProperty(ref products, value); }
        public ComboxItemViewModel<Guid?> [] Serialports { get => serialports; set => SetProperty(ref serialports, value); }
        public ComboxItemViewModel<Guid?>[] Tcps { get => tcps; set => SetProperty(ref tcps, value); }
        #endregion

        #region Commands
        /// <summary>
        /// Each read of a command property builds a new command object around the same handler
        /// method.
        /// </summary>
        public ICommand LoadedCommand => new AsyncAnotherCommandImplementation(Loaded);
        public ICommand CancelCommand => new AnotherCommandImplementation(Cancel);
        public ICommand ConfirmCommand => new AsyncAnotherCommandImplementation(Confirm);
        private async Task Loaded(object obj)
        {
            await Application.Current.ShowNotMainProgressDialogTask(
                async (ph) =>
                {
                    #region Select
                    var p = await stationManager.GetProducts();
                    // Unlike the serial and TCP lists, products get no "--" entry, so a product
                    // cannot be cleared through this list.
                    Products = Array.Empty<ComboxItemViewModel<Guid>>().Concat(p.Select(i => new ComboxItemViewModel<Guid>(i.Id, i.Name))).ToArray();

                    var s = await stationManager.GetSerialSettings();
                    // The leading entry with a null value and "--" text lets the user choose no
                    // serial port; Confirm reads a null Serialport as "not serial".
                    Serialports = new ComboxItemViewModel<Guid?>[] { new ComboxItemViewModel<Guid?>(null, "--") }
                        .Concat(s.Select(i => new ComboxItemViewModel<Guid?>(i.Id, i.Port))).ToArray();

                    var t = await stationManager.GetTcpSettings();
                    // Same pattern as the serial list: a null "--" entry, then one entry per TCP
                    // setting labelled by its Name.
                    Tcps = new ComboxItemViewModel<Guid?>[] { new ComboxItemViewModel<Guid?>(null, "--") }
                        .Concat(t.Select(i => new ComboxItemViewModel<Guid?>(i.Id, i.Name))).ToArray();

                    // Reloads the station so the form shows stored values rather than whatever the
                    // caller passed in.
                    this.station = await stationManager.GetStation(this.station.Id);
                    this.Name = station.Name;
                    // CommId is stored as an int and turned into text here so it can be edited in
                    // a text field.
                    this.CommId = $"{station.CommId}";
                    this.OwnerName = station.OwnerName;
                    this.OwnerPhone = station.OwnerPhone;
                    this.OwnerUnit = station.OwnerUnit;
                    this.OwnerRemark = station.OwnerRemark;
                    this.Date = station.Date;
                    this.Location = station.Location;
                    this.Product = station.Product;
                    this.AllowComm = station.AllowComm;
                    // Only one of Serialport or Tcp is set, matching CommType; when AllowComm is
                    // false both stay null, so Confirm derives None unless the user picks a
                    // channel.
                    if (station.AllowComm)
                    {
                        switch (station.CommType)
                        {
                            case StationCommType.None: break;
                            case StationCommType.Serial: this.Serialport = station.CommConfig; break;
                            case StationCommType.Tcp: this.Tcp = station.CommConfig; break;
                        }
                    }
                    // With no stored image, ImageSource keeps its current value.
                    if (station.Image != null)
                    {
                        // The BitmapImage is built and assigned inside the Invoke callback, so
                        // ImageSource is set only after EndInit has run on the stored bytes.
                        Application.Current.Invoke(() =>
                        {
                            var img = new BitmapImage();
                            img.BeginInit();
                            img.StreamSource = new System.IO.MemoryStream(station.Image);
                            img.EndInit();
                            this.ImageSource = img;
                        }, DispatcherPriority.Normal);
                    }
                    #endregion
                }, owner,
            exFormatter: new Func<Exception, string>((ex) => ExceptionsHelper.GetFriendlyError(ex)),
            exHandler: new Action<Exception, string>((ex, err) => logger.LogError(ex, err)));
        }
        private void Cancel(object obj)
        {
            // DialogResult is set before Close so the caller sees false for a cancelled edit.
            this.owner.DialogResult = false;
            this.owner.Close();
        }
        private async Task Confirm(object obj)
        {
            // Serial wins over TCP when both are chosen. Example: allowComm true, serialport set,
            // tcp set gives Serial; allowComm true with both null gives None; allowComm false
            // gives None whatever is selected.
            var commType = allowComm switch
            {
                false => StationCommType.None,
                true => serialport switch
                {
                    null => tcp switch
                    {
                        null => StationCommType.None,
                        not null => StationCommType.Tcp
                    },
                    not null => StationCommType.Serial
                }
            };
            // Picks the Guid that matches the derived type; commType only takes the three named
            // values here, so the discard arm just makes the switch total.
            var commConfig = commType switch
            {
                StationCommType.None => null,
                StationCommType.Tcp => tcp,
                StationCommType.Serial => serialport,
                _ => (Guid?)null
            };
            await Application.Current.ShowNotMainProgressDialogTask(
                async (ph) =>
                {
                    // Product is non-null here because verify rejects a null product before this
                    // body runs; the flag tells EditStation whether the product changed.
                    bool isFireProductChangedEvent = this.station.Product != this.product!.Value;
                    // Image bytes come from the BitmapImage through Invoke, or null when no bitmap
                    // is loaded. IsRunning keeps the old value when there is no channel or the
                    // channel status is true, and becomes false when it is false; a null cached
                    // status falls back to GetRealDTRunningStatus. Example: cached status null and
                    // real status false gives IsRunning false.
                    await this.stationManager.EditStation(new Station(this.station.Id, this.product!.Value)
                    {
                        Name = this.name,
                        CommId = int.Parse(this.commId),
                        OwnerName = this.ownerName,
                        OwnerPhone = this.ownerPhone,
                        OwnerUnit = this.ownerUnit,
                        OwnerRemark = this.ownerRemark,
                        Date = this.date,
                        Location = this.location,
                        Image = this.imageSource is BitmapImage img ? Application.Current
                        .Invoke(() => img.ToBytes()) : null,
                        AllowComm = this.allowComm,
                        CommType = this.allowComm ? commType : StationCommType.None,
                        CommConfig = this.allowComm ? commConfig : null,
                        IsRunning = commConfig != null ? this.stationManager.GetDTRunningStatus(commConfig.Value) switch
                        {
                            true => this.station.IsRunning,
                            false => false,
                            null => await stationManager.GetRealDTRunningStatus(commConfig.Value) switch
                            {
                                true => this.station.IsRunning,
                                false => false
                            }
                        } : this.station.IsRunning
                    }, isFireProductChangedEvent);
                }, owner,
            verify: async () =>
            {
                // Rejects an empty name; the message fills a resource template with the localized
                // field label.
                ThrowHelper.CheckNullOrEmpty(this.name, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty"),
                    Application.Current.FindResourceSafe<string>("Text_Name")));

                // Parses CommId and bounds it to 1 through 247; the parsed value is reused below
                // for the per-channel uniqueness checks.
                var _commid = ThrowHelper.CheckInt32(this.commId,
                    string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_Out_Of_Range_Integer"), Application.Current.FindResourceSafe<string>("Text_Comm_Id"), "1~247"),
                    1, 247);

                // A null Product fails here, which is what the body's non-null assertion relies
                // on.
                ThrowHelper.CheckNull(this.product, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty"),
                    Application.Current.FindResourceSafe<string>("Text_Product")));

                var rs = await stationManager.GetStations();
                // Name uniqueness skips this station's own record and compares with string.Equals,
                // which is case-sensitive. Example: renaming to "A" fails only if another station
                // is named exactly "A".
                if (rs.Where(i => i.Id != station.Id).Where(i => i.Name.Equals(name)).Count() > 0)
                    throw new VerifyException(Resources.Language.Resources.Err_Already_Has_Station);

                // With communication off, no channel checks run, and the body stores None and a
                // null config.
                if (allowComm)
                {
                    // AllowComm on but both lists left at "--" gives a null commConfig, so the
                    // edit stops here with the "select serial or TCP" message.
                    ThrowHelper.CheckNull(commConfig, Application.Current.FindResourceSafe<string>("Text_Add_Station_Not_Select_Serial_Tcp_Error"));

                    if (commType == StationCommType.Serial)
                    {
                        var serialports = await stationManager.GetSerialSettings();
                        // Each pair holds a station Id and its comm id on the chosen channel; a
                        // clash is another station already using the same comm id on that channel.
                        var stations = await stationManager.GetStationByDT(commConfig.Value);
                        if (stations.Where(i => i.Item1 != station.Id).Where(i => i.Item2 == _commid).Count() > 0)
                            throw new VerifyException(Resources.Language.Resources.Err_Serial_Already_Has_CommId);
                    }
                    if (commType == StationCommType.Tcp)
                    {
                        var tcps = await stationManager.GetTcpSettings();
                        // Same check as for serial, against stations on the chosen TCP channel,
                        // with a TCP-specific error message.
                        var stations = await stationManager.GetStationByDT(commConfig.Value);
                        if (stations.Where(i => i.Item1 != station.Id).Where(i => i.Item2 == _commid).Count() > 0)
                            throw new VerifyException(Resources.Language.Resources.Err_Tcps_Already_Has_CommId);
                    }
                }
                // Reaching here means every check passed; any failure above has already thrown.
                return true;
            },
            exFormatter: new Func<Exception, string>((ex) => ExceptionsHelper.GetFriendlyError(ex)),
            exHandler: (ex, err) => logger.LogError(ex, err), success: () =>
            {
                // The success message is shown before the window closes; DialogResult true then
                // tells the caller the station was saved.
                Application.Current.ShowWindowsMessageBox(this.owner, Resources.Language.Resources.Msg_Success);
                Application.Current.Invoke(() =>
                {
                    this.owner.DialogResult = true;
                    this.owner.Close();
                });
            });
        }
        #endregion
    }
}

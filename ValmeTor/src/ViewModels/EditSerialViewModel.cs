/*
 * View model for a dialog that edits one existing serial-port setting. The Loaded command fills
 * the option lists and copies the edited setting into bindable properties. Confirm checks that a
 * port was chosen and that no other setting already uses it, then saves through the station
 * manager inside a progress dialog and closes the owner window with a true result. Cancel closes
 * it with false.
 */
using System.IO;
using System.IO.Ports;
using System.Windows;
using System.Windows.Input;
using CoreLib.Exceptions;
using CoreLib.IO.Ports;
using CoreLib.Utils;
using CoreLib.Wpf;
using CoreLib.Wpf.Controls;
using CoreLib.Wpf.Domain;
using CoreLib.Wpf.Mvvm;
using ValmeTor.Abstractions;
using ValmeTor.Exceptions;
using ValmeTor.Models;
using Microsoft.Extensions.Logging;

namespace ValmeTor.ViewModels {
    /// <summary>
    /// 编辑串口的视图模型
    /// </summary>
    internal class EditSerialViewModel : BaseViewModel {
        private readonly SimpleWindow owner;
        private readonly ILogger logger;
        private readonly IStationManager stationManager;
        /// <summary>
        /// The setting being edited: its Id is reused on save and its Port is the baseline for the
        /// duplicate check.
        /// </summary>
        private readonly SerialSetting serial;
        private string[] ports = Array.Empty<string>();
        public string[] Ports {
            get => ports;
            set => SetProperty(ref ports, value);
        }
        private int[] baudRates = Array.Empty<int>();
        public int[] BaudRates {
            get => baudRates;
            set => SetProperty(ref baudRates, value);
        }
        private Parity[] parities = Array.Empty<Parity>();
        public Parity[] Parities {
            get => parities;
            set => SetProperty(ref parities, value);
        }
        private int[] dataBitses = Array.Empty<int>();
        public int[] DataBitses {
            get => dataBitses;
            set => SetProperty(ref dataBitses, value);
        }
        private int[] stopBitses = Array.Empty<int>();
        public int[] StopBitses {
            get => stopBitses;
            set => SetProperty(ref stopBitses, value);
        }
        private string port = default!;
        public string Port {
            get => port;
            set => SetProperty(ref port, value);
        }
        private int baudRate;
        public int BaudRate {
            get => baudRate;
            set => SetProperty(ref baudRate, value);
        }
        private Parity parity;
        public Parity Parity {
            get => parity;
            set => SetProperty(ref parity, value);
        }
        private int stopBits;
        public int StopBits {
            get => stopBits;
            set => SetProperty(ref stopBits, value);
        }
        /// <summary>
        /// Every dependency is required, and a null argument throws ArgumentNullException.
        /// </summary>
        public EditSerialViewModel(SimpleWindow owner, ILogger<SettingSerialViewModel> logger,
            IStationManager stationManager, SerialSetting serial) {
            this.owner = owner ?? throw new ArgumentNullException(nameof(owner));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.stationManager = stationManager ?? throw new ArgumentNullException(nameof(stationManager));
            this.serial = serial ?? throw new ArgumentNullException(nameof(serial));
        }
        #region Command
        public ICommand LoadedCommand => new AnotherCommandImplementation(Loaded);
        private void Loaded(object? obj) {
            Ports = SerialPortExtension.GetPortNames();
            BaudRates = new[] { 300, 600, 1200, 2400, 4800, 9600, 14400, 19200, 38400, 56000, 57600, 115200, 128000, 230400 };
            Parities = Enum.GetValues(typeof(Parity)).Cast<Parity>().ToArray();
            DataBitses = new[] { 8, 7 };
            StopBitses = new[] { 1, 2 };
            // Defaults are set first and then overwritten by the edited setting's values below, so
            // the bound controls end up showing the stored setting.
            BaudRate = 115200;
            Parity = Parity.None;
            StopBits = 1;
            Port = serial.Port;
            BaudRate = serial.BaudRate;
            Parity = serial.Parity;
            // The StopBits enum is cast to int so it matches the 1 or 2 offered in StopBitses
            // (StopBits.One is 1 and StopBits.Two is 2).
            StopBits = (int)serial.StopBits;
        }
        public ICommand OpenDeviceManagerCommand => new AnotherCommandImplementation(OpenDeviceManager);
        private void OpenDeviceManager(object? obj) {
            // Opens the Device Manager snap-in from the system folder so the user can look up
            // which ports exist.
            ProcessExtensions.Run(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "devmgmt.msc"));
        }
        public ICommand CancelCommand => new AnotherCommandImplementation(Cancel);
        private void Cancel(object? obj) {
            // A false DialogResult tells the caller that nothing was saved.
            owner.DialogResult = false;
            owner.Close();
        }
        public ICommand ConfirmCommand => new AsyncAnotherCommandImplementation(async obj => {
            await Application.Current.ShowNotMainProgressDialogTask(async ph => {
                // The duplicate check runs only when the port changed: editing COM3 to COM5 while
                // another setting uses COM5 throws VerifyException, but keeping COM3 skips the
                // check.
                var items = await stationManager.GetSerialSettings();
                //判断是否重复
                if (serial.Port != port && items.Count(i => i.Port == port) > 0)
                    throw new VerifyException(ValmeTor.Resources.Language.Resources.Err_Edit_Serial_Port_Exist);
                // The save keeps the original Id. IsRunning is copied from an existing item with
                // the chosen port, so an unchanged port keeps its own state, and it is true when
                // no item matches.
                await stationManager.AddSerialSetting(new SerialSetting(serial.Id, port, baudRate, parity, (StopBits)stopBits, items?.FirstOrDefault(i => i.Port.Equals(port))?.IsRunning ?? true));
            }, owner, () => {
                // This check runs as a separate delegate passed to the progress dialog, and an
                // empty port throws with a localized message built from a template and the field
                // label.
                ThrowHelper.CheckNullOrEmpty(port, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty"), Application.Current.FindResourceSafe<string>("Text_Serial_Port")));
                return Task.FromResult(true);
            }, null, ex => ExceptionsHelper.GetFriendlyError(ex, null), (ex, err) => logger.LogError(ex, err),
            true, true, true, 100d, false, null, () => {
                // The last callback sets DialogResult to true and closes the window, dispatched
                // through Application.Current.Invoke at Normal priority.
                Application.Current.Invoke(() => {
                    owner.DialogResult = true;
                    owner.Close();
                }, System.Windows.Threading.DispatcherPriority.Normal);
            });
        });
        #endregion
    }
}

/*
 * Backs a dialog for adding a serial-port setting: when the view loads it fills the option lists
 * and default values that the view binds to, and its commands open Device Manager, cancel, or
 * confirm. Confirm runs inside a progress dialog on the owner window. It first checks that a port
 * was chosen, then reads the existing serial settings and saves a new one built from the selected
 * values. It sets the owner's DialogResult to true and closes the window only on success; Cancel
 * sets it to false and closes.
 */
using CoreLib;
using CoreLib.IO.Ports;
using CoreLib.Utils;
using CoreLib.Wpf;
using CoreLib.Wpf.Controls;
using CoreLib.Wpf.Domain;
using CoreLib.Wpf.Mvvm;
using ValmeTor.Abstractions;
using ValmeTor.Models;
using Microsoft.Extensions.Logging;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Windows.Input;
using System.Windows.Media;
using Application = System.Windows.Application;
using Clipboard = System.Windows.Clipboard;
using FontFamily = System.Windows.Media.FontFamily;
using ValmeTor.Exceptions;
using CoreLib.Exceptions;

namespace ValmeTor.ViewModels
{
	internal class SettingSerialViewModel : BaseViewModel
	{
		private readonly SimpleWindow owner;
		private readonly ILogger logger;
		private readonly IStationManager stationManager;

		/// <summary>
		/// The option arrays start empty rather than null, so the view has something to bind to
		/// before Loaded fills them.
		/// </summary>
		private string[] ports = new string[0];
		private int[] baudRates = new int[0];
		private Parity[] parities = new Parity[0];
		private int[] dataBitses = new int[0];
		private int[] stopBitses = new int[0];

		private string port;
		private int baudRate;
		private Parity parity;
		private int stopBits;

		public SettingSerialViewModel(SimpleWindow owner, ILogger<SettingSerialViewModel> logger, IStationManager stationManager)
		{
			// A null dependency throws ArgumentNullException right away, so later code never needs
			// to check these fields.
			this.owner = owner ?? throw new ArgumentNullException(nameof(owner));
			this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
			this.stationManager = stationManager ?? throw new ArgumentNullException(nameof(stationManager));
		}

		public string[] Ports { get => ports; set => SetProperty(ref ports, value); }
		public int[] BaudRates { get => baudRates; set => SetProperty(ref baudRates, value); }
		public Parity[] Parities { get => parities; set => SetProperty(ref parities, value); }
		public int[] DataBitses { get => dataBitses; set => SetProperty(ref dataBitses, value); }
		public int[] StopBitses { get => stopBitses; set => SetProperty(ref stopBitses, value); }

		public string Port { get => port; set => SetProperty(ref port, value); }
		public int BaudRate { get => baudRate; set => SetProperty(ref baudRate, value); }
		public Parity Parity { get => parity; set => SetProperty(ref parity, value); }
		public int StopBits { get => stopBits; set => SetProperty(ref stopBits, value); }

		public ICommand LoadedCommand => new AnotherCommandImplementation(Loaded);
		public ICommand OpenDeviceManagerCommand => new AnotherCommandImplementation(OpenDeviceManager);
		public ICommand CancelCommand => new AnotherCommandImplementation(Cancel);
		public ICommand ConfirmCommand => new AsyncAnotherCommandImplementation(Confirm);

		private void Loaded(object obj)
		{
			// Lists the ports that exist when the view loads, so a device plugged in later is not
			// shown until this runs again.
			Ports = SerialPortExtension.GetPortNames();
			BaudRates = new int[] { 300, 600, 1200, 2400, 4800, 9600, 14400, 19200, 38400, 56000, 57600, 115200, 128000, 230400 };
			Parities = Enum.GetValues(typeof(Parity)).Cast<Parity>().ToArray();
			DataBitses = new int[] { 8, 7 };
			StopBitses = new int[] { 1, 2 };

			// The defaults must be values from the lists above (115200, None, 1) so the view opens
			// with a valid selection.
			BaudRate = 115200;
			Parity = Parity.None;
			StopBits = 1;
		}

		private void OpenDeviceManager(object obj)
		{
			// Builds the full path to devmgmt.msc inside the Windows system folder, then starts it
			// through ProcessExtensions.Run.
			string fileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "devmgmt.msc");
			ProcessExtensions.Run(fileName);
		}

		private void Cancel(object obj)
		{
			owner.DialogResult = false;
			owner.Close();
		}

		private async Task Confirm(object obj)
		{
			await Application.Current.ShowNotMainProgressDialogTask(async ph =>
			{
				var settings = await stationManager.GetSerialSettings();
				// Keeps the running state of an existing entry for the same port; if there is no
				// match, or settings is null, it defaults to true. For example, an existing COM3
				// entry with IsRunning false stays false, while a new port is saved as running.
				bool isRunning = settings?.FirstOrDefault(i => i.Port.Equals(port))?.IsRunning ?? true;

				// The int is cast to the System.IO.Ports StopBits enum, so 1 becomes StopBits.One
				// and 2 becomes StopBits.Two.
				await stationManager.AddSerialSetting(new SerialSetting(Guid.Empty, port, baudRate, parity, (StopBits)stopBits, isRunning));
			},
			owner,
			() => {
				// Throws when port is null or empty, using a message built from the localized
				// "cannot be empty" template and the port label.
				ThrowHelper.CheckNullOrEmpty(port, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty"), Application.Current.FindResourceSafe<string>("Text_Serial_Port")));
				return Task.FromResult(true);
			},
			null,
			ex => ExceptionsHelper.GetFriendlyError(ex),
			(ex, err) => logger.LogError(ex, err),
			startAfterTaskCompleted: true,
			startAfterWindowLoaded: true, showProcessPercent: true, fixedHeight: 100, isDeterminate: false, progressText: null,
			success: () => Application.Current.Invoke(() =>
			{
				// Runs through Application.Current.Invoke only after the save succeeds; setting
				// DialogResult to true is what tells the caller to keep the new setting.
				owner.DialogResult = true;
				owner.Close();
			}));
		}
	}
}

using CoreLib;
using CoreLib.Exceptions;
using CoreLib.Wpf;
using CoreLib.Wpf.Controls;
using CoreLib.Wpf.Domain;
using CoreLib.Wpf.Mvvm;
using ValmeTor.Abstractions;
using ValmeTor.Exceptions;
using ValmeTor.Models;
using Microsoft.Extensions.Logging;
using System.Windows;
using System.Windows.Input;
using Application = System.Windows.Application;

namespace ValmeTor.ViewModels
{
	internal class SettingTcpViewModel : BaseViewModel
	{
		private readonly SimpleWindow owner;
		private readonly ILogger logger;
		private readonly IStationManager stationManager;

		private string name;
		private string host;
		private int? port;
		/// <summary>
		/// Client mode is preselected; Confirm turns this flag into TcpType.Client or
		/// TcpType.Server.
		/// </summary>
		private bool isClient = true;

		public SettingTcpViewModel(SimpleWindow owner, ILogger<SettingTcpViewModel> logger, IStationManager stationManager)
		{
			this.owner = owner ?? throw new ArgumentNullException(nameof(owner));
			this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
			this.stationManager = stationManager ?? throw new ArgumentNullException(nameof(stationManager));
		}

		public string Name { get => name; set => SetProperty(ref name, value); }
		public string Host { get => host; set => SetProperty(ref host, value); }
		public int? Port { get => port; set => SetProperty(ref port, value); }
		public bool IsClient { get => isClient; set => SetProperty(ref isClient, value); }

		public ICommand CancelCommand => new AnotherCommandImplementation(Cancel);
		public ICommand ConfirmCommand => new AsyncAnotherCommandImplementation(Confirm);

		private void Cancel(object obj)
		{
			owner.DialogResult = false;
			owner.Close();
		}

		private async Task Confirm(object obj)
		{
			await Application.Current.ShowNotMainProgressDialogTask(async ph =>
			{
				var settings = await stationManager.GetTcpSettings();
				// The lookup matches by name, not by endpoint, so reusing a name carries over that
				// entry's IsRunning; a new name, or a null settings list, gives true.
				bool isRunning = settings?.FirstOrDefault(i => i.Name.Equals(name))?.IsRunning ?? true;

				await stationManager.AddTcpServerSetting(new TcpSetting(Guid.Empty, name, new Uri($"tcp://{host}:{port}"), isClient ? TcpType.Client : TcpType.Server, isRunning));
			},
			owner,
			() => {
				ThrowHelper.CheckNullOrEmpty(name, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty"), Application.Current.FindResourceSafe<string>("Text_Name")));
				// The name must be 1 to 20 characters long, and the error message shows the range
				// as the text "1~20".
				ThrowHelper.CheckLength(name, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_Length"), Application.Current.FindResourceSafe<string>("Text_Name"), "1~20"), 1, 20);
				ThrowHelper.CheckNullOrEmpty(host, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty"), Application.Current.FindResourceSafe<string>("Dict_Host")));
				// The host text is checked as an IP address, so at this step a host name fails
				// with the "invalid IP address" message.
				ThrowHelper.CheckIpAddress(host, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_IPAddress_Invalid"), Application.Current.FindResourceSafe<string>("Dict_Host")), false);
				TH.CheckNull(port, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty"), Application.Current.FindResourceSafe<string>("Text_Port")));
				// port.Value throws InvalidOperationException when port is null, so this check
				// must stay after the line that handles the port being empty. Values outside 1 to
				// 65535 fail with the localized range message.
				ThrowHelper.CheckInt32(port.Value, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_Out_Of_Range_Integer"), Application.Current.FindResourceSafe<string>("Text_Port"), "1~65535"), 1, 65535);
				return Task.FromResult(true);
			},
			null,
			ex => ExceptionsHelper.GetFriendlyError(ex),
			(ex, err) => logger.LogError(ex, err),
			startAfterTaskCompleted: true,
			startAfterWindowLoaded: true, showProcessPercent: true, fixedHeight: 100, isDeterminate: false, progressText: null,
			success: () => Application.Current.Invoke(() =>
			{
				owner.DialogResult = true;
				owner.Close();
			}));
		}
	}
}

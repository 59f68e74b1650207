/*
 * Backs a dialog that edits one stored TCP setting. Loaded copies the setting into the bindable
 * fields, Cancel closes the owner window with a false result, and Confirm validates the fields,
 * checks the edited name and server address against the settings from the station manager, then
 * saves a replacement TcpSetting that reuses the original Id. A true dialog result is set only by
 * the completion callback handed to the progress dialog.
 */
using CoreLib.Exceptions;
using CoreLib.Wpf;
using CoreLib.Wpf.Controls;
using CoreLib.Wpf.Domain;
using CoreLib.Wpf.Mvvm;
using ValmeTor.Abstractions;
using ValmeTor.Models;
using Microsoft.Extensions.Logging;
using Quartz.Util;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace ValmeTor.ViewModels
{
    internal class EditTcpViewModel : BaseViewModel
    {
        private readonly SimpleWindow owner;
        private readonly ILogger logger;
        private readonly IStationManager stationManager;
        private readonly TcpSetting tcp;
        private string name;
        private string host;
        private int? port;
        private bool isClient = true;
        /// <summary>
        /// All four dependencies are required; a null argument throws ArgumentNullException.
        /// </summary>
        public EditTcpViewModel(SimpleWindow owner, ILogger<SettingTcpViewModel> logger, IStationManager stationManager, TcpSetting tcp)
        {
            this.owner = owner ?? throw new ArgumentNullException(nameof(owner));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.stationManager = stationManager ?? throw new ArgumentNullException(nameof(stationManager));
            this.tcp = tcp ?? throw new ArgumentNullException(nameof(tcp));
        }

        public string Name { get => name; set => SetProperty(ref name, value); }
        public string Host { get => host; set => SetProperty(ref host, value); }
        public int? Port { get => port; set => SetProperty(ref port, value); }
        public bool IsClient { get => isClient; set => SetProperty(ref isClient, value); }

        /// <summary>
        /// Each read of these properties creates a new command object.
        /// </summary>
        public ICommand LoadedCommand => new AnotherCommandImplementation(Loaded);
        public ICommand CancelCommand => new AnotherCommandImplementation(Cancel);
        public ICommand ConfirmCommand => new AsyncAnotherCommandImplementation(Confirm);

        private void Loaded(object obj)
        {
            Name = tcp.Name;
            Host = tcp.IPEndPoint.Host;
            Port = tcp.IPEndPoint.Port;
            // Type 0 maps to client and 1 to server; any other value throws NotSupportedException.
            IsClient = tcp.Type switch
            {
                0 => true,
                1 => false,
                _ => throw new NotSupportedException()
            };
        }

        private void Cancel(object obj)
        {
            owner.DialogResult = false;
            owner.Close();
        }

        private async Task Confirm(object obj)
        {
            // The save work runs inside a progress dialog owned by the edit window; validation,
            // error mapping, logging and the closing callback are passed as the further arguments.
            await Application.Current.ShowNotMainProgressDialogTask(async ph =>
            {
                TcpSetting[] tcps = await stationManager.GetTcpSettings();

                // The name uniqueness check runs only when the name was changed, so saving under
                // the unchanged name does not collide with the entry itself.
                if (tcp.Name != name)
                {
                    if (tcps.Count(i => i.Name == name) > 0)
                        throw new VerifyException(Resources.Language.Resources.Err_Edit_Tcp_Name_Exist);
                }

                Uri url = new($"tcp://{host}:{port}");
                // Address conflicts are checked only when saving as a server, and only when the
                // address or type differs from the stored one; any existing server with the same
                // URI is rejected.
                if (!isClient)
                {
                    if (tcp.IPEndPoint != url || tcp.Type != (!isClient ? TcpType.Server : TcpType.Client))
                    {
                        if (tcps.Count(i => i.Type == TcpType.Server && i.IPEndPoint == url) > 0)
                            throw new VerifyException(Resources.Language.Resources.Err_Edit_Tcp_Url_Exist);
                    }
                }

                // The running state is taken from the stored entry under its current name; if none
                // is found the saved setting defaults to running. The same Id is kept so the stored entry is replaced.
                bool? isrunning = tcps?.FirstOrDefault(i => i.Name.Equals(tcp.Name))?.IsRunning;
                await stationManager.AddTcpServerSetting(new TcpSetting(tcp.Id, name, url, !isClient ? TcpType.Server : TcpType.Client, isrunning ?? true));
            }, owner, () =>
            {
                // The name must be non-empty and 1 to 20 characters long.
                ThrowHelper.CheckNullOrEmpty(name, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty"), Application.Current.FindResourceSafe<string>("Text_Name")));
                ThrowHelper.CheckLength(name, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_Length"), Application.Current.FindResourceSafe<string>("Text_Name"), "1~20"), 1, 20);

                // The host must be non-empty and a valid IP address.
                ThrowHelper.CheckNullOrEmpty(host, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty"), Application.Current.FindResourceSafe<string>("Dict_Host")));
                ThrowHelper.CheckIpAddress(host, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_IPAddress_Invalid"), Application.Current.FindResourceSafe<string>("Dict_Host")));

                // The port must be present and lie within 1 to 65535.
                TH.CheckNull(port, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty"), Application.Current.FindResourceSafe<string>("Text_Port")));
                ThrowHelper.CheckInt32(port.Value, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_Out_Of_Range_Integer"), Application.Current.FindResourceSafe<string>("Text_Port"), "1~65535"), 1, 65535);

                return Task.FromResult(true);
            }, null!, ex =>
            {
                // Exceptions are turned into user-facing text by
                // ExceptionsHelper.GetFriendlyError.
                return Exceptions.ExceptionsHelper.GetFriendlyError(ex);
            }, (ex, err) =>
            {
                // The exception is logged together with its friendly text.
                logger.LogError(ex, err);
            }, true, true, true, 100, false, default!, () =>
            {
                // Closing the window is marshalled through Application.Current.Invoke.
                Application.Current.Invoke(() =>
                {
                    owner.DialogResult = true;
                    owner.Close();
                });
            });
        }
    }
}

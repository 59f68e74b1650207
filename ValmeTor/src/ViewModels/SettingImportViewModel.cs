/*
 * Imports a settings file, picked in a dialog, into the station manager. The confirm command runs
 * inside a progress dialog. It reads the file at FilePath, AES-decrypts it with the application's
 * setting key and deserializes the UTF-8 JSON into a SettingObject. It then checks that object
 * against the stored serial settings, TCP settings, stations and products, and only afterwards
 * adds the new settings and their stations. Failures are logged and shown over the owner window;
 * on success a message is shown and the owner closes with DialogResult true, while cancelling
 * closes it with false.
 */
using AutoMapper;
using CoreLib.Exceptions;
using CoreLib.Utils;
using CoreLib.Wpf;
using CoreLib.Wpf.Controls;
using CoreLib.Wpf.Domain;
using CoreLib.Wpf.Mvvm;
using ValmeTor.Exceptions;
using ValmeTor.Internals;
using ValmeTor.Models;
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Abs = ValmeTor.Abstractions;

namespace ValmeTor.ViewModels
{
    /// <summary>
    /// View model for the import dialog; every service it uses arrives through the constructor, and
    /// the only state it holds is the selected file path.
    /// </summary>
    internal class SettingImportViewModel: BaseViewModel
    {
        /// <summary>
        /// The dialog window that hosts the progress and message boxes, and whose DialogResult and
        /// Close end the import.
        /// </summary>
        private readonly SimpleWindow owner;
        private readonly ILogger<ProductImportViewModel> logger;
        private readonly Abs.IStationManager stationManager;
        private readonly IMapper mapper;

        public SettingImportViewModel(
            SimpleWindow owner,
            ILogger<ProductImportViewModel> logger,
            Abs.IStationManager stationManager,
            IMapper mapper
        )
        {
            // Each dependency is required; a null argument fails here instead of later inside a
            // command.
            this.owner = owner ?? throw new ArgumentNullException(nameof(owner));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.stationManager = stationManager ?? throw new ArgumentNullException(nameof(stationManager));
            this.mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));
        }

        /// <summary>
        /// Backing field for the file path bound from the view; the confirm command reads this
        /// field directly after its pre-check rejects null or empty values.
        /// </summary>
        private string? filePath;

        public string? FilePath
        {
            get => filePath;
            set => SetProperty(ref filePath, value);
        }

        /// <summary>
        /// Expression-bodied, so every read of the property creates a new command object;
        /// cancelling marks the dialog as not confirmed before closing it.
        /// </summary>
        public ICommand CancelCommand =>
            new AnotherCommandImplementation(
                o =>
                {
                    owner.DialogResult = false;
                    owner.Close();
                }
            );
        public ICommand ConfirmCommand =>
            new AsyncAnotherCommandImplementation(
                async o =>
                {
                    // The first lambda below is the import work. The later arguments are, in
                    // order, a pre-check, an exception-to-message mapper, an error handler and a
                    // completion callback, all tied to the owner window.
                    await CoreLib.Wpf.ApplicationExtensions.ShowNotMainProgressDialogTask(
                        Application.Current,
                        async ph =>
                        {
                            // Reads the whole encrypted file into memory; the decryption below
                            // works on the full byte array.
                            var binSetting = System.IO.File.ReadAllBytes(filePath);

                            // The decrypted bytes are decoded as UTF-8 text before JSON parsing,
                            // so the file must have been encrypted from UTF-8 JSON.
                            var setting =
                                JsonSerializer.Deserialize<SettingObject>(
                                    Encoding.UTF8.GetString(
                                        CoreLib.Utils.SecurityExtension.AESDecrypt(
                                            binSetting,
                                            _GlobalHelper.SETTING_SECURITY_KEY
                                        )
                                    ),
                                    new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping, WriteIndented = false }
                                )!;

                            // All stored data is loaded up front, so every conflict check runs
                            // before the first Add call. A detected conflict therefore throws
                            // before anything is written.
                            var existSS = await stationManager.GetSerialSettings();
                            var existsTS = await stationManager.GetTcpSettings();
                            var existsS = await stationManager.GetStations();
                            var existsP = await stationManager.GetProducts();

                            // Each section is checked only when both the file and the store have
                            // that list; a null list on either side skips the check.
                            if(setting.SerialSettings is not null && existSS is not null)
                            {
                                // Intersect yields each shared port once. Example: stored ports
                                // COM1 and COM3 and file ports COM3 and COM4 give just COM3, and
                                // each entry becomes one detail line in the error.
                                var exist = existSS.Select(i => i.Port).Intersect(setting.SerialSettings.Select(i => i.Port));
                                if(exist.Any())
                                {
                                    throw new ShowDetailsException(
                                        Resources.Language.Resources.Err_Setting_Import_Serial_Exist,
                                        exist.Select(i => string.Format(Resources.Language.Resources.Err_Setting_Import_Serial_Exist_Port, i)).ToArray());
                                }
                            }

                            if (setting.TcpSettings is not null && existsTS is not null)
                            {
                                // TCP settings must have unique names, checked first, before the
                                // endpoint checks.
                                var exist = existsTS.Select(i => i.Name).Intersect(setting.TcpSettings.Select(i => i.Name));
                                if (exist.Any())
                                {
                                    throw new ShowDetailsException(
                                        Resources.Language.Resources.Err_Setting_Import_Tcp_Exist,
                                        exist.Select(i => string.Format(Resources.Language.Resources.Err_Setting_Import_Tcp_Exist_Name, i)).ToArray());
                                }

                                // Endpoints are compared only among servers here and among clients
                                // below, so a client and a server that share an endpoint do not
                                // count as a conflict.
                                var exist1 = existsTS.Where(i => i.Type == TcpType.Server).Select(i => i.IPEndPoint).Intersect(setting.TcpSettings.Where(i => i.Type == TcpType.Server).Select(i => i.IPEndPoint));
                                if (exist1.Any())
                                {
                                    throw new ShowDetailsException(
                                        Resources.Language.Resources.Err_Setting_Import_Tcpc_Url_Exist,
                                        exist1.Select(i => string.Format(Resources.Language.Resources.Err_Setting_Import_Tcp_Exist_Url, i.ToString())).ToArray());
                                }

                                var exist2 = existsTS.Where(i => i.Type == TcpType.Client).Select(i => i.IPEndPoint).Intersect(setting.TcpSettings.Where(i => i.Type == TcpType.Client).Select(i => i.IPEndPoint));
                                if (exist2.Any())
                                {
                                    throw new ShowDetailsException(
                                        Resources.Language.Resources.Err_Setting_Import_Tcps_Url_Exist,
                                        exist2.Select(i => string.Format(Resources.Language.Resources.Err_Setting_Import_Tcp_Exist_Url, i.ToString())).ToArray());
                                }
                            }


                            if(setting.Stations is not null && existsS is not null)
                            {
                                // Imported stations may not reuse the name of a stored station.
                                var exist = existsS.Select(i => i.Name).Intersect(setting.Stations.Select(i => i.Name));
                                if (exist.Any())
                                {
                                    throw new ShowDetailsException(
                                        Resources.Language.Resources.Err_Setting_Import_Station_Exist,
                                        exist.Select(i => string.Format(Resources.Language.Resources.Err_Setting_Import_Station_Exist_Name, i)).ToArray());
                                }
                            }

                            if (setting.Stations is not null && setting.Products is not null)
                            {
                                // Each station's product Id is resolved within the file to a name,
                                // NameZHCH if set and otherwise Name, and that name must equal a
                                // stored product's NameZHCH or NameEN. Example: a file product
                                // with NameZHCH null and Name "Pump" passes if a stored product
                                // has NameEN "Pump"; otherwise "Pump" is listed as missing.
                                var except = setting.Stations.Join(setting.Products, s => s.Product, p => p.Id, (s, p) => p.NameZHCH ?? p.Name)
                                    .Distinct().Except(existsP.Select(i => i.NameZHCH).Concat(existsP.Select(i => i.NameEN)));
                                if(except.Any())
                                {
                                    throw new ShowDetailsException(
                                        Resources.Language.Resources.Err_Setting_Import_Product_NotExist,
                                        except.Select(i => string.Format(Resources.Language.Resources.Err_Setting_Import_Product_NotExist_Name, i)).ToArray());
                                }
                            }


                            // 添加Serial
                            if (setting.SerialSettings is not null)
                            {
                                // Each serial setting is added first, so that its stations can
                                // point at the id the manager returns.
                                foreach (var s in setting.SerialSettings)
                                {
                                    // The file's own Id is not passed on; the returned settingId
                                    // is what the stations below store as CommConfig.
                                    var settingId = await stationManager.AddSerialSetting(new Models.SerialSetting(Guid.Empty,
                                        s.Port, s.BaudRate, s.Parity, s.StopBits, s.IsRunning
                                        ));

                                    if (setting.Stations is not null && setting.Products is not null)
                                    {
                                        // Picks the file's stations whose CommConfig equals this
                                        // setting's file Id and pairs each with its product in the
                                        // file. The join drops any station whose Product has no
                                        // matching file product.
                                        foreach ((var s1, var p) in setting.Stations.Where(i => i.CommConfig == s.Id).Join(setting.Products, s => s.Product, p => p.Id, (s, p) => (s, p)))
                                        {
                                            var productName = p.NameZHCH ?? p.Name;
                                            // First cannot fail here, because the product check
                                            // above ran under the same non-null condition and
                                            // rejected every name without a stored match.
                                            var product = existsP.First(i => i.NameZHCH == productName || i.NameEN == productName);

                                            // The station gets the stored product's Id rather than
                                            // the file's product Id, and CommConfig is remapped to
                                            // the newly added setting; every other field is copied
                                            // from the file.
                                            await stationManager.AddStation(new Models.Station(Guid.Empty, product.Id)
                                            {
                                                Name = s1.Name,
                                                CommId = s1.CommId,
                                                OwnerName = s1.OwnerName,
                                                OwnerPhone = s1.OwnerPhone,
                                                OwnerUnit = s1.OwnerUnit,
                                                OwnerRemark = s1.OwnerRemark,
                                                Date = s1.Date,
                                                Location = s1.Location,
                                                Image = s1.Image,
                                                AllowComm = s1.AllowComm,
                                                CommType = s1.CommType,
                                                CommConfig = settingId,
                                                IsRunning = s1.IsRunning
                                            });
                                        }
                                    }
                                }
                            }


                            // 添加Tcp
                            if (setting.TcpSettings is not null)
                            {
                                // Same flow as the serial loop: add each TCP setting, then add the
                                // stations that reference its file Id.
                                foreach (var s in setting.TcpSettings)
                                {
                                    // Both server and client entries go through this call, and the
                                    // entry's Type is passed along with it.
                                    var settingId = await stationManager.AddTcpServerSetting(new Models.TcpSetting(Guid.Empty, s.Name, s.IPEndPoint, s.Type, s.IsRunning));

                                    if (setting.Stations is not null && setting.Products is not null)
                                    {
                                        // As in the serial loop, station CommConfig values are
                                        // matched against the file's setting Id, not against the
                                        // new settingId.
                                        foreach ((var s1, var p) in setting.Stations.Where(i => i.CommConfig == s.Id).Join(setting.Products, s => s.Product, p => p.Id, (s, p) => (s, p)))
                                        {
                                            var productName = p.NameZHCH ?? p.Name;
                                            var product = existsP.First(i => i.NameZHCH == productName || i.NameEN == productName);

                                            await stationManager.AddStation(new Models.Station(Guid.Empty, product.Id)
                                            {
                                                Name = s1.Name,
                                                CommId = s1.CommId,
                                                OwnerName = s1.OwnerName,
                                                OwnerPhone = s1.OwnerPhone,
                                                OwnerUnit = s1.OwnerUnit,
                                                OwnerRemark = s1.OwnerRemark,
                                                Date = s1.Date,
                                                Location = s1.Location,
                                                Image = s1.Image,
                                                AllowComm = s1.AllowComm,
                                                CommType = s1.CommType,
                                                CommConfig = settingId,
                                                IsRunning = s1.IsRunning
                                            });
                                        }
                                    }
                                }
                            }
                        },
                        owner,
                        () =>
                        {
                            // Pre-check that runs ahead of the work: an empty or missing path
                            // throws with the localized "no file selected" text. Returning true
                            // lets the import start.
                            ThrowHelper.CheckNullOrEmpty(filePath, Application.Current.FindResourceSafe<string>("Text_Setting_Import_Select_File_Not_Selected"));

                            return Task.FromResult(true);
                        },
                        null,
                        ex => ExceptionsHelper.GetFriendlyError(ex, null),
                        (ex, err) =>
                        {
                            // Every failure is logged with the friendly message produced by the
                            // mapper above.
                            logger.LogError(ex, err);

                            // Conflict errors carry one detail line per clashing item and are
                            // shown in a details view; any other failure gets a plain error
                            // message box.
                            if (ex is ShowDetailsException ex1)
                            {
                                Application.Current.ShowDetailsLogs(owner, ex.Message, ex1.Details, CoreLib.Wpf.Resources.Language.Resources.MessageBox_Caption_Error);
                            }
                            else
                            {
                                Application.Current.ShowWindowsMessageBox(owner, err, CoreLib.Wpf.Resources.Language.Resources.MessageBox_Caption_Error, MessageBoxButton.OK, MessageBoxImage.Error);
                            }
                        },
                        false,
                        true,
                        true,
                        100,
                        false,
                        null,
                        () =>
                        {
                            // The success message is shown first; the dialog is closed only after
                            // that.
                            Application.Current.ShowWindowsMessageBox(owner, ValmeTor.Resources.Language.Resources.Msg_Success, "");

                            // Closing is queued on the application dispatcher at Normal priority,
                            // so DialogResult and Close are called on the UI thread.
                            _ = Application.Current.Invoke(() =>
                            {
                                owner.DialogResult = true;
                                owner.Close();
                            }, System.Windows.Threading.DispatcherPriority.Normal);
                        },
                        // The error handler above shows the failure; the runner shows none.
                        showFailMessage: false);
                }
            );
    }
}

/*
 * Backs a dialog that reads a station device's communication ID and writes a new one. Loaded
 * reloads the station from the manager, keeps its stored CommId as text in softwareId and reads
 * the device's current value into CommId; Read repeats only the device read. Confirm checks the
 * entered value, sends it to the device and rewrites the stored station record when the value
 * differs from softwareId. Each of the three wraps its device command between SuspendPool and a
 * finally-block ResumePool for the station's CommConfig, so the pool stays paused only while that
 * command runs.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using CoreLib.Exceptions;
using CoreLib.Wpf;
using CoreLib.Wpf.Controls;
using CoreLib.Wpf.Domain;
using CoreLib.Wpf.Mvvm;
using ValmeTor.Abstractions;
using ValmeTor.Exceptions;
using ValmeTor.Models;
using ValmeTor.Resources.Language;
using Microsoft.Extensions.Logging;

namespace ValmeTor.ViewModels
{
    internal class ChangeDeviceIdViewModel : BaseViewModel
    {
        readonly SimpleWindow owner;
        readonly ILogger logger;
        /// <summary>
        /// Not readonly because Loaded swaps in a fresh copy from the manager, whose CommType and
        /// CommConfig the later commands then use.
        /// </summary>
        Station station;
        readonly IStationManager stationManager;
        /// <summary>
        /// Holds the text bound to CommId, either typed by the user or read from the device, and is
        /// parsed to an int only in Confirm.
        /// </summary>
        string commId;
        /// <summary>
        /// Stored CommId as text, captured in Loaded; Confirm compares it with commId to decide
        /// whether the station record must be updated.
        /// </summary>
        string softwareId;

        public ChangeDeviceIdViewModel(SimpleWindow owner, ILogger<AddStationViewModel> logger, Station station, IStationManager stationManager)
        {
            // Each dependency is required, and a null argument throws ArgumentNullException here.
            this.owner = owner ?? throw new ArgumentNullException(nameof(owner));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.station = station ?? throw new ArgumentNullException(nameof(station));
            this.stationManager = stationManager ?? throw new ArgumentNullException(nameof(stationManager));
        }

        public string CommId { get => commId; set => SetProperty(ref commId, value); }

        /// <summary>
        /// Each property read builds a new command object around the matching method.
        /// </summary>
        public ICommand LoadedCommand => new AsyncAnotherCommandImplementation(Loaded);
        public ICommand ReadCommand => new AsyncAnotherCommandImplementation(Read);
        public ICommand CancelCommand => new AnotherCommandImplementation(Cancel);
        public ICommand ConfirmCommand => new AsyncAnotherCommandImplementation(Confirm);

        async Task Loaded(object obj)
        {
            await Application.Current.ShowNotMainProgressDialogTask(
                async _ =>
                {
                    station = await stationManager.GetStation(station.Id);
                    // Interpolation turns the stored number into text, e.g. 5 becomes "5", so it
                    // compares directly with the edited string.
                    softwareId = $"{station.CommId}";
                    try
                    {
                        // Pausing the pool before the device command and resuming it in finally
                        // means ResumePool still runs if the read throws.
                        await stationManager.SuspendPool(station.CommConfig!.Value);
                        // Assigning through the property rather than the field raises the change
                        // notification, so the bound field shows the device value.
                        CommId = $"{await stationManager.GetCommIdCommand(station.Id)}";
                    }
                    finally { stationManager.ResumePool(station.CommConfig!.Value); }
                },
                owner,
                null,
                null,
                static ex => ExceptionsHelper.GetFriendlyError(ex),
                (ex, err) => logger.LogError(ex, err),
                true,
                true);
        }

        /// <summary>
        /// Same device read as Loaded, without reloading the station, plus a callback that shows
        /// the success message.
        /// </summary>
        async Task Read(object obj)
        {
            await Application.Current.ShowNotMainProgressDialogTask(
                async _ =>
                {
                    try
                    {
                        await stationManager.SuspendPool(station.CommConfig!.Value);
                        CommId = $"{await stationManager.GetCommIdCommand(station.Id)}";
                    }
                    finally { stationManager.ResumePool(station.CommConfig!.Value); }
                },
                owner,
                null,
                null,
                static ex => ExceptionsHelper.GetFriendlyError(ex),
                (ex, err) => logger.LogError(ex, err),
                true,
                true,
                true,
                100.0,
                false,
                null,
                () => Application.Current.ShowWindowsMessageBox(owner, Resources.Language.Resources.Msg_Success));
        }

        void Cancel(object obj)
        {
            // A false DialogResult tells the code that opened the window that nothing was changed.
            owner.DialogResult = false;
            owner.Close();
        }

        async Task Confirm(object obj)
        {
            await Application.Current.ShowNotMainProgressDialogTask(
                async _ =>
                {
                    try
                    {
                        await stationManager.SuspendPool(station.CommConfig!.Value);
                        // The device is written before the record, so if this command throws, the
                        // stored station is left as it was.
                        await stationManager.ChangeCommIdCommand(station.Id, int.Parse(commId!));
                        // Plain string comparison: stored 5 with entry "5" skips the edit, while
                        // "12" or even "05" rewrites the record.
                        if (!(commId?.Equals(softwareId) ?? false))
                        {
                            // Builds a copy of the current station in which only CommId takes the
                            // new value.
                            await stationManager.EditStation(new Station(station.Id, station.Product)
                            {
                                Name = station.Name,
                                CommId = int.Parse(commId!),
                                OwnerName = station.OwnerName,
                                OwnerPhone = station.OwnerPhone,
                                OwnerUnit = station.OwnerUnit,
                                OwnerRemark = station.OwnerRemark,
                                Date = station.Date,
                                Location = station.Location,
                                Image = station.Image,
                                AllowComm = station.AllowComm,
                                CommType = station.CommType,
                                CommConfig = station.CommConfig,
                                IsRunning = station.IsRunning
                            }, false);
                        }
                    }
                    finally { stationManager.ResumePool(station.CommConfig!.Value); }
                },
                owner,
                async () =>
                {
                    // Rejects empty text first, then CheckInt32 accepts only whole numbers from 1
                    // to 247.
                    commId.CheckNullOrEmpty(string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty")!, Application.Current.FindResourceSafe<string>("Text_Comm_Id")));
                    int _commid = commId.CheckInt32(string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_Out_Of_Range_Integer")!, Application.Current.FindResourceSafe<string>("Text_Comm_Id"), "1~247"), 1, 247);
                    if (station.CommType == StationCommType.Serial)
                    {
                        await stationManager.GetSerialSettings();
                        // Lists the stations on the same CommConfig, excludes this one, and fails
                        // if any already uses the ID; another station on that link holding 12
                        // blocks entering 12.
                        if ((await stationManager.GetStationByDT(station.CommConfig!.Value)).Where(i => i.id != station.Id).Count(i => i.stationId == _commid) > 0)
                        {
                            throw new VerifyException(Resources.Language.Resources.Err_Serial_Already_Has_CommId);
                        }
                    }
                    if (station.CommType == StationCommType.Tcp)
                    {
                        await stationManager.GetTcpSettings();
                        if ((await stationManager.GetStationByDT(station.CommConfig!.Value)).Where(i => i.id != station.Id).Count(i => i.stationId == _commid) > 0)
                        {
                            throw new VerifyException(Resources.Language.Resources.Err_Tcps_Already_Has_CommId);
                        }
                    }
                    // Returning true lets the dialog go on to the device write.
                    return true;
                },
                null,
                static ex => ExceptionsHelper.GetFriendlyError(ex),
                (ex, err) => logger.LogError(ex, err),
                true,
                true,
                true,
                100.0,
                false,
                null,
                () =>
                {
                    Application.Current.ShowWindowsMessageBox(owner, Resources.Language.Resources.Msg_Success);
                    // Closing is marshalled through the dispatcher at Normal priority, and a true
                    // DialogResult tells the opener that the ID was changed.
                    Application.Current.Invoke(() =>
                    {
                        owner.DialogResult = true;
                        owner.Close();
                    }, DispatcherPriority.Normal);
                });
        }
    }
}

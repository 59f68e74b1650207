/*
 * Shows the writable general points of a station as editable group tables and moves their values
 * between the tables and the device. Loaded and language changes rebuild the tables from the point
 * manager through GetDataGroup. The read and write commands, and the per-cell OnRead and OnWrite
 * handlers, run inside a progress dialog that suspends the station's polling pool and resumes it
 * in a finally block. Every device path walks the shared groupTables dictionary, so only points
 * that have a cell there are read, verified, written or exported. ReadCore2 formats raw device
 * data into a cell. Import fills cells through the same formatter and then reuses VerifyCore and
 * WriteCore.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using CoreLib.Exceptions;
using CoreLib.Wpf;
using CoreLib.Wpf.Controls;
using CoreLib.Wpf.Domain;
using CoreLib.Wpf.Mvvm.Models;
using ValmeTor.Abstractions;
using ValmeTor.Exceptions;
using ValmeTor.Internals;
using ValmeTor.Models;
using ValmeTor.Resources.Language;
using ValmeTor.ViewModels.Extension;
using Microsoft.Extensions.Logging;
using CoreLib.Wpf.ComponentModel;
using CoreLib.Events;

namespace ValmeTor.ViewModels
{
    /// <summary>
    /// One instance serves either a single group or, with a null group, every group of the station.
    /// It also serves as the export and import provider for the settings it shows.
    /// </summary>
    internal class SettingGroupConetntViewModel : BaseContentViewModel, ISettingContentViewModel, IExportSettingContentViewModel, IImportSettingContentViewModel
    {
        private readonly SimpleWindow ownerWin;
        private readonly Station station;
        private readonly RealTimeDataCenter realTimeDataCenter;
        private readonly PointManager pointManager;
        private readonly IStationManager stationManager;
        private readonly ILogger logger;
        /// <summary>
        /// When null, no group filter is applied. Otherwise a point matches only when its GroupName
        /// equals this string under the default ordinal, case-sensitive comparison.
        /// </summary>
        private readonly string group;
        /// <summary>
        /// Set only inside Update's try block and cleared in its finally, so an exception from
        /// GetDataGroup cannot leave Update locked.
        /// </summary>
        private bool loading = false;
        private ActionPanelViewModel actionPanelViewModel = null;
        /// <summary>
        /// Maps a group name to its table. Code elsewhere finds cells in a table's CellDict under
        /// "current_" or "info_" plus the point id, and matches a cell's own Key against PointId.
        /// </summary>
        private Dictionary<string, GroupWithInputTableViewModel> groupTables = new Dictionary<string, GroupWithInputTableViewModel>();

        public SettingGroupConetntViewModel(
            SimpleWindow ownerWin,
            Station station,
            RealTimeDataCenter realTimeDataCenter,
            PointManager pointManager,
            IStationManager stationManager,
            ILogger<SettingGroupConetntViewModel> logger,
            string group = null
            )
        {
            // All dependencies are required. Only group may be null, and that selects the
            // all-groups mode.
            this.ownerWin = ownerWin ?? throw new ArgumentNullException(nameof(ownerWin));
            this.station = station ?? throw new ArgumentNullException(nameof(station));
            this.realTimeDataCenter = realTimeDataCenter ?? throw new ArgumentNullException(nameof(realTimeDataCenter));
            this.pointManager = pointManager ?? throw new ArgumentNullException(nameof(pointManager));
            this.stationManager = stationManager ?? throw new ArgumentNullException(nameof(stationManager));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.group = group;

            // The action panel exists only for a named group. With no group every group is shown
            // and there is no panel.
            if (!string.IsNullOrEmpty(group))
            {
                // The panel gets the same managers, window and station. Update forwards its
                // argument to it, and Read asks it to upload its match state after a full read.
                this.actionPanelViewModel = new ActionPanelViewModel(
                    pointManager
                    , realTimeDataCenter
                    , stationManager
                    , logger
                    , ownerWin
                    , station, group, false);
            }
        }

        /// <summary>
        /// The setter goes through SetProperty so the view is notified. Update replaces the whole
        /// dictionary rather than editing it, so bound tables are rebuilt each time.
        /// </summary>
        public Dictionary<string, GroupWithInputTableViewModel> GroupTables
        {
            get => groupTables;
            set => SetProperty(ref groupTables, value);
        }

        /// <summary>
        /// Unlike GroupTables, this setter raises no change notification.
        /// </summary>
        public ActionPanelViewModel ActionPanelViewModel { get => actionPanelViewModel; set => actionPanelViewModel = value; }

        /// <summary>
        /// Each access creates a new command instance.
        /// </summary>
        public ICommand LoadedCommand => new AsyncAnotherCommandImplementation(OnLoaded);

        /// <summary>
        /// Routes to Read(false), so a clean read still ends with a success message box.
        /// </summary>
        public ICommand ReadCommand => new AsyncAnotherCommandImplementation(Read);

        /// <summary>
        /// Each execution runs the full verify-then-write path over every cell in groupTables.
        /// </summary>
        public ICommand WriteCommand => new AsyncAnotherCommandImplementation(Write);



        /// <summary>
        /// Reads with onLoaded true, so a clean read stays silent and only failed points are
        /// reported. It reads into whatever tables exist at that moment. With an empty dictionary
        /// the loops do nothing.
        /// </summary>
        private Task OnLoaded(object arg)
        {
            return Read(true);
        }

        /// <summary>
        /// Rebuilds the tables from the current point list. Values already shown are lost, because
        /// GetDataGroup creates fresh cells seeded with "--".
        /// </summary>
        private void Update(object arg)
        {
            // Re-entrant updates, for example a language change during an update, are ignored.
            if (loading)
            {
                return;
            }

            try
            {
                loading = true;

                // A null from GetDataGroup becomes an empty dictionary, so the loops elsewhere
                // never see null.
                this.GroupTables = GetDataGroup() ?? new Dictionary<string, GroupWithInputTableViewModel>();

                // The panel is refreshed after the tables are replaced and is skipped in the
                // all-groups mode.
                this.actionPanelViewModel?.Update(arg);
            }
            finally
            {
                loading = false;
            }
        }

        /// <summary>
        /// The command argument is ignored.
        /// </summary>
        private Task Read(object arg)
        {
            return Read(false);
        }


        /// <summary>
        /// 为 true 只有有错误额时候才弹窗 false 无错误都弹窗
        /// </summary>
        private async Task Read(bool onLoaded)
        {
            // Full read: clear all cells, suspend polling, read every point, refresh the panel,
            // then resume polling. A station without points only logs a warning, with no dialog
            // and no message to the user.
            var id = station.Id;
            if (!pointManager.TryGetPoints(id,
                    out var points,
                    out var grids))
            {
                logger.LogWarning("Station<{station}> do not has points.", station.Name);
                return;
            }
            List<LogItem> logs = new List<LogItem>();
            // The first delegate is the work and the second is the pre-check. Errors are turned
            // into localized text by exFormatter and logged by exHandler. Success runs only when
            // no exception escaped the work.
            await CoreLib.Wpf.ApplicationExtensions.ShowProgressDialogTask(Application.Current, async (ph) =>
            {
                try
                {
                    // Clearing happens inside the dialog's work, after the pre-check, so a refused
                    // station keeps its old values.
                    foreach (var table in groupTables.Values)
                    {
                        table.CellDict.CleanValues();
                    }

                    // Values are cleared before the pool is suspended, so a failed read leaves
                    // "--"-style empty cells rather than stale values.
                    await stationManager.SuspendPool(station.CommConfig.Value);
                    // The outer logs variable is reassigned here and read again by the success
                    // callback, which therefore sees the result of this read.
                    logs = await ReadCore();

                    // The match state is uploaded only after ReadCore has filled the cells. A
                    // failure here still resumes the pool through the finally block.
                    if (this.actionPanelViewModel != null)
                    {
                        await this.actionPanelViewModel.UploadMatchState();
                    }
                }
                finally
                {
                    // Resuming is not awaited. It runs whether the read succeeded or threw.
                    stationManager.ResumePool(station.CommConfig.Value);
                }
            }, () =>
            {
                // With communication disabled the pre-check throws, so nothing is cleared,
                // suspended or read.
                if (station.AllowComm == false)
                { throw new Exception("Communication is not allowed at the station."); }
                return Task.FromResult(true);
            }
            , exFormatter: (ex) =>
            {
                // The formatter falls back to the localized read-failed text for the error shown
                // to the user.
                return ex.GetFriendlyError(Resources.Language.Resources.Text_Read_Failed);
            },
            exHandler: (ex, err) =>
            {
                logger.LogError(ex, err);
            },
            success: () =>
            {
                // A read with per-point failures still reaches success. Only the failed items are
                // listed; a clean load shows no message box.
                if (logs.Where(i => !i.Result).Any())
                {
                    // Only the failed entries are passed. For example, with 10 points read and 2
                    // failures, the list shows those 2 points under the success title.
                    Application.Current.ShowReadLogs(ownerWin, Resources.Language.Resources.Text_Read_Success, logs.Where(i => !i.Result).ToList());
                }
                else
                {
                    // When called from OnLoaded, a fully successful read shows nothing.
                    if (onLoaded == false)
                    {
                        Application.Current.ShowWindowsMessageBox(ownerWin, Resources.Language.Resources.Text_Read_Success);
                    }
                }
            });
        }

        /// <summary>
        /// Full write: suspend polling, verify every cell, write and read back each point through
        /// WriteCore, then resume. Verification failure aborts before any point is written.
        /// </summary>
        private async Task Write(object arg)
        {
            var id = station.Id;
            if (!pointManager.TryGetPoints(id,
                    out var points,
                    out var grids))
            {
                logger.LogWarning("Station<{station}> do not has points.", station.Name);
                return;
            }

            // Filled by WriteCore inside the work delegate and inspected by the success callback.
            List<LogItem> logs = new List<LogItem>();
            await CoreLib.Wpf.ApplicationExtensions.ShowProgressDialogTask(Application.Current, async (ph) =>
            {
                try
                {
                    // The pool is suspended for the whole verify-and-write so that polling does
                    // not compete for the link. The finally block resumes it even when
                    // verification throws.
                    await stationManager.SuspendPool(station.CommConfig.Value);           
                    // Nothing is written unless every cell passes validation. Failing cells get
                    // their message in the matching info cell.
                    if (!await VerifyCore())
                    {
                        // Only this generic text reaches the dialog. The per-point reasons have
                        // already been written into the info cells by VerifyCore.
                        throw new VerifyException(Resources.Language.Resources.Error_Settings_Verify);
                    }
                    // WriteCore catches per-point failures itself, so a partial write still
                    // reaches success with failed entries in the log.
                    logs = await WriteCore();
                }
                finally
                {
                    stationManager.ResumePool(station.CommConfig.Value);
                }
            }, () =>
            {
                if (station.AllowComm == false)
                { throw new Exception("Communication is not allowed at the station."); }
                return Task.FromResult(true);
            }
            , exFormatter: (ex) =>
            {
                return ex.GetFriendlyError(Resources.Language.Resources.Text_Send_Failed);
            },
            exHandler: (ex, err) =>
            {
                logger.LogError(ex, err);
            },
            success: () =>
            {
                // Unlike Read, a clean write shows the success box on every call, because there is
                // no onLoaded flag here.
                if (logs.Where(i => !i.Result).Any())
                {
                    Application.Current.ShowSendLogs(ownerWin, Resources.Language.Resources.Text_Send_Success, logs.Where(i => !i.Result).ToList());
                }
                else
                {
                    Application.Current.ShowWindowsMessageBox(ownerWin, Resources.Language.Resources.Text_Send_Success);
                }
            });
        }

        /// <summary>
        /// Per-cell read attached as OnRead by GetDataGroup. The argument is expected to be the
        /// point id string.
        /// </summary>
        private async Task ReadOne(object obj)
        {
            var id = station.Id;
            if (!pointManager.TryGetPoints(id,
                    out var points,
                    out var grids))
            {
                logger.LogWarning("Station<{station}> do not has points.", station.Name);
                return;
            }
            // A null argument throws before the progress dialog opens, so that exception is not
            // formatted or logged by the dialog callbacks. A non-string argument fails the cast
            // the same way.
            var pointKey = (string)(obj ?? throw new ArgumentNullException());

            // This filter has no PlatformDisplayConfig condition, so a hidden point can be found
            // here. It then has no cell and ends in "Not found point.".
            var point = points.Where(i => i.RWRole.HasFlag(RWRole.Write))
                .Where(i => i.Type == Models.PointType.General)
                .Where(i => group == null || (group != null && i.GroupName.Equals(group)))
                .Where(i => i.ActionName is null || i.ActionName.Any() == false)
                .Where(i => i.PointId == pointKey)
                .FirstOrDefault();

            await CoreLib.Wpf.ApplicationExtensions.ShowProgressDialogTask(Application.Current, async (ph) =>
            {
                // A missing point is reported from inside the work delegate, so it goes through
                // exFormatter and exHandler like any device error.
                if (point is null)
                {
                    throw new Exception("Not found point.");
                }

                try
                {
                    await stationManager.SuspendPool(station.CommConfig.Value);

                    // The product limit value is read before the point, so that the value
                    // descriptions can be refreshed with it.
                    var productValue = await id
                         .ReadOne(i => i.PointId == "ModelLimitations", realTimeDataCenter, pointManager, stationManager);

                    // Both lookups use the same current_ key, so cell and c are the same cell.
                    if (groupTables.TryGetValue(point.GroupName, out var groupVm)
                    && groupVm.CellDict.TryGetValue($"current_{pointKey}", out var cell)
                    && groupVm.CellDict.TryGetValue($"current_{pointKey}", out var c))
                    {
                        // Both calls clear the same cell. The old value disappears before the
                        // device read, so a failed read leaves the cell empty.
                        c.CleanValue();
                        cell.CleanValue();

                        // The device read happens while the pool is suspended. ReadCore2 then
                        // applies the product limit value read above.
                        var rdata = await stationManager.Read(id, point);
                        ReadCore2(rdata, point, cell, productValue);
                    }
                    else
                    {
                        throw new Exception("Not found point.");
                    }
                }
                finally
                {
                    stationManager.ResumePool(station.CommConfig.Value);
                }

            }, () =>
            {
                if (station.AllowComm == false)
                {
                    throw new Exception("Communication is not allowed at the station.");
                }
                return Task.FromResult(true);
            }
            , exFormatter: (ex) =>
            {
                return ex.GetFriendlyError(Resources.Language.Resources.Text_Read_Failed);
            },
            exHandler: (ex, err) =>
            {
                logger.LogError(ex, err);
            },
            success: () =>
            {
                // A successful single read always ends with a message box, unlike the silent full
                // read on load.
                Application.Current.ShowWindowsMessageBox(ownerWin, Resources.Language.Resources.Text_Read_Success);

            });
        }

        /// <summary>
        /// Per-cell write attached as OnWrite. It uses TryGetPoints2 because ReadbackPoint needs
        /// the payloads, actions, grids and batteries lists as well as the points.
        /// </summary>
        private async Task WriteOne(object obj)
        {
            var id = station.Id;
            if (!pointManager.TryGetPoints2(id,
                   out var points,
                   out var payloads,
                   out var actions,
                   out var grids,
                   out var batteries))
            {
                logger.LogWarning("Station<{station}> do not has points.", station.Name);
                return;
            }
            var pointKey = (string)(obj ?? throw new ArgumentNullException());

            var point = points.Where(i => i.RWRole.HasFlag(RWRole.Write))
                .Where(i => i.Type == Models.PointType.General)
                .Where(i => group == null || (group != null && i.GroupName.Equals(group)))
                .Where(i => i.ActionName is null || i.ActionName.Any() == false)
                .Where(i => i.PointId == pointKey)
                .FirstOrDefault();
            // The value to write comes from the "current_" cell, and validation messages go to the
            // matching "info_" cell of the same point.
            var cellKey = $"current_{pointKey}";
            var cellInfoKey = $"info_{pointKey}";

            // An unknown point gives an empty group name, so groupVm stays null and the pre-check
            // reports "Not found point."
            groupTables.TryGetValue(point?.GroupName ?? string.Empty, out var groupVm);
            // These lookups run before the dialog and capture the cells that the pre-check and the
            // work delegate later use.
            PointCell cell = null;
            PointCell cellInfo = null;
            groupVm?.CellDict.TryGetValue(cellKey, out cell);
            groupVm?.CellDict.TryGetValue(cellInfoKey, out cellInfo);

            await CoreLib.Wpf.ApplicationExtensions.ShowProgressDialogTask(Application.Current, async (ph) =>
            {
                try
                {
                    await stationManager.SuspendPool(station.CommConfig.Value);

                    try
                    {
                        // Validation for a single write matches VerifyCore: strings must be
                        // non-empty and within limits, and other values must be non-null. The info
                        // cell shows the message or is cleared.
                        if (cell.Value is string)
                        {
                            // The message comes from the application resource template, formatted
                            // with the cell's display name.
                            ThrowHelper.CheckNullOrEmpty((string)cell.Value, string.Format((Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty")), cell.Name));
                            await VerifyHelper.VerifyUpLo3((string)cell.Value, id, realTimeDataCenter, pointManager, stationManager, point);
                        }
                        else
                        {
                            ThrowHelper.CheckNull(cell.Value, string.Format((Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty")), cell.Name));
                        }

                        // A missing info cell does not block the write; the message simply has
                        // nowhere to be shown.
                        if (cellInfo is not null)
                        {
                            cellInfo.Value = string.Empty;
                        }
                    }
                    catch (VerifyException ex)
                    {
                        if (cellInfo is not null)
                        {
                            cellInfo.Value = ex.Message;
                        }
                        // The detailed message stays on the info cell, and a generic verify error
                        // aborts the write.
                        throw new VerifyException(Resources.Language.Resources.Error_Settings_Verify);
                    }

                    // The product limit value is read only after validation passes, so an invalid
                    // value never causes this device read.
                    var productValue = await id.ReadOne(i => i.PointId == "ModelLimitations", realTimeDataCenter, pointManager, stationManager);

                    RawPointData rd = null;
                    // A multi-bit value is merged into the freshly read memory so that bits
                    // outside the selected field keep their device values.
                    if (point.DataType == DataType.DT_多位)
                    {
                        var vrdata = await stationManager.Read(id, point);
                        BitArrayItem bitArrayItem = new BitArrayBox(point.BitArray, point.BitArrayDescription2).ToItem();
                        // For a multi-bit point the cell holds the selected value as text. A
                        // non-integer string throws here and fails the write.
                        bitArrayItem.SelectValue = int.Parse((string)cell.Value);

                        // The current device memory is passed in so that the new raw value is
                        // built on top of it.
                        rd = RawPointData.From(point.DataType, point.ControlFormula, cell.Value, bitArrayItem, vrdata.RawMemory);
                    }
                    else
                    {
                        rd = RawPointData.From(point.DataType, point.ControlFormula, cell.Value, null);
                    }

                    // A null conversion logs a warning and fails the write, so no success message
                    // box is shown.
                    if (rd is null)
                    {
                        logger.LogWarning("can not get value to bytes");
                        throw new Exception("can not get value to bytes");
                    }
                    // After writing, the point itself is read back so that the cell shows what the
                    // device now holds rather than what was typed.
                    await stationManager.Write(id, point, rd.Raw.ToArray());

                    var rdata = await stationManager.Read(id, point);
                    ReadCore2(rdata, point, cell, productValue);

                    // This dictionary uses the same ActionName filter as elsewhere, so the
                    // read-back cells of table points are refreshed.
                    var pointDict = points.Where(i => i.RWRole.HasFlag(RWRole.Write))
                        .Where(i => i.Type == Models.PointType.General)
                        .Where(i => group == null || (group != null && i.GroupName.Equals(group)))
                        .Where(i => i.ActionName is null || i.ActionName.Any() == false)
                        .ToDictionary(i => i.PointId, i => i);

                    // Read-back results update only cells for points without an action name,
                    // and only in the written point's own group table.
                    var pointResults = await stationManager.ReadbackPoint(id, point, points, payloads, actions, grids, batteries);
                    // Each result pairs raw data (Item1) with a point id (Item2). Ids outside
                    // pointDict, or without a "current_" cell in the written point's group, are
                    // ignored.
                    foreach (var pointResult in pointResults)
                    {
                        if (pointDict.TryGetValue(pointResult.Item2, out var resultPoint)
                            && groupTables.TryGetValue(point.GroupName, out var resultGroupVm)
                            && resultGroupVm.CellDict.TryGetValue($"current_{pointResult.Item2}", out var resultCell))
                        {
                            ReadCore2(pointResult.Item1, resultPoint, resultCell, productValue);
                        }
                    }
                }
                finally
                {
                    stationManager.ResumePool(station.CommConfig.Value);
                }
            }, () =>
            {
                if (station.AllowComm == false)
                { throw new Exception("Communication is not allowed at the station."); }
                // The point, the group and the cell are checked in the pre-check, before the
                // progress dialog's work starts. The work body dereferences cell and point without
                // a null check.
                if (point is null || groupVm is null || cell is null)
                {
                    throw new Exception("Not found point.");
                }
                return Task.FromResult(true);
            }
            , exFormatter: (ex) =>
            {
                return ex.GetFriendlyError(Resources.Language.Resources.Text_Send_Failed);
            },
            exHandler: (ex, err) =>
            {
                logger.LogError(ex, err);
            },
            success: () =>
            {
                Application.Current.ShowWindowsMessageBox(ownerWin, Resources.Language.Resources.Text_Send_Success);
            });
        }

        /// <summary>
        /// Returns one LogItem for each point that has a plain "current_" cell and passes the
        /// filter. A failure to read the product limit value is not caught here and fails the whole
        /// read.
        /// </summary>
        private async Task<List<LogItem>> ReadCore()
        {
            List<LogItem> logs = new List<LogItem>();
            var id = station.Id;
            if (pointManager.TryGetPoints(id,
                out var points,
                out var grids))
            {
                // The limit value is read once and shared by every cell formatted in this pass.
                var productValue = await id.ReadOne(i => i.PointId == "ModelLimitations", realTimeDataCenter, pointManager, stationManager);
                var pointDict = points.Where(i => i.RWRole.HasFlag(RWRole.Write))
                    .Where(i => i.Type == Models.PointType.General)
                    .Where(i => group == null || (group != null && i.GroupName.Equals(group)))
                    .Where(i => i.ActionName is null || i.ActionName.Any() == false)
                    .ToDictionary(i => i.PointId, i => i);

                foreach (var groupTable in groupTables.Values)
                {
                    // The counter is per group, so the skip logic restarts with each table.
                    int error = 0;
                    foreach (var cell in groupTable.CellDict)
                    {
                        // Only plain cell keys are handled. Keys containing "|" are skipped by
                        // both the info clean-up and the read.
                        if (cell.Key.StartsWith("info_") && cell.Key.IndexOf("|") < 0)
                        {
                            cell.Value.CleanValue();
                        }
                        if (cell.Key.StartsWith("current_") && cell.Key.IndexOf("|") < 0)
                        {
                            // The lookup uses the cell's own Key rather than the dictionary key,
                            // so cells whose Key is not a filtered point id are skipped silently
                            // and not logged.
                            if (pointDict.TryGetValue(cell.Value.Key, out var point))
                            {
                                try
                                {
                                    // After one failed read in this group, each later point is
                                    // recorded as failed without contacting the device. The
                                    // counter resets per group and after each success.
                                    if (error >= 1)
                                    {
                                        // Thrown inside the try, so a skipped point is logged as
                                        // failed exactly like a real read failure.
                                        throw new Exception("Translation Two consecutive data reads failed, do not read any more.");
                                    }
                                    var rdata = await stationManager.Read(id, point);
                                    ReadCore2(rdata, point, cell.Value, productValue);

                                    logs.Add(new LogItem(point.Name, true));
                                    // A success clears the counter. With reads A fails, B skipped,
                                    // C skipped, the rest of the group is skipped as well, because
                                    // no read succeeds in between.
                                    error = 0;
                                }
                                catch (Exception ex)
                                {
                                    // Each failure is logged as a warning and the loop continues
                                    // with the next cell.
                                    error++;
                                    logs.Add(new LogItem(point.Name, false));
                                    this.logger.LogWarning(ex, "read value failed");
                                }
                            }
                        }
                    }
                }
            }

            return logs;
        }

        /// <summary>
        /// Checks every "current_" cell against the filtered points and keeps going after a
        /// failure, so every failing cell gets its own message. Unlike ReadCore, keys containing
        /// "|" are not excluded here.
        /// </summary>
        private async Task<bool> VerifyCore()
        {
            var id = station.Id;
            bool hasError = false;
            if (pointManager.TryGetPoints(id,
            out var points,
            out var grids))
            {
                var pointDict = points.Where(i => i.RWRole.HasFlag(RWRole.Write))
                .Where(i => i.Type == Models.PointType.General)
                .Where(i => group == null || (group != null && i.GroupName.Equals(group)))
                .Where(i => i.ActionName is null || i.ActionName.Any() == false)
                .ToDictionary(i => i.PointId, i => i);
                foreach (var groupTable in groupTables.Values)
                {
                    foreach (var cell in groupTable.CellDict)
                    {
                        if (cell.Key.StartsWith("current_"))
                        {
                            if (pointDict.TryGetValue(cell.Value.Key, out var point))
                            {
                                PointCell cellInfo = null;
                                // The info cell is looked up by the point id from the matched
                                // point, not by the cell's dictionary key.
                                groupTable?.CellDict.TryGetValue($"info_{point.PointId}", out cellInfo);

                                try
                                {
                                    if (cell.Value.Value is string)
                                    {
                                        ThrowHelper.CheckNullOrEmpty((string)cell.Value.Value, string.Format((Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty")), cell.Value.Name));
                                        await VerifyHelper.VerifyUpLo3((string)cell.Value.Value, id, realTimeDataCenter, pointManager, stationManager, point);
                                    }
                                    else
                                    {
                                        ThrowHelper.CheckNull(cell.Value.Value, string.Format((Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty")), cell.Value.Name));
                                    }

                                    if (cellInfo is not null)
                                    {
                                        cellInfo.Value = string.Empty;
                                    }
                                }
                                catch (VerifyException ex)
                                {
                                    // Only VerifyException marks a failure. Any other exception
                                    // escapes VerifyCore and aborts the caller.
                                    hasError = true;
                                    if (cellInfo is not null)
                                    {
                                        cellInfo.Value = ex.Message;
                                    }
                                }
                            }
                        }
                    }
                }

                // True only when no checked cell raised a VerifyException.
                return !hasError;
            }
            // A station without points counts as failed verification, so Write and Import raise
            // the verify error.
            return false;
        }

        /// <summary>
        /// Writes every verified cell and returns one LogItem per point attempted. Per-point
        /// exceptions are caught and logged, so the caller decides what a partial failure means.
        /// </summary>
        private async Task<List<LogItem>> WriteCore()
        {
            var id = station.Id;
            var logs = new List<LogItem>();
            if (pointManager.TryGetPoints2(id,
                    out var points,
                    out var payloads,
                    out var actions,
                    out var grids,
                    out var batteries))
            {
                // Unlike ReadCore, a failed limit read does not abort WriteCore. It is remembered,
                // and every point is then logged as failed.
                Nullable<double> productValue = null;
                bool productValueFailed = false;
                try
                {
                    productValue = await id.ReadOne(i => i.PointId == "ModelLimitations", realTimeDataCenter, pointManager, stationManager);
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "read productValue failed!");
                    productValueFailed = true;
                }

                var pointDict = points.Where(i => i.RWRole.HasFlag(RWRole.Write))
                    .Where(i => i.Type == Models.PointType.General)
                    .Where(i => group == null || (group != null && i.GroupName.Equals(group)))
                    .Where(i => i.ActionName is null || i.ActionName.Any() == false)
                    .ToDictionary(i => i.PointId, i => i);
                // The error counter is shared across all groups and reset only after a success. A
                // single failure therefore stops writes to every point that follows, until some
                // point succeeds.
                var error = 0;
                foreach (var groupTable in groupTables.Values)
                {
                    foreach (var cell in groupTable.CellDict)
                    {
                        if (cell.Key.StartsWith("current_"))
                        {
                            if (pointDict.TryGetValue(cell.Value.Key, out var point))
                            {
                                try
                                {
                                    RawPointData rd = null;
                                    // For a multi-bit point this device read happens before the
                                    // skip checks below, so it runs even when the point is about
                                    // to be skipped.
                                    if (point.DataType == DataType.DT_多位)
                                    {
                                        // For a multi-bit point the current device memory is read
                                        // first, so that only the selected bits change when the
                                        // new raw data is built.
                                        var vrdata = await stationManager.Read(id, point);
                                        BitArrayItem bitArrayItem = new BitArrayBox(point.BitArray, point.BitArrayDescription2).ToItem();
                                        // The cell value of a multi-bit point must be an integer
                                        // string here, because int.Parse throws otherwise and the
                                        // point is then logged as failed.
                                        bitArrayItem.SelectValue = int.Parse((string)cell.Value.Value);

                                        rd = RawPointData.From(point.DataType, point.ControlFormula, cell.Value.Value, bitArrayItem, vrdata.RawMemory);
                                    }
                                    else
                                    {
                                        rd = RawPointData.From(point.DataType, point.ControlFormula, cell.Value.Value, null);
                                    }

                                    // These checks run after the raw data is built but before
                                    // anything is written. If the product limit could not be read,
                                    // or the previous point failed, every remaining point is
                                    // logged as failed and nothing more is sent.
                                    if (productValueFailed)
                                    {
                                        throw new Exception("Read productValue failed and skip read.");
                                    }

                                    if (error >= 1)
                                    {
                                        throw new Exception("Translation Two consecutive data reads failed, do not read any more.");
                                    }

                                    if (rd is null)
                                    {
                                        logger.LogWarning("can not get value to bytes");
                                        throw new Exception("can not get value to bytes");
                                    }

                                    // The raw bytes are written, then the same point is read back
                                    // into its own cell.
                                    await stationManager.Write(id, point, rd.Raw.ToArray());
                                    var rdata = await stationManager.Read(id, point);
                                    ReadCore2(rdata, point, cell.Value, productValue);

                                    // Writing one point can change others. Those read-back values
                                    // are shown only for points in the same group table as the
                                    // written point.
                                    var pointResults = await stationManager.ReadbackPoint(id, point, points, payloads, actions, grids, batteries);

                                    foreach (var pointResult in pointResults)
                                    {
                                        if (pointDict.TryGetValue(pointResult.Item2, out var i)
                                    && groupTables.TryGetValue(point.GroupName, out var groupVm)
                                    && groupVm.CellDict.TryGetValue($"current_{pointResult.Item2}", out var c))
                                        {
                                            // Read-back cells are looked up in the written point's
                                            // group, found through point.GroupName, and formatted
                                            // with the same limit value.
                                            ReadCore2(pointResult.Item1, i, c, productValue);
                                        }
                                    }

                                    // A point is logged as successful only after its write, its
                                    // own read-back and the related read-backs all finish without
                                    // throwing.
                                    logs.Add(new LogItem(point.Name, true));
                                    error = 0;
                                }
                                catch (Exception ex)
                                {
                                    // Any exception, including the deliberate skip exceptions
                                    // above, counts toward the shared error counter and is logged
                                    // as a failed point.
                                    error++;
                                    logs.Add(new LogItem(point.Name, false));
                                    this.logger.LogWarning(ex, "write value failed");
                                }
                            }
                        }
                    }
                }
            }

            return logs;
        }

        /// <summary>
        /// Formats raw point data into a cell: it refreshes the value descriptions for the product
        /// limit value, then sets Value, and sometimes ValueText, according to the data type. It is
        /// used for device reads, for write read-backs and for imported values.
        /// </summary>
        private void ReadCore2(RawPointData rdata, GeneralCollectionPoint point, PointCell cell, double? productValue)
        {
            // The value's type comes from the raw data itself, not from point.DataType, and it
            // selects the formatting branch below.
            var value = rdata.GetData(out var dataType);

            // Value descriptions are replaced only when their ids differ from the current set. The
            // replacement is marshalled to the UI thread because this can run from the progress
            // task.
            if (productValue.HasValue)
            {
                var ov = cell.ValueDescriptions?.Select(i => i.Id);
                var vs = point.GetDisplayValueViewModel2(productValue.Value);
                // The cast throws if GetDisplayValueViewModel2 returns a non-null value that is
                // not this array type.
                ComboxItemViewModel<string>[] nv = (ComboxItemViewModel<string>[])vs;
                // A replacement happens when the cell has no descriptions but new ones exist, or
                // when the id sequences differ. For example, current ids 0,1 and new ids 0,1,2
                // differ, so the list is replaced. Two null lists leave the cell unchanged.
                if ((cell.ValueDescriptions == null && nv != null)
                    || cell.ValueDescriptions?.SequenceEqual(nv ?? Array.Empty<ComboxItemViewModel<string>>()
                                , new SimpleKeyIEqualityComparer<ComboxItemViewModel<string>, string>(i => i.Id)) == false)
                {
                    // Application.Current.Invoke is passed Normal dispatcher priority for this
                    // update.
                    Application.Current.Invoke(() =>
                    {
                        cell.ValueDescriptions = new CacheableList<ComboxItemViewModel<string>>(nv ?? Array.Empty<ComboxItemViewModel<string>>(), new SimpleKeyIEqualityComparer<ComboxItemViewModel<string>, string>(i => i.Id));
                    }, System.Windows.Threading.DispatcherPriority.Normal);
                }
            }

            // This branch is chosen by the data type reported by the raw data, not by
            // point.DataType.
            if (dataType == DataType.DT_EXT_Byte_Bit_0)
            {
                if (point.HasDescription())
                {
                    // A single-bit value with descriptions becomes "1" or "0". If no description
                    // has that id, the raw text is shown instead.
                    cell.Value = ((bool)value ? "1" : "0");
                    if (cell.ValueDescriptions.Count(i => i.Id.Equals(cell.Value.ToString())) == 0)
                    {
                        cell.ValueText = cell.Value.ToString();
                    }
                }
                else
                {
                    // Without descriptions, a bit value is shown through ToString of the returned
                    // object.
                    cell.Value = value.ToString() ?? "--";
                }
            }
            else if (dataType == DataType.DT_16位时分
                || dataType == DataType.DT_48位时分秒
                || dataType == DataType.DT_48位年月日时分秒)
            {
                // Time values are stored as the object returned, without conversion to a string.
                cell.Value = value;
            }
            else
            {
                if (point.HasDescription())
                {
                    // Descriptions here are matched by id against the string form of the value. If
                    // none matches, ValueText shows the raw text.
                    cell.Value = value.ToString() ?? "--";
                    if (cell.ValueDescriptions.Count(i => i.Id.Equals(cell.Value.ToString())) == 0)
                    {
                        cell.ValueText = cell.Value.ToString();
                    }
                }
                else
                {
                    (object? val, string dsCN, string dsEN) = point.GetDisplayValue(value).Value;
                    // Only "zh-Hans" picks the Chinese description. Every other language uses the
                    // English one, then the raw value, then "--".
                    if (Application.Current.GetCurrentLang() == "zh-Hans")
                    {
                        // Each fallback is tried in turn. For example, in zh-Hans with no Chinese
                        // description but a value of 5, the cell shows "5".
                        cell.Value = dsCN ?? val?.ToString() ?? "--";
                    }
                    else
                    {
                        cell.Value = dsEN ?? val?.ToString() ?? "--";
                    }
                }
            }
        }



        /// <summary>
        /// Builds the tables only. No device read happens here.
        /// </summary>
        internal override Task Loaded()
        {
            this.Update(null);
            return Task.CompletedTask;
        }

        /// <summary>
        /// 获取通讯组并填充到DataContext
        /// </summary>
        /// <returns>数据通讯组列表</returns>
        private Dictionary<string, GroupWithInputTableViewModel> GetDataGroup()
        {
            // Groups the filtered points by GroupName into one table per group, with one cell per
            // point seeded with "--". ReadOne and WriteOne are attached as OnRead and OnWrite.
            // InputValueType adds 1 when PlatformEditConfig is false. ValueDescription starts from
            // GetDisplayValueViewModel, and ReadCore2 later replaces it with the product-limited
            // set. Two points with the same PointId in one group would make the inner ToDictionary
            // throw.
            if (pointManager.TryGetPoints(station.Id,
                out var points,
                out var grids))
            {
                // The table uses the same point filter as read and write, plus
                // PlatformDisplayConfig. Hidden points get no cell and so are never read, written
                // or exported.
                return points.Where(i => i.RWRole.HasFlag(RWRole.Write))
                    .Where(i => i.Type == Models.PointType.General)
                    .Where(i => group == null || (group != null && i.GroupName.Equals(group)))
                    .Where(i => i.ActionName is null || i.ActionName.Any() == false)
                    .Where(i => i.PlatformDisplayConfig)
                    .GroupBy(i => i.GroupName)
                    .ToDictionary(i => i.Key, i => new GroupWithInputTableViewModel(i.Key, i.SelectMany(j => new[]
                   {
                     (j.PointId,new GroupTablePointViewModel(j.NameZHCH, j.NameEN, "--", "--")
                     {
                         Unit=j.Unit??string.Empty,
                         LabelType= -1,
                         InputValueType=GroupTablePointViewModel.ConvertToType(j)+(j.PlatformEditConfig?0:1),
                         ReadButtonType= 200,
                         WriteButtonType= 200,
                         OnRead=ReadOne,
                         OnWrite=WriteOne,
                         ValueDescription=j.GetDisplayValueViewModel(),
                         RemarkZHCN=j.RemarkZHCN,
                         RemarkEN=j.RemarkEN
                     }
                         )
                   }).ToDictionary(j => j.Item1, j => j.Item2), true));
            }
            // Null is turned into an empty dictionary by Update, so the tables become empty rather
            // than null.
            logger.LogWarning("Station<{station}> do not has points.", station.Name);
            return null;
        }

        /// <summary>
        /// A language change rebuilds the tables, so descriptions use the new language, and cells
        /// return to "--" until the next read.
        /// </summary>
        protected override void OnChangeLang(SettingChangedEventArgs e)
        {
            this.Update(null);
        }


        /// <summary>
        /// The explicit interface member forwards to the override, so both entry points only
        /// rebuild tables.
        /// </summary>
        Task ISettingContentViewModel.Loaded()
        {
            return Loaded();
        }

        /// <summary>
        /// Returns (PointId, Name, formatted value, Unit) for each exportable cell. It runs without
        /// a progress dialog and without suspending the pool. A station without points yields an
        /// empty list.
        /// </summary>
        public async Task<List<(string, string, string, string)>> Export()
        {
            var id = station.Id;
            List<(string, string, string, string)> values = new List<(string, string, string, string)>();
            if (pointManager.TryGetPoints(id,
               out var points,
               out var grids))
            {
                // A failed limit read throws here, before any value is collected.
                var productValue = await id.ReadOne(i => i.PointId == "ModelLimitations", realTimeDataCenter, pointManager, stationManager);
                var pointDict = points.Where(i => i.RWRole.HasFlag(RWRole.Write))
                    .Where(i => i.Type == Models.PointType.General)
                    .Where(i => group == null || (group != null && i.GroupName.Equals(group)))
                    .Where(i => i.ActionName is null || i.ActionName.Any() == false)
                    .ToDictionary(i => i.PointId, i => i);

                foreach (var groupTable in groupTables.Values)
                {
                    foreach (var cell in groupTable.CellDict)
                    {
                        // Export reads each point live from the device and throws on the first
                        // failure. A partial list is never returned.
                        if (cell.Key.StartsWith("current_") && cell.Key.IndexOf("|") < 0)
                        {
                            if (pointDict.TryGetValue(cell.Value.Key, out var point))
                            {
                                try
                                {
                                    var rdata = await stationManager.Read(id, point);
                                    // The value is formatted by ReadCore2ToString, so the export
                                    // text follows the same display rules as the cells.
                                    values.Add((point.PointId, point.Name, rdata.ReadCore2ToString(point, cell.Value, productValue), point.Unit));
                                }
                                catch (Exception)
                                {
                                    throw;
                                }
                            }
                        }
                    }
                }
            }
            return values;
        }

        /// <summary>
        /// Imports values keyed by PointId. The language argument selects which descriptions are
        /// matched. Cells with no entry in values keep whatever they held, and WriteCore still
        /// writes them because it writes every cell.
        /// </summary>
        public async Task Import(string language, IDictionary<string, string> values)
        {
            var id = station.Id;
            if (pointManager.TryGetPoints(id,
            out var points,
            out var grids))
            {
                Nullable<double> productValue = null;
                // The limit value is needed both for formatting the imported cells and for
                // WriteCore's own read.
                productValue = await id.ReadOne(i => i.PointId == "ModelLimitations", realTimeDataCenter, pointManager, stationManager);

                var pointDict = points.Where(i => i.RWRole.HasFlag(RWRole.Write))
                    .Where(i => i.Type == Models.PointType.General)
                    .Where(i => group == null || (group != null && i.GroupName.Equals(group)))
                    .Where(i => i.ActionName is null || i.ActionName.Any() == false)
                    .ToDictionary(i => i.PointId, i => i);

                foreach (var groupTable in groupTables.Values)
                {
                    foreach (var cell in groupTable.CellDict)
                    {
                        if (cell.Key.StartsWith("info_") && cell.Key.IndexOf("|") < 0)
                        {
                            cell.Value.CleanValue();
                        }
                        if (cell.Key.StartsWith("current_") && cell.Key.IndexOf("|") < 0)
                        {
                            if (pointDict.TryGetValue(cell.Value.Key, out var point))
                            {
                                // Missing ids are skipped without error.
                                if (values.TryGetValue(point.PointId, out var value))
                                {
                                    // Everything from the first occurrence of the unit onward is
                                    // cut off. For example, "50kW" with unit "kW" becomes "50".
                                    if (!string.IsNullOrEmpty(point.Unit))
                                    {
                                        // IndexOf is the culture-sensitive string overload, and
                                        // only the first occurrence counts. A value without the
                                        // unit is kept whole.
                                        int tl = value.IndexOf(point.Unit);
                                        int end = tl < 0 ? value.Length : tl;
                                        value = value.Substring(0, end);
                                    }
                                    // Turns a description in the given language back into its
                                    // value, so that the check below sees the value and not the
                                    // label.
                                    value = point.GetValueByDescription(value, language);
                                    // An out-of-range value throws immediately and stops the
                                    // import before any write.
                                    await VerifyHelper.VerifyUpLo3(value, id, realTimeDataCenter, pointManager, stationManager, point);

                                    // The bit layout item is passed only when the point defines a
                                    // BitArray.
                                    RawPointData rd = RawPointData.FromString(point.DataType, value, point.BitArray == null ? null : new BitArrayBox(point.BitArray, point.BitArrayDescription2).ToItem(), point.ControlFormula, point.PollFormula);
                                    // Imported values are formatted into the cells exactly as if
                                    // they had been read, so that VerifyCore and WriteCore then
                                    // pick them up from the cells.
                                    ReadCore2(rd, point, cell.Value, productValue);
                                }
                            }
                        }
                    }

                }

                // Import verifies and writes in place, without suspending the pool or showing a
                // progress dialog. Any per-point write failure in the returned logs fails the
                // import.
                var verify = await VerifyCore();
                // Verification runs over every cell, including cells the import did not touch.
                if (!verify)
                {
                    throw new VerifyException(Resources.Language.Resources.Error_Settings_Verify);
                }

                var writeLogs = await WriteCore();
                // Even one failed point makes the import throw the localized send-failed text,
                // although the points that did succeed stay written.
                if (writeLogs.Any(i => !i.Result))
                {
                    throw new Exception(Resources.Language.Resources.Text_Send_Failed);
                }
            }
            else
            {
                // With no points the import only logs a warning and returns normally, without
                // raising an error.
                logger.LogWarning("Station<{station}> do not has points.", station.Name);
            }

        }
    }
}

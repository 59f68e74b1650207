/*
 * Reads and writes a station's payload setting points for a settings window, showing the values in
 * a main table (GroupTable) and in per-group tables (GroupTables). Read and Write each run inside
 * a progress dialog. The dialog's verify step rejects stations with AllowComm off, and the
 * station's communication pool is suspended for the work and resumed in a finally block. ReadCore
 * reads points into cacheValues and fills the mode cell of the main table. It then calls
 * ChangeMode, which picks a diagram image and rebuilds GroupTables from that mode value. After
 * that, ReadModeFromCache fills the new tables, so this order must be kept. Write verifies the
 * input, writes, and re-reads only when every write succeeded.
 */
using CoreLib;
using CoreLib.Exceptions;
using CoreLib.Wpf;
using CoreLib.Wpf.Controls;
using CoreLib.Wpf.Converters;
using CoreLib.Wpf.Domain;
using ValmeTor.Abstractions;
using ValmeTor.Exceptions;
using ValmeTor.Internals;
using ValmeTor.Models;
using ValmeTor.ViewModels.Extension;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

using Language = ValmeTor.Resources.Language;

namespace ValmeTor.ViewModels
{
	internal partial class SettingPayloadsGroupConetntViewModel : BaseContentViewModel, ISettingContentViewModel, IExportSettingContentViewModel, IImportSettingContentViewModel
	{
		/// <summary>
		/// Dependencies set once by the constructor, which rejects null for each of them.
		/// </summary>
		private readonly SimpleWindow ownerWin;
		private readonly Station station;
		private readonly RealTimeDataCenter realTimeDataCenter;
		private readonly PointManager pointManager;
		private readonly IStationManager stationManager;
		private readonly ILogger logger;

		/// <summary>
		/// Null means every group; otherwise points are kept only when their GroupName equals this
		/// value exactly.
		/// </summary>
		private readonly string group;

		/// <summary>
		/// Set only while Update rebuilds GroupTable; ChangeMode returns at once while it is true.
		/// </summary>
		private bool loading = false;

		/// <summary>
		/// Main table holding the mode cell; Read, Write and ReadCore use its CellDict directly, so
		/// it must be assigned before they run.
		/// </summary>
		private GroupWithInputTableViewModel groupTable = null;
		/// <summary>
		/// 按组存储的表格字典，key 为分组名称（当有分组时）
		/// </summary>
		private Dictionary<string, GroupWithInputTableViewModel> groupTables = new Dictionary<string, GroupWithInputTableViewModel>();
		private string image = null;

		/// <summary>
		/// Raw read results keyed by PointId; when a key is read again, the old RawPointData is
		/// disposed as the new one replaces it.
		/// </summary>
		private ConcurrentDictionary<string, RawPointData> cacheValues = new ConcurrentDictionary<string, RawPointData>();

		/// <summary>
		/// group is optional; leaving it null makes every filter below accept points of any group.
		/// </summary>
		public SettingPayloadsGroupConetntViewModel(SimpleWindow ownerWin, Station station, RealTimeDataCenter realTimeDataCenter, PointManager pointManager, IStationManager stationManager, ILogger<SettingPayloadsGroupConetntViewModel> logger, string group = null)
		{
			this.ownerWin = ownerWin ?? throw new ArgumentNullException(nameof(ownerWin));
			this.station = station ?? throw new ArgumentNullException(nameof(station));
			this.realTimeDataCenter = realTimeDataCenter ?? throw new ArgumentNullException(nameof(realTimeDataCenter));
			this.pointManager = pointManager ?? throw new ArgumentNullException(nameof(pointManager));
			this.stationManager = stationManager ?? throw new ArgumentNullException(nameof(stationManager));
			this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
			this.group = group;
		}

		public GroupWithInputTableViewModel GroupTable
		{
			get { return groupTable; }
			set { SetProperty(ref groupTable, value); }
		}

		public string Image
		{
			get { return image; }
			set { SetProperty(ref image, value); }
		}

		/// <summary>
		/// 按组存储的多表格集合，Key 为分组名称
		/// </summary>
		public Dictionary<string, GroupWithInputTableViewModel> GroupTables
		{
			get { return groupTables; }
			set { SetProperty(ref groupTables, value); }
		}

		/// <summary>
		/// Each get builds a new command instance around the handler.
		/// </summary>
		public ICommand LoadedCommand
		{
			get { return new AsyncAnotherCommandImplementation(OnLoaded); }
		}

		public ICommand ReadCommand
		{
			get { return new AsyncAnotherCommandImplementation(Read); }
		}

		public ICommand WriteCommand
		{
			get { return new AsyncAnotherCommandImplementation(Write); }
		}

		/// <summary>
		/// Same read as the Read command, but a fully successful read shows no message box.
		/// </summary>
		private Task OnLoaded(object obj)
		{
			return Read(onLoaded: true);
		}

		/// <summary>
		/// The loading guard stops a nested call from rebuilding the table, and finally clears the
		/// flag even if GetDataGroup throws.
		/// </summary>
		private void Update(object obj)
		{
			if (loading)
			{
				return;
			}

			try
			{
				loading = true;

				var data = GetDataGroup();
				GroupTable = data;
			}
			finally
			{
				loading = false;
			}
		}

		private Task Read(object obj)
		{
			return Read(onLoaded: false);
		}

		/// <summary>
		/// Returns after a logged warning, without opening any dialog, when the point manager has
		/// no points for the station.
		/// </summary>
		private async Task Read(bool onLoaded)
		{
			var stationId = station.Id;
			if (!pointManager.TryGetPoints2(stationId, out _, out var points, out _, out _, out _))
			{
				logger.LogWarning(@"Station<{station}> do not has points.", station.Name);

				return;
			}

			var logs = new List<LogItem>();
			await Application.Current.ShowProgressDialogTask(async ph =>
			{
				try
				{
					// Values are cleared first so cells never show values from an earlier read if
					// this read fails part way.
					cacheValues.Clear();
					groupTable.CellDict.CleanValues();
					foreach (var item in groupTables.Values)
					{
						item.CellDict.CleanValues();
					}

					// Reads run while the station's pool is suspended; the finally block resumes
					// it even when ReadCore throws.
					await stationManager.SuspendPool(station.CommConfig.Value);
					logs = await ReadCore();
				}
				finally
				{
					stationManager.ResumePool(station.CommConfig.Value);
				}
			},
			verify: () =>
			{
				if (!station.AllowComm)
				{
					throw new Exception("Communication is not allowed at the station.");
				}

				return Task.FromResult(true);
			},
			exFormatter: ex =>
			{
				return ex.GetFriendlyError(Language.Resources.Text_Read_Failed);
			},
			exHandler: (ex, err) =>
			{
				logger.LogError(ex, err);
			},
			showProcessPercent: true,
			success: () =>
			{
				// Only failed items are listed; when nothing failed, a message box is shown only
				// for a user-started read.
				if (logs.Where(i => !i.Result).Any())
				{
					Application.Current.ShowReadLogs(ownerWin, Language.Resources.Text_Read_Success, [.. logs.Where(i => !i.Result)]);
				}
				else
				{
					if (!onLoaded)
					{
						Application.Current.ShowWindowsMessageBox(ownerWin, Language.Resources.Text_Read_Success);
					}
				}
			});
		}

		/// <summary>
		/// Mirrors Read, but wraps the write in a verification step and a follow-up read.
		/// </summary>
		private async Task Write(object obj)
		{
			var stationId = station.Id;
			if (!pointManager.TryGetPoints2(stationId, out _, out var payloads, out _, out _, out _))
			{
				logger.LogWarning(@"Station<{station}> do not has points.", station.Name);

				return;
			}

			var logs = new List<LogItem>();
			await Application.Current.ShowProgressDialogTask(async ph =>
			{
				try
				{
					await stationManager.SuspendPool(station.CommConfig.Value);

					// A failed VerifyCore aborts before any write and surfaces
					// Error_Settings_Verify through the dialog's error path.
					if (!(await VerifyCore()))
					{
						throw new VerifyException(Language.Resources.Error_Settings_Verify);
					}

					logs = await WriteCore();
					// The re-read replaces logs, so after a clean write the success dialog reports
					// the read results, not the write results.
					if (logs.Count(i => !i.Result) == 0)
					{
						cacheValues.Clear();
						groupTable.CellDict.CleanValues();
						foreach (var item in groupTables.Values)
						{
							item.CellDict.CleanValues();
						}
						logs = await ReadCore();
					}
				}
				finally
				{
					stationManager.ResumePool(station.CommConfig.Value);
				}
			},
			verify: () =>
			{
				if (!station.AllowComm)
				{
					throw new Exception("Communication is not allowed at the station.");
				}

				return Task.FromResult(true);
			},
			exFormatter: ex =>
			{
				return ex.GetFriendlyError(Language.Resources.Text_Send_Failed);
			},
			exHandler: (ex, err) =>
			{
				logger.LogError(ex, err);
			},
			showProcessPercent: true,
			success: () =>
			{
				if (logs.Where(i => !i.Result).Any())
				{
					Application.Current.ShowSendLogs(ownerWin, Language.Resources.Text_Send_Success, [.. logs.Where(i => !i.Result)]);
				}
				else
				{
					Application.Current.ShowWindowsMessageBox(ownerWin, Language.Resources.Text_Send_Success);
				}
			});
		}

		/// <summary>
		/// obj must be the point id as a string; null throws ArgumentNullException and any other
		/// type throws InvalidCastException.
		/// </summary>
		private async Task ReadOne(object obj)
		{
			var id = station.Id;
			if (!pointManager.TryGetPoints2(id, out _, out var points, out _, out _, out _))
			{
				logger.LogWarning(@"Station<{station}> do not has points.", station.Name);

				return;
			}

			var pointKey = (string)(obj ?? throw new ArgumentNullException());

			var point = points.Where(i => i.RWRole.HasFlag(RWRole.Write))
			                  .Where(i => group == null || (group != null && i.GroupName.Equals(group)))
			                  .FirstOrDefault(i => i.PointId == pointKey);

			var logs = new List<LogItem>();

			// Arguments are passed by position here, so their order must match
			// ShowProgressDialogTask's parameter list.
			await Application.Current.ShowProgressDialogTask(async ph =>
			{
				await stationManager.SuspendPool(station.CommConfig.Value);
				try
				{
					logs = await ReadCore();
				}
				finally
				{
					stationManager.ResumePool(station.CommConfig.Value);
				}
			},
			() =>
			{
				if (!station.AllowComm)
				{
					throw new Exception("Communication is not allowed at the station.");
				}

				return Task.FromResult(true);
			},
			null,
			null,
			ex =>
			{
				return ex.GetFriendlyError(Language.Resources.Text_Read_Failed);
			},
			(ex, err) =>
			{
				logger.LogError(ex, err);
			},
			true,
			true,
			true,
			100,
			false,
			null,
			() =>
			{
				if (logs.Where(i => !i.Result).Any())
				{
					Application.Current.ShowReadLogs(ownerWin, Language.Resources.Text_Read_Success, [.. logs.Where(i => !i.Result)]);
				}
				else
				{
					Application.Current.ShowWindowsMessageBox(ownerWin, Language.Resources.Text_Read_Success);
				}
			},
			false);
		}

		/// <summary>
		/// obj is the point id; the cells used are looked up under "current_" and "info_" plus that
		/// id.
		/// </summary>
		private async Task WriteOne(object obj)
		{
			var id = station.Id;
			if (!pointManager.TryGetPoints2(id, out var points, out var payloads, out _, out _, out _))
			{
				logger.LogWarning(@"Station<{station}> do not has points.", station.Name);

				return;
			}

			var pointKey = (string)(obj ?? throw new ArgumentNullException());

			var point = payloads.Where(i => i.RWRole.HasFlag(RWRole.Write))
				                .Where(i => group == null || (group != null && i.GroupName.Equals(group)))
				                .FirstOrDefault(i => i.PointId == pointKey);

			// A point whose id matches the main table's Title is written from the main table's
			// cells; any other point is written from its group table.
			if (point.PointId == groupTable.Title)
			{
				PointCell cell = null;
				PointCell infocell = null;
				groupTable?.CellDict.TryGetValue("current_" + pointKey, out cell);
				groupTable?.CellDict.TryGetValue("info_" + pointKey, out infocell);

				await SetAndWritePoint(point, cell, infocell);
			}
			else
			{
				// A null GroupName is looked up under the empty-string key.
				groupTables.TryGetValue(point.GroupName ?? string.Empty, out var table);
				PointCell cell = null;
				PointCell infocell = null;
				table?.CellDict.TryGetValue("current_" + pointKey, out cell);
				table?.CellDict.TryGetValue("info_" + pointKey, out infocell);

				// For example, if the clicked cell's point has PlayMode 2, every writable point of
				// that group with PlayMode 2 is written together as one batch.
				if (point.WriteAsOne == true)
				{
					var mode = payloads.First(i => i.PointId == cell.Key).PlayMode;

					var pointDict = payloads.Where(i => i.RWRole.HasFlag(RWRole.Write))
											.Where(i => i.GroupName.Equals(point.GroupName))
											.Where(i => i.PlayMode == mode)
											.ToDictionary(i => i.PointId, i => i);
					await SetAndWritePoints(pointDict);

					return;
				}
				else
				{
					await SetAndWritePoint(point, cell, infocell);
				}
			} 
		}

		/// <summary>
		/// 点击组合点模式会回调此方法
		/// </summary>
		/// <param name="obj"></param>
		private void ChangeMode(object obj)
		{
			if (loading)
			{
				return;
			}

			// The mode point is the first writable point of the group with no PlayMode; First
			// throws if there is none.
			if(pointManager.TryGetPoints2(station.Id, out _, out var points, out _, out _, out _))
			{
				var mode = points.Where(i => i.RWRole.HasFlag(RWRole.Write))
					             .Where(i => group == null || (group != null && i.GroupName.Equals(group)))
					             .Where(i => !i.PlayMode.HasValue)
					             .First();
				var value = groupTable.CellDict["current_" + mode.PointId].Value;

				// Four fixed description texts select images 1 to 4, with the current language
				// code appended to the file name; any other text clears Image.
				if(mode.HasDescription())
				{
					var modeDesc = mode.GetDisplayValue(value).Value.Item2;
					if(modeDesc == "纯光控")
					{
						Image = @"pack://application:,,,/Resources/payloads/1_" + Application.Current.GetCurrentLang() + ".png";
					}
					else if(modeDesc == "光控+定时模式1")
					{
						Image = @"pack://application:,,,/Resources/payloads/2_" + Application.Current.GetCurrentLang() + ".png";
					}
					else if(modeDesc == "光控+定时模式2")
					{
						Image = @"pack://application:,,,/Resources/payloads/3_" + Application.Current.GetCurrentLang() + ".png";
					}
					else if(modeDesc == "午夜模式")
					{
						Image = @"pack://application:,,,/Resources/payloads/4_" + Application.Current.GetCurrentLang() + ".png";
					}
					else
					{
						Image = null;
					}
				}

				// The cell value is cast to string, so a non-string value throws here.
				if (!string.IsNullOrEmpty((string)value))
				{
					// GroupTables is built through Application.Current.Invoke, and a null result
					// becomes an empty dictionary.
					GroupTables = Application.Current.Invoke(() =>
					{
						return GetDataGroup2(value as string);
					}) ?? new Dictionary<string, GroupWithInputTableViewModel>();
				}
				else
				{
					GroupTables = new Dictionary<string, GroupWithInputTableViewModel>();
				}
			}
		}

		/// <summary>
		/// Fills the group tables from already-cached values; the failure counter restarts for each
		/// table.
		/// </summary>
		private void ReadModeFromCache(Dictionary<string, PlayloadCollectionPoint> pointDict,List<LogItem> logs, double? productValue)
		{
			foreach(var item in groupTables.Values)
			{
				int count = 0;
				foreach (var cell in item.CellDict)
				{
					// Only "current_" cells without "|" in the key whose point is in pointDict are
					// read.
					if (cell.Key.StartsWith("current_") && cell.Key.IndexOf("|") < 0 && pointDict.TryGetValue(cell.Value.Key, out var point))
					{
						try
						{
							// After two failures in a table, every remaining matching cell is
							// logged as failed without being read; for example, if cells 2 and 3
							// fail, cells 4 onward are logged false.
							if (count >= 2)
							{
								throw new Exception("Translation Two consecutive data reads failed, do not read any more.");
							}

							ReadOneFromCacheCore(point, cell.Value, productValue);
						}
						catch (Exception)
						{
							count++;
							logs.Add(new LogItem(point.Name, false));
						}
					}
				}
			}
		}

		/// <summary>
		/// Returns one LogItem per point attempted.
		/// </summary>
		private async Task<List<LogItem>> ReadCore()
		{
			var logs = new List<LogItem>();
			var id = station.Id;
			if (pointManager.TryGetPoints2(id, out _, out var points, out _, out _, out _))
			{
				var error = 0;
				foreach (var item in points)
				{
					try
					{
						// The threshold is one: after the first failure every later point is
						// logged as failed without a read. With five points where the second
						// fails, the logs hold one success and four failures.
						if (error >= 1)
						{
							throw new Exception("Translation Two consecutive data reads failed, do not read any more.");
						}

						var rdata = await stationManager.Read(id, item);
						cacheValues.AddOrUpdate(item.PointId, rdata, (k, v) =>
						{
							v.Dispose();
							return rdata;
						});

						logs.Add(new LogItem(item.Name, true));
					}
					catch (Exception)
					{
						error++;

						logs.Add(new LogItem(item.Name, false));
					}
				}

				// Any read failure skips the mode and group-table steps below.
				if (error > 0)
				{
					return logs;
				}

				// The ModelLimitations value is passed to each cache-to-cell conversion below.
				var productValue = await id.ReadOne(i => i.PointId == "ModelLimitations", realTimeDataCenter, pointManager, stationManager);

				var pointProduct = points.Where(i => i.RWRole.HasFlag(RWRole.Write))
										 .Where(i => group == null || (group != null && i.GroupName.Equals(group)))
						                 .Where(i => !i.PlayMode.HasValue)
						                 .First();
				if (groupTable.CellDict.TryGetValue("current_" + pointProduct.PointId, out var cell))
				{
					ReadOneFromCacheCore(pointProduct, cell, productValue);
				}

				if (logs.Count(i => !i.Result) > 0)
				{
					return logs;
				}

				// ChangeMode must run before ReadModeFromCache, because it replaces GroupTables
				// with the tables for the mode value just filled in.
				ChangeMode(null);

				await Task.Delay(100);

				// ToDictionary throws if two writable points in the group share a PointId.
				var pointDict2 = points.Where(i => i.RWRole.HasFlag(RWRole.Write))
									   .Where(i => group == null || (group != null && i.GroupName.Equals(group)))
									   .ToDictionary(i => i.PointId, i => i);
				ReadModeFromCache(pointDict2, logs, productValue);
			}

			return logs;
		}
	}
}

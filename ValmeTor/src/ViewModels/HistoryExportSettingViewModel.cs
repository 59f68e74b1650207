/*
 * Lets the user pick the folder and daily hour for automatic archive export, loading both from the
 * "export" JSON config and, on confirm, saving them back and rescheduling the archive trigger.
 * Values equal to the defaults (DataArchiveJob.DEFAULT_PATH and hour 12) are stored as null, so
 * the saved config holds only overrides. Confirm hands the save and reschedule to the progress
 * dialog helper, along with a check delegate, an error-to-text mapper, a logging callback and a
 * success callback that closes the owner window.
 */
using CoreLib.Configurations;
using CoreLib.Exceptions;
using CoreLib.Wpf;
using CoreLib.Wpf.Controls;
using CoreLib.Wpf.Domain;
using CoreLib.Wpf.Mvvm;
using ValmeTor.Configurations;
using ValmeTor.Exceptions;
using ValmeTor.Jobs;
using ValmeTor.Resources.Language;
using Microsoft.Extensions.Logging;
using Quartz;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace ValmeTor.ViewModels
{
    /// <summary>
    /// 历史数据导出设置
    /// </summary>
    internal class HistoryExportSettingViewModel : BaseViewModel
    {
        private readonly SimpleWindow owner;
        private readonly ILogger logger;
        private readonly ConfigHelper configHelper;
        private readonly IScheduler scheduler;
        private string filePath;
        private int savingTime;

        /// <summary>
        /// All four dependencies are required, and any null argument throws ArgumentNullException
        /// at construction.
        /// </summary>
        public HistoryExportSettingViewModel(SimpleWindow owner, ILogger<HistoryExportSettingViewModel> logger, ConfigHelper configHelper, IScheduler scheduler)
        {
            this.owner = owner ?? throw new ArgumentNullException(nameof(owner));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.configHelper = configHelper ?? throw new ArgumentNullException(nameof(configHelper));
            this.scheduler = scheduler ?? throw new ArgumentNullException(nameof(scheduler));
        }

        /// <summary>
        /// 保存路径
        /// </summary>
        public string FilePath
        {
            get => filePath;
            set => SetProperty(ref filePath, value);
        }

        /// <summary>
        /// 自动保存时间（点）
        /// </summary>
        public int SavingTime
        {
            get => savingTime;
            set => SetProperty(ref savingTime, value);
        }

        /// <summary>
        /// 加载事件处理
        /// </summary>
        public ICommand LoadedCommand
        {
            get
            {
                return new AsyncAnotherCommandImplementation(Loaded);
            }
        }

        /// <summary>
        /// 取消保存命令
        /// </summary>
        public ICommand CancelCommand
        {
            get
            {
                return new AnotherCommandImplementation(Cancel);
            }
        }

        /// <summary>
        /// 确定命令
        /// </summary>
        public ICommand ConfirmCommand
        {
            get
            {
                return new AsyncAnotherCommandImplementation(Confirm);
            }
        }

        private async Task Loaded(object? obj)
        {
            DataExportConfig? config = await configHelper.GetJsonFileConfigAsync<DataExportConfig>("export");
            // A missing config or a null Path falls back to DataArchiveJob.DEFAULT_PATH, the same
            // value Confirm later turns back into null.
            string path = config?.Path ?? DataArchiveJob.DEFAULT_PATH;
            FilePath = path;
            // A missing config or a null Hour shows 12, which is the value Confirm treats as the
            // default.
            int time = config?.Hour ?? 12;
            SavingTime = time;
        }

        private void Cancel(object? obj)
        {
            // DialogResult false tells whoever opened the dialog that nothing was saved.
            owner.DialogResult = false;
            owner.Close();
        }

        private async Task Confirm(object? obj)
        {
            await Application.Current.ShowNotMainProgressDialogTask(
                async ph =>
                {
                    string? _path = null;
                    if (filePath == DataArchiveJob.DEFAULT_PATH)
                    {
                        _path = null;
                    }
                    else
                    {
                        _path = filePath;
                    }
                    int? _savingTime = null;
                    // For example, SavingTime 12 becomes null and SavingTime 8 stays 8; the same
                    // nullable value feeds both the saved config and ArchiveDataCron.
                    if (savingTime == 12)
                    {
                        _savingTime = null;
                    }
                    else
                    {
                        _savingTime = savingTime;
                    }
                    #region 保存配置并重置定时任务

                    // The first delegate sets both fields on the "export" config, and the factory
                    // tied to "export.json" builds a DataExportConfig with the same two values.
                    await configHelper.SaveJsonFileConfigAsync(
                        "export",
                        o =>
                        {
                            o.Path = _path;
                            o.Hour = _savingTime;
                        },
                        "export.json",
                        () =>
                        {
                            return new DataExportConfig
                            {
                                Path = _path,
                                Hour = _savingTime
                            };
                        });
                    // The new trigger keeps ARCHIVE_DATA_SAVE_TRIGGER as its identity so
                    // RescheduleJob replaces the trigger under that key; when the hour is 12, null
                    // is passed to build the cron.
                    ITrigger trigger = TriggerBuilder.Create()
                        .WithIdentity(KeysHelper.ARCHIVE_DATA_SAVE_TRIGGER)
                        .WithCronSchedule(KeysHelper.ArchiveDataCron(_savingTime))
                        .Build();
                    // The schedule changes only after the config save has completed; if the save
                    // throws, this line is never reached and the old trigger stays.
                    await scheduler.RescheduleJob(KeysHelper.ARCHIVE_DATA_SAVE_TRIGGER, trigger);
                    #endregion
                },
                owner,
                () =>
                {
                    // In the check delegate, an empty path is rejected through ThrowHelper with
                    // the localized folder-not-selected text.
                    ThrowHelper.CheckNullOrEmpty(filePath, Application.Current.FindResourceSafe<string>("Text_History_Export_Setting_Select_Folder_Not_Selected"));
                    // The default path skips the existence check, and any other path must be an
                    // existing directory or a VerifyException carries the localized message.
                    if ((filePath != DataArchiveJob.DEFAULT_PATH) && !Directory.Exists(filePath))
                    {
                        throw new VerifyException(Application.Current.FindResourceSafe<string>("Text_History_Export_Setting_Select_File_Not_Exists"));
                    }
                    return Task.FromResult(true);
                },
                null,
                ex =>
                {
                    // Any thrown exception is turned into display text through
                    // ExceptionsHelper.GetFriendlyError.
                    return ExceptionsHelper.GetFriendlyError(ex);
                },
                (ex, err) =>
                {
                    logger.LogError(ex, err);
                },
                success: () =>
                {
                    Application.Current.ShowWindowsMessageBox(owner, Resources.Language.Resources.Msg_Success);
                    // DialogResult true and Close run through Application.Current.Invoke so the
                    // window is touched on the UI dispatcher.
                    Application.Current.Invoke(() =>
                    {
                        owner.DialogResult = true;
                        owner.Close();
                    });
                }
                );
        }
    }
}

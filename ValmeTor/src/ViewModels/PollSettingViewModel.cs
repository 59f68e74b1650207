/*
 * Lets the user choose how many minutes apart real-time data is saved. Loaded reads the stored
 * choice when the dialog opens, and Confirm writes it to the poll config and reschedules the save
 * job. SavingInterval holds an index into SavingIntervals, and Loaded and Confirm convert between
 * that index and the stored value. Confirm and Cancel both close the owner window, with
 * DialogResult set to true or false.
 */
using System.Windows;
using System.Windows.Input;
using CoreLib.Configurations;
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

namespace ValmeTor.ViewModels;

internal class PollSettingViewModel : BaseViewModel
{
    private readonly SimpleWindow owner;
    private readonly ILogger logger;
    private readonly ConfigHelper configHelper;
    private readonly IScheduler scheduler;

    /// <summary>
    /// Index into SavingIntervals, bound to the view; Confirm reads this field directly.
    /// </summary>
    private int savingInterval;

    public PollSettingViewModel(SimpleWindow owner, ILogger<PollSettingViewModel> logger,
        ConfigHelper configHelper, IScheduler scheduler)
    {
        this.owner = owner ?? throw new ArgumentNullException(nameof(owner));
        this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        this.configHelper = configHelper ?? throw new ArgumentNullException(nameof(configHelper));
        this.scheduler = scheduler ?? throw new ArgumentNullException(nameof(scheduler));
    }

    public int SavingInterval
    {
        get { return savingInterval; }
        set { SetProperty(ref savingInterval, value); }
    }

    /// <summary>
    /// The minute entries the view offers, 1 to 59, the steps KeysHelper.RtDataSaveCron accepts;
    /// SavingInterval is the index of the chosen one.
    /// </summary>
    public int[] SavingIntervals { get; } = Enumerable.Range(1, 59).ToArray();

    /// <summary>
    /// Each read of a command property builds a new command object around the same method.
    /// </summary>
    public ICommand LoadedCommand => new AsyncAnotherCommandImplementation(Loaded);

    public ICommand CancelCommand => new AnotherCommandImplementation(Cancel);

    public ICommand ConfirmCommand => new AsyncAnotherCommandImplementation(Confirm);

    private async Task Loaded(object obj)
    {
        var config = await configHelper.GetJsonFileConfigAsync<PollDataConfig>("poll");

        // The stored interval is one more than the index, so a stored 5 selects index 4, the
        // 5-minute entry. No config or no PollInterval selects index 0, 1 minute.
        SavingInterval = config?.PollInterval - 1 ?? 0;
    }

    /// <summary>
    /// Cancel leaves the stored interval and the schedule untouched.
    /// </summary>
    private void Cancel(object obj)
    {
        owner.DialogResult = false;
        owner.Close();
    }


    private async Task Confirm(object obj)
    {
        // The work runs inside a progress dialog, where GetFriendlyError turns an exception into a
        // message and the handler below logs it. The last callback shows the success message and
        // then closes the window.
        await Application.Current.ShowNotMainProgressDialogTask(async ph =>
        {
            // Index 0 is stored as null; any other index n is stored as n + 1, so index 4 (the
            // 5-minute entry) is saved as 5.
            var svInterval = savingInterval == 0 ? default(int?) : savingInterval + 1;

            // Saves under the "poll" section of poll.json; the final lambda supplies a whole new
            // config object carrying the same interval.
            await configHelper.SaveJsonFileConfigAsync<PollDataConfig>("poll",
                o => { o.PollInterval = svInterval; }, "poll.json",
                () => new PollDataConfig { PollInterval = svInterval });

            // The new trigger takes the same key as the one passed to RescheduleJob, so the
            // existing real-time save trigger is swapped for one with the new cron schedule.
            var trigger = TriggerBuilder.Create()
                        .WithIdentity(KeysHelper.RT_DATA_SAVE_TRIGGER)
                        .WithCronSchedule(KeysHelper.RtDataSaveCron(svInterval))
                        .Build();

            await scheduler.RescheduleJob(KeysHelper.RT_DATA_SAVE_TRIGGER, trigger);
        }, owner, () => Task.FromResult(true), null, ex =>
            {
                return ExceptionsHelper.GetFriendlyError(ex);
            }, (ex, err) =>
            {
                logger.LogError(ex, err);
            }, true, true, true, 100, false, null, () =>
            {
                Application.Current.ShowWindowsMessageBox(owner, Resources.Language.Resources.Msg_Success, "");

                // DialogResult and Close go through the dispatcher at Normal priority, so the
                // window is handled on its UI thread.
                Application.Current.Invoke(() =>
                {
                    owner.DialogResult = true;
                    owner.Close();
                }, System.Windows.Threading.DispatcherPriority.Normal);
            });
    }
}

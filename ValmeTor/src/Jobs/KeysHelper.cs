using Quartz;

namespace ValmeTor.Jobs;
static class KeysHelper
{
    /// <summary>
    /// Lazy makes each key once, on first access.
    /// </summary>
    static Lazy<JobKey> archive_data_save_job_lazy = new Lazy<JobKey>(() => new JobKey("archive-data-save-job", "data-group"));
    public static JobKey ARCHIVE_DATA_SAVE_JOB => archive_data_save_job_lazy.Value;

    static Lazy<TriggerKey> archive_data_save_trigger_lazy = new Lazy<TriggerKey>(() => new TriggerKey("archive-data-save-trigger", "data-group"));
    public static TriggerKey ARCHIVE_DATA_SAVE_TRIGGER => archive_data_save_trigger_lazy.Value;

    static Lazy<JobKey> rt_data_save_job_lazy = new Lazy<JobKey>(() => new JobKey("rt-data-save-job", "data-group"));
    public static JobKey RT_DATA_SAVE_JOB => rt_data_save_job_lazy.Value;

    static Lazy<TriggerKey> rt_data_save_trigger_lazy = new Lazy<TriggerKey>(() => new TriggerKey("rt-data-save-trigger", "data-group"));
    public static TriggerKey RT_DATA_SAVE_TRIGGER => rt_data_save_trigger_lazy.Value;

    
    /// <summary>
    /// Key names are identifiers in the scheduler. Renaming one stops it from matching jobs or
    /// triggers already registered under the old name.
    /// </summary>
    static Lazy<JobKey> chart_sampling_job_lazy = new Lazy<JobKey>(() => new JobKey("chart-sampling-job-lazy", "chart-group"));
    public static JobKey CHART_SAMPLING_JOB => chart_sampling_job_lazy.Value;

    static Lazy<TriggerKey> chart_sampling_trigger_lazy = new Lazy<TriggerKey>(() => new TriggerKey("chart-sampling-trigger", "chart-group"));
    public static TriggerKey CHART_SAMPLING_TRIGGER => chart_sampling_trigger_lazy.Value;

    /// <summary>
    /// The real-time save schedule for a stored poll interval: null gives a 1-minute step, values
    /// below 1 become 1, and 60 or more becomes 0.
    /// </summary>
    public static string RtDataSaveCron(int? pollInterval) => $"0-0 0/{((pollInterval ?? 1) switch { < 1 => 1, >= 60 => 0, var v => v })} * * * ?";

    /// <summary>The archive schedule: every day at the stored hour, 12 when none is stored.</summary>
    public static string ArchiveDataCron(int? hour) => string.Format("0 0 {0} * * ? *", hour ?? 12);

}

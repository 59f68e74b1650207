using Autofac;

using AutoMapper;

using CoreLib.Abstractions;
using CoreLib.Configurations;
using CoreLib.DependencyInjection;

using LiteDB;

using Quartz;
using Quartz.Impl;
using Quartz.Spi;

using ValmeTor.Abstractions;
using ValmeTor.Configurations;
using ValmeTor.DataStorage;
using ValmeTor.Internals;
using ValmeTor.Jobs;
using ValmeTor.Models;

using static ValmeTor.Jobs.KeysHelper;

namespace ValmeTor.DependencyInjection;

/// <summary>
/// The program's registrations, called from Program.BuildContainer.
/// </summary>
internal static class ContainerHostExtensions
{
    /// <summary>
    /// The options are read on first use, because the data folder is only set after Build.
    /// </summary>
    public static IOCContainerHost RegisterLiteDbStorage(this IOCContainerHost containerHost)
    {
        var mapper = new BsonMapper();
        containerHost.RegisterEnvConfig(() => new InfoLiteDBConfig(null, mapper) { DataBaseDir = _GlobalObject.GetDataBaseDir(), FileName = "info.db" });
        // DataLiteDbStoreage itself is obsolete (error) and used nowhere; only its option stays.
        containerHost.RegisterEnvConfig(() => new DataLiteDBConfig(null, mapper) { DataBaseDir = _GlobalObject.GetDataBaseDir(), FileName = "data.db" });
        containerHost.RegisterEnvConfig(() => new ArchiveDataLiteDBConfig(null, mapper) { DataBaseDir = _GlobalObject.GetDataBaseDir(), FileName = "archive.db" });
        return containerHost.Register(c =>
        {
            c.RegisterSingle<InfoLiteDbStoreage>();
            c.RegisterSingle<ArchiveDataLiteDbStoreage>();
        });
    }

    /// <summary>
    /// StationManager takes IStationInfoManager and IDTSettingManager in its constructor, so those
    /// two are served by StationInfoManager and DTSettingManager.
    /// </summary>
    public static IOCContainerHost RegisterStationManagement(this IOCContainerHost containerHost)
    {
        return containerHost.Register(c =>
        {
            c.RegisterSingle<StationInfoManager, IStationInfoManager>();
            c.RegisterSingle<DTSettingManager, IDTSettingManager>();
            c.RegisterSingle<StationManager, IStationManager>();
            c.RegisterSingle<PointManager>();
            c.RegisterSingle<RealTimeDataCenter>();
        });
    }

    /// <summary>
    /// Resolved by name with NamedParameters in StationManager and ChangeableDataTransceiver.
    /// </summary>
    public static IOCContainerHost RegisterModbusDataTransceiverManagement(this IOCContainerHost containerHost)
    {
        return containerHost.Register(c =>
        {
            c.RegisterNamed<ModbusRtuSerialClientTransceiver, DataTransceiver>("modbus rtu client dt");
            c.RegisterNamed<ModbusRtuTcpClientTransceiver, DataTransceiver>("modbus rtu over tcp client dt");
            c.RegisterNamed<ModbusRtuTcpServerTransceiver, DataTransceiver>("modbus rtu over tcp server dt");
            c.Register<ChangeableDataTransceiver>();
        });
    }

    public static IOCContainerHost RegisterQuartz(this IOCContainerHost containerHost)
    {
        return containerHost.Register(c =>
        {
            c.Register<RtDataSaveJob>();
            c.Register<DataArchiveJob>();
            c.Register<ChartSamplingJob>();
            c.RegisterSingle<IScheduler>(h =>
            {
                var scheduler = new StdSchedulerFactory().GetScheduler().GetAwaiter().GetResult();
                scheduler.JobFactory = new ContainerJobFactory(h);
                return scheduler;
            });
        });
    }

    public static IOCContainerHost RegisterAutoMapper(this IOCContainerHost containerHost)
    {
        var config = new MapperConfiguration(cfg =>
        {
            cfg.CreateMap<SerialSetting, SerialSettingSettingDTO>().ReverseMap();
            cfg.CreateMap<TcpSetting, TcpSettingSettingDTO>().ReverseMap()
                .ForCtorParam("ipEp", o => o.MapFrom(s => s.IPEndPoint));
            cfg.CreateMap<Station, StationSettingDTO>().ReverseMap();
            cfg.CreateMap<Product, ProductSettingDTO>().ReverseMap();
        });
        return containerHost.Register(c => { c.RegisterSingle<IMapper>(h => config.CreateMapper()); });
    }

    /// <summary>
    /// Schedules the jobs with the cron expressions the setting dialogs write, then starts the
    /// scheduler.
    /// </summary>
    public static async Task SchedulerJobs(this IOCContainerHost containerHost)
    {
        var scheduler = containerHost.Resolve<IScheduler>();
        var configHelper = containerHost.Resolve<ConfigHelper>();
        var poll = await configHelper.GetJsonFileConfigAsync<PollDataConfig>("poll");
        var export = await configHelper.GetJsonFileConfigAsync<DataExportConfig>("export");

        await scheduler.ScheduleJob(JobBuilder.Create<RtDataSaveJob>().WithIdentity(RT_DATA_SAVE_JOB).Build(),
            TriggerBuilder.Create().WithIdentity(RT_DATA_SAVE_TRIGGER)
                .WithCronSchedule(RtDataSaveCron(poll?.PollInterval)).Build());
        await scheduler.ScheduleJob(JobBuilder.Create<DataArchiveJob>().WithIdentity(ARCHIVE_DATA_SAVE_JOB).Build(),
            TriggerBuilder.Create().WithIdentity(ARCHIVE_DATA_SAVE_TRIGGER)
                .WithCronSchedule(ArchiveDataCron(export?.Hour)).Build());
        await scheduler.ScheduleJob(JobBuilder.Create<ChartSamplingJob>().WithIdentity(CHART_SAMPLING_JOB).Build(),
            TriggerBuilder.Create().WithIdentity(CHART_SAMPLING_TRIGGER)
                .WithSimpleSchedule(s => s.WithIntervalInSeconds(5).RepeatForever()).Build());
        await scheduler.Start();
    }

    public static Task RunStations(this IOCContainerHost containerHost)
    {
        return containerHost.Resolve<IStationManager>().Start();
    }

    /// <summary>
    /// Builds each job through the container, so jobs get their constructor arguments.
    /// </summary>
    private sealed class ContainerJobFactory(IOCContainerHost containerHost) : IJobFactory
    {
        public IJob NewJob(TriggerFiredBundle bundle, IScheduler scheduler)
        {
            return (IJob)containerHost.Resolve<ILifetimeScope>().Resolve(bundle.JobDetail.JobType);
        }

        public void ReturnJob(IJob job)
        {
        }
    }
}

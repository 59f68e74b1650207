using CoreLib;
using CoreLib.DependencyInjection;
using CoreLib.Wpf;
using CoreLib.Wpf.Console;
using CoreLib.Wpf.Utils;

using ValmeTor.DependencyInjection;
using ValmeTor.Resources.Language;
using ValmeTor.ViewModels;
using ValmeTor.Views;

using System.IO;
using System.Windows;

using CoreLibConfigHelper = CoreLib.Configurations.ConfigHelper;

using ValmeTor.Configurations;
using CoreLib.NativeClasses;
using System.Text.Json;
using System.Diagnostics;
using ValmeTor.Jobs;

namespace ValmeTor;
#pragma warning disable S1118
internal static class Program
{
#pragma warning restore S1118
    private const string GUID = "{9C6EAE13-C8D3-4376-A1B8-78F39F34F6D0}";

    private static SplashScreen _splashScreen = new("\\Asset\\SplashScreen.png");

    [STAThread]
    public static int Main(string[] args)
    {
        _splashScreen.Show(true);

        var code = new ProgramCore(
                GUID, "SolarGuardian", true,
                InitApp, BuildContainer,
                IsDebug())
            .Run(RunApp, args);

        MoveStorage();

        return code;
    }

    private static bool IsDebug()
    {
#if DEBUG
        return true;
#else
        return false;
#endif
    }

    private static void EvnInit()
    {
        Thread.CurrentThread.Name = "MainTH";
        Environment.SetEnvironmentVariable("SERILOGWRAPPER_NAME", "vellano");
    }

    private static void InitApp()
    {
        EvnInit();

        Thread.CurrentThread.CurrentUICulture = new("en");
        Thread.CurrentThread.CurrentCulture = new("en");

        MessageBoxManager.Unregister();
        MessageBoxManager.Register();
    }

    private static async Task BuildContainer()
    {
        #region 基础服务初始化

        var containerHost = GlobalHelper.Default.ExtraObject.ContainerHost;
        containerHost.RegisterDefault();
        containerHost.RegisterSerilogLogging();
        containerHost.RegisterLiteDbStorage();
        containerHost.RegisterStationManagement();
        containerHost.RegisterModbusDataTransceiverManagement();

        containerHost.Register(static c =>
        {
        });

        containerHost.RegisterDefaultUI();
        containerHost.RegisterUI();
        containerHost.RegisterQuartz();
        containerHost.RegisterAutoMapper();

        #endregion

        await containerHost.Build(async static c =>
        {
            var configHelper = GlobalHelper.Default.ExtraObject.ContainerHost.Resolve<CoreLibConfigHelper>();
            configHelper.AddJsonFileConfig<CoreLib.Configurations.LangConfig>("lang", "lang.json");
            configHelper.AddJsonFileConfig<PollDataConfig>("poll", "poll.json");
            configHelper.AddJsonFileConfig<DataExportConfig>("export", "export.json");
            configHelper.AddJsonFileConfig<DataStorageConfig>("storage", "storage.json");

            _GlobalObject.SetDataBaseDir((await configHelper.GetJsonFileConfigAsync<DataStorageConfig>("storage"))?.Path);

            var dataExport = await configHelper.GetJsonFileConfigAsync<DataExportConfig>("export");
            Directory.CreateDirectory(dataExport?.Path ?? DataArchiveJob.DEFAULT_PATH);

            await c.SchedulerJobs();
            await c.RunStations();
        });
    }

    private static int RunApp()
    {
        var app = GlobalHelper.Default.ExtraObject.ContainerHost.Resolve<App>();

        app.InitializeComponent();

        // hide splash screen
        _splashScreen.Close(TimeSpan.FromSeconds(1));

        return app.Run();
    }

    private static void MoveStorage()
    {
        if (GlobalHelper.Default.CheckSwitch("CHANGE_STORAGE"))
        {
            GlobalHelper.Default.CheckSwitch("CHANGE_STORAGE_COVER");

            var oldStoragePath = _GlobalObject.GetDataBaseDir();
            var newStoragePath = _GlobalObject.NewStoragePath;

            if (!Shell32Helper.MoveDirectoryContent(oldStoragePath, newStoragePath))
            {
                System.Windows.Forms.MessageBox.Show(Resources.Language.Resources.Err_Data_Trans_Failed, Resources.Language.Resources.Text_Error,
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                return;
            }

            var storageConfigInfo = new DataStorageConfig() { Path= newStoragePath };
            Directory.CreateDirectory("config");
            File.WriteAllText(Path.Combine("config", "storage.json"), JsonSerializer.Serialize(storageConfigInfo, CoreLibConfigHelper.JsonOptions));
            Process.Start(Path.Combine(AppContext.BaseDirectory, "SolarGuardian.exe"));
        }
    }
}

using Microsoft.Extensions.Logging;

namespace CoreLib.Wpf.Console
{
    /// <summary>
    /// Starts a desktop app: one instance per GUID (a named mutex), initApp, the container built
    /// by buildContainer, then runApp (on the caller's STA thread). Failures map to the exit codes of
    /// GlobalConstantCore.
    /// </summary>
    public class ProgramCore
    {
        private readonly string appGuid;
        private readonly string appName;
        private readonly bool singleInstance;
        private readonly Action initApp;
        private readonly Func<Task> buildContainer;
        private readonly bool isDebug;

        public ProgramCore(string appGuid, string appName, bool singleInstance, Action initApp, Func<Task> buildContainer, bool isDebug)
        {
            this.appGuid = appGuid ?? throw new ArgumentNullException(nameof(appGuid));
            this.appName = appName;
            this.singleInstance = singleInstance;
            this.initApp = initApp ?? throw new ArgumentNullException(nameof(initApp));
            this.buildContainer = buildContainer ?? throw new ArgumentNullException(nameof(buildContainer));
            this.isDebug = isDebug;
        }

        /// <summary>
        /// Returns runApp's exit code, or EXITCODE_APP_ALREADY_RUNNING, EXITCODE_APP_INIT_ERROR
        /// (initApp or buildContainer threw) or EXITCODE_APP_START_ERROR (runApp threw).
        /// </summary>
        public int Run(Func<int> runApp, string[] args)
        {
            using var mutex = new Mutex(true, appGuid, out var createdNew);
            if (singleInstance && !createdNew)
            {
                return GlobalConstantCore.EXITCODE_APP_ALREADY_RUNNING;
            }
            try
            {
                try
                {
                    initApp();
                    buildContainer().GetAwaiter().GetResult();
                }
                catch (Exception ex)
                {
                    Report(ex, "init");
                    return GlobalConstantCore.EXITCODE_APP_INIT_ERROR;
                }
                try
                {
                    return runApp();
                }
                catch (Exception ex)
                {
                    Report(ex, "start");
                    return GlobalConstantCore.EXITCODE_APP_START_ERROR;
                }
            }
            finally
            {
                if (createdNew)
                {
                    mutex.ReleaseMutex();
                }
                GlobalHelper.Default.ExtraObject.ContainerHost.Stop();
            }
        }

        private void Report(Exception ex, string stage)
        {
            GlobalHelper.Default.ExtraObject.Logger.LogCritical(ex, "{app} {stage} failed", appName, stage);
            if (isDebug)
            {
                System.Diagnostics.Debug.WriteLine($"{appName} {stage} failed: {ex}");
            }
        }
    }
}

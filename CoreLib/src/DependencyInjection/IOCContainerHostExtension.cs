/*
 * Fluent extensions that fill an IOCContainerHost and return it for chaining. RegisterDefault
 * reads an optional logging JSON file and adds a shared ConfigHelper and MessagePipe to the
 * service collection. It also registers cache and location singletons and a CacheConfig option.
 * RegisterSerilogLogging adds a console logger and per-category level rules. RegisterEnvConfig
 * wraps a factory in GenericOption and registers it as a singleton IEnvOption<T>.
 * RegisterToServices hands the raw service collection to a callback.
 */
using CoreLib.Abstractions;
using CoreLib.Configurations;
using CoreLib.Location;
using CoreLib.Utils;
using MessagePipe;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace CoreLib.DependencyInjection;

public static class IOCContainerHostExtension
{
    /// <summary>
    /// One instance per process, shared by every host that calls RegisterDefault.
    /// </summary>
    private static readonly ConfigHelper configHelper = new();
    /// <summary>
    /// Overwritten on each RegisterDefault call.
    /// </summary>
    private static IConfigurationRoot configuration;

    public static IOCContainerHost RegisterDefault(this IOCContainerHost containerHost)
    {
        // The file is optional, so a missing Config/logging.json is no error; the path is relative
        // to the current working directory, not the executable's folder.
        configuration = new ConfigurationBuilder().SetBasePath(Directory.GetCurrentDirectory())
            .AddJsonFile(Path.Combine("Config", "logging.json"), true)
            .Build();

        containerHost.ServiceCollection.AddSingleton(configHelper);

        containerHost.ServiceCollection.AddMessagePipe();

        containerHost.Register(containerBuilder =>
        {
            containerBuilder.RegisterSingle<CacheFilesHelper>();
            // The factory builds CacheConfig without setting CachePath, so its path stays "." and
            // no cache directory is created.
            containerBuilder.RegisterEnvConfig(() => new CacheConfig());
            containerBuilder.RegisterSingle<LocationManager>();
        });

        return containerHost;
    }

    public static IOCContainerHost RegisterSerilogLogging(this IOCContainerHost containerHost)
    {
        containerHost.ServiceCollection.AddLogging(opt =>
        {
            opt.AddSimpleConsole(option =>
            {
                option.IncludeScopes = true;
                option.SingleLine = false;
                // Local time with milliseconds and UTC offset, because UseUtcTimestamp is false.
                option.TimestampFormat = "yyyy-MM-dd HH:mm:ss.fff zzz ";
                option.UseUtcTimestamp = false;
            });

            // The first lambda gives None to categories containing any listed name and Trace to
            // all others; the other three give Warning to those categories and None to the rest.
            // Example: "MQTTnet.Client" gets None, Warning, Warning, Warning; "MyApp.Worker" gets
            // Trace, None, None, None.
            opt.AddOverrideConfiguration(s =>
                s.Contains("System.Net") || s.Contains("System.Private") || s.Contains("Microsoft.Extensions") ||
                s.Contains("Microsoft.AspNetCore") || s.Contains("Microsoft.Hosting") || s.Contains("MQTTnet")
                    ? Microsoft.Extensions.Logging.LogLevel.None
                    : Microsoft.Extensions.Logging.LogLevel.Trace,
                s => !s.Contains("System.Net") && !s.Contains("System.Private") &&
                     !s.Contains("Microsoft.Extensions") && !s.Contains("Microsoft.AspNetCore") &&
                     !s.Contains("Microsoft.Hosting") && !s.Contains("MQTTnet")
                    ? Microsoft.Extensions.Logging.LogLevel.None
                    : Microsoft.Extensions.Logging.LogLevel.Warning,
                s => !s.Contains("System.Net") && !s.Contains("System.Private") &&
                     !s.Contains("Microsoft.Extensions") && !s.Contains("Microsoft.AspNetCore") &&
                     !s.Contains("Microsoft.Hosting") && !s.Contains("MQTTnet")
                    ? Microsoft.Extensions.Logging.LogLevel.None
                    : Microsoft.Extensions.Logging.LogLevel.Warning,
                s => !s.Contains("System.Net") && !s.Contains("System.Private") &&
                     !s.Contains("Microsoft.Extensions") && !s.Contains("Microsoft.AspNetCore") &&
                     !s.Contains("Microsoft.Hosting") && !s.Contains("MQTTnet")
                    ? Microsoft.Extensions.Logging.LogLevel.None
                    : Microsoft.Extensions.Logging.LogLevel.Warning);
        });

        return containerHost;
    }

    public static IOCContainerHost RegisterEnvConfig<TOption>(this IOCContainerHost containerHost, Func<TOption> envOption)
    {
        containerHost.Register(containerBuilder =>
        {
            // The registration stores a lambda around envOption; the factory itself is not called
            // here.
            containerBuilder.RegisterSingle<IEnvOption<TOption>>(c => new GenericOption<TOption>(() => envOption()));
        });

        return containerHost;
    }

    public static IOCContainerHost RegisterEnvConfig<TOption>(this IOCContainerHost containerHost,
        Func<IOCContainerHost, TOption> envOption)
    {
        containerHost.Register(containerBuilder =>
        {
            // The factory receives the argument c that the registration passes, not the host given
            // to this method.
            containerBuilder.RegisterSingle<IEnvOption<TOption>>((c) =>
                new GenericOption<TOption>(() => envOption(c))
            );
        });

        return containerHost;
    }

    public static IOCContainerHost RegisterToServices(this IOCContainerHost containerHost,
        Action<IServiceCollection> action)
    {
        // Runs the callback immediately against the host's service collection.
        action(containerHost.ServiceCollection);
        return containerHost;
    }
}

/*
 * Declares a fluent dependency-injection host. Every registration method returns the host, so
 * calls can be chained. Resolve variants fetch services, optionally passing Autofac parameters, by
 * type, name or key. The host also exposes a Microsoft service collection, a configuration root
 * and an untyped container builder.
 */
using Autofac.Core;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace CoreLib.Abstractions
{
    public interface IOCContainerHost
    {
        IServiceCollection ServiceCollection { get; }

        /// <summary>
        /// The setter is internal, so only code in this assembly can replace the configuration
        /// root; other callers can only read it.
        /// </summary>
        IConfigurationRoot Configuration { get; internal set; }
        /// <summary>
        /// Typed as object, so callers must cast it to the concrete builder type before using it.
        /// </summary>
        object InternalContainerBuilder { get; }

        IOCContainerHost Register(Action<IOCContainerHost> action);

        IOCContainerHost Register<TType>();

        IOCContainerHost Register<TType, TInterface>() where TType : TInterface;

        IOCContainerHost Register<TType>(Func<IOCContainerHost, TType> func);

        IOCContainerHost RegisterSingle<TType>();

        IOCContainerHost RegisterSingle<TType>(Func<IOCContainerHost, TType> func);

        IOCContainerHost RegisterSingle<TType, TInterface>() where TType : TInterface;

        IOCContainerHost RegisterNamed<TType, TInterface>(string name)
            where TType : TInterface;

        IOCContainerHost RegisterNamed(Type type, Type @interface, string name);

        IOCContainerHost RegisterNamedSingle<TType, TInterface>(string name)
            where TType : TInterface;

        IOCContainerHost RegisterNamedSingle(Type type, Type @interface, string name);

        IOCContainerHost RegisterKeyedSingle<TType, TInterface>(object key) where TType : TInterface;

        IOCContainerHost RegisterKeyedSingle(Type type, Type @interface, object key);

        IOCContainerHost RegisterKeyed(Type type, Type @interface, object key);

        IOCContainerHost RegisterKeyed<TType, TInterface>(object key) where TType : TInterface;

        /// <summary>
        /// The class constraint limits the supplied instance to reference types.
        /// </summary>
        IOCContainerHost RegisterKeyedInstance<TInterface>(object key, TInterface instance) where TInterface : class;

        T Resolve<T>();

        T Resolve<T>(params Parameter[] parameters);

        T ResolveNamed<T>(string name, params Parameter[] parameters);

        T ResolveKeyed<T>(object key, params Parameter[] parameters);

        /// <summary>
        /// afterBuild defaults to null, so callers may omit it; when given, it receives the host
        /// and returns a Task.
        /// </summary>
        Task Build(Func<IOCContainerHost, Task> afterBuild = null);

        void Stop();
    }
}

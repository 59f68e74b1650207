/*
 * Puts an Autofac ContainerBuilder behind the IOCContainerHost interface. Register calls add
 * components to the builder. Build copies the Microsoft service collection into the builder,
 * builds the container and wraps it in InternalContainer, then runs the after-build callbacks.
 * Resolve calls throw until Build has set the container. Every resolve through the wrapper passes
 * language-change components to LocationManager and then calls the resolve handler. The expected
 * order of calls is register, Build, resolve, then Stop, which disposes the container and ignores
 * any error.
 */
using Autofac;
using Autofac.Builder;
using Autofac.Core;
using Autofac.Features.AttributeFilters;
using Autofac.Extensions.DependencyInjection;
using CoreLib.Abstractions;
using CoreLib.Location;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System.Diagnostics;
using System.Runtime.Loader;

namespace CoreLib.DependencyInjection
{
    public class AutofacContainerHost : IOCContainerHost
    {
        /// <summary>
        /// Passes every member straight through to the wrapped container; only ResolveComponent
        /// adds behaviour. Scopes started through BeginLifetimeScope are scopes of the inner
        /// container, so resolves made through them go to the inner container and skip the hook
        /// below.
        /// </summary>
        class InternalContainer : IContainer
        {
            readonly IContainer container;
            /// <summary>
            /// Holds the handler delegate as it was when Build ran. Delegates are immutable, so
            /// handlers added later with RegisterResolvedHandler never reach this container.
            /// </summary>
            readonly Action<IContainer, object?>? onResolve;
            public InternalContainer(IContainer container, Action<IContainer, object?>? onResolve)
            {
                this.container = container ?? throw new ArgumentNullException(nameof(container));
                this.onResolve = onResolve;
            }

            public IDisposer Disposer => container.Disposer;

            public object? Tag => container.Tag;

            public IComponentRegistry ComponentRegistry => container.ComponentRegistry;

            public DiagnosticListener DiagnosticSource => container.DiagnosticSource;

            public event EventHandler<Autofac.Core.Lifetime.LifetimeScopeBeginningEventArgs> ChildLifetimeScopeBeginning
            {
                add => container.ChildLifetimeScopeBeginning += value;
                remove => container.ChildLifetimeScopeBeginning -= value;
            }

            public event EventHandler<Autofac.Core.Lifetime.LifetimeScopeEndingEventArgs> CurrentScopeEnding
            {
                add => container.CurrentScopeEnding += value;
                remove => container.CurrentScopeEnding -= value;
            }

            public event EventHandler<Autofac.Core.Resolving.ResolveOperationBeginningEventArgs> ResolveOperationBeginning
            {
                add => container.ResolveOperationBeginning += value;
                remove => container.ResolveOperationBeginning -= value;
            }

            public ILifetimeScope BeginLifetimeScope()
            {
                return container.BeginLifetimeScope();
            }

            public ILifetimeScope BeginLifetimeScope(object? tag)
            {
                return container.BeginLifetimeScope(tag);
            }

            public ILifetimeScope BeginLifetimeScope(Action<ContainerBuilder> configurationAction)
            {
                return container.BeginLifetimeScope(configurationAction);
            }

            public ILifetimeScope BeginLifetimeScope(object? tag, Action<ContainerBuilder> configurationAction)
            {
                return container.BeginLifetimeScope(tag, configurationAction);
            }

            public ILifetimeScope BeginLoadContextLifetimeScope(AssemblyLoadContext loadContext, Action<ContainerBuilder> configurationAction)
            {
                return container.BeginLoadContextLifetimeScope(loadContext, configurationAction);
            }

            public ILifetimeScope BeginLoadContextLifetimeScope(object? tag, AssemblyLoadContext loadContext, Action<ContainerBuilder> configurationAction)
            {
                return container.BeginLoadContextLifetimeScope(tag, loadContext, configurationAction);
            }

            public void Dispose()
            {
                container.Dispose();
            }

            public ValueTask DisposeAsync()
            {
                return container.DisposeAsync();
            }

            /// <summary>
            /// The host's Resolve, ResolveNamed and ResolveKeyed helpers all end up here, because
            /// Autofac's resolve extension methods call ResolveComponent on the container they are
            /// given.
            /// </summary>
            public object? ResolveComponent(ResolveRequest request)
            {
                var result = container.ResolveComponent(request);
                // Checked on every resolve, so a single-instance component that implements
                // IChangeLang is handed to LocationManager again each time it is resolved.
                // LocationManager must be registered, or resolving any IChangeLang component
                // throws.
                if (result is IChangeLang changeLang)
                {
                    // LocationManager is resolved from the inner container, so this call does not
                    // pass through the hook again.
                    container.Resolve<LocationManager>().AddChangeLocationComponent(changeLang);
                }
                // The handler gets the inner container and the result. The result may be null, and
                // the handler runs after the IChangeLang step.
                onResolve?.Invoke(container, result);
                return result;
            }
        }
        /// <summary>
        /// Exposes the raw builder so callers can use Autofac features directly. Anything added to
        /// it after Build does not reach the container.
        /// </summary>
        object IOCContainerHost.InternalContainerBuilder => containerBuilder;
        /// <summary>
        /// Only stored here; nothing in this class reads it.
        /// </summary>
        IConfigurationRoot IOCContainerHost.Configuration { get; set; }
        /// <summary>
        /// 容器建立器。
        /// </summary>
        private ContainerBuilder containerBuilder;
        private IContainer? container;
        /// <summary>
        /// Runs synchronously inside Build, before the awaited callback that is passed to Build.
        /// </summary>
        private readonly Action<AutofacContainerHost>? afterBuild;
        /// <summary>
        /// Registrations made here by Microsoft-style code reach Autofac only through Populate in
        /// Build, so they must be added before Build.
        /// </summary>
        private readonly IServiceCollection serviceCollection = new ServiceCollection();
        IServiceCollection IOCContainerHost.ServiceCollection => serviceCollection;
        /// <summary>
        /// 解析完成後的動作。
        /// </summary>
        private Action<IContainer, object?>? onResolved;
        /// <summary>
        /// 初始化<see cref="AutofacContainerHost"/>類別的新執行個體。
        /// </summary>
        public AutofacContainerHost(
            Action<AutofacContainerHost>? afterBuild = null)
        {
            containerBuilder = new();
            this.afterBuild = afterBuild;
        }

        private AutofacContainerHost Register(Action<ContainerBuilder> action)
        {
            action.Invoke(containerBuilder);
            return this;
        }

        IOCContainerHost IOCContainerHost.Register(Action<IOCContainerHost> action)
        {
            action.Invoke(this);
            return this;
        }

        IOCContainerHost IOCContainerHost.Register<TType>()
        {
            // Without As, the type is resolvable only as itself. A new instance is made on each
            // resolve.
            containerBuilder.RegisterType<TType>();
            return this;
        }

        IOCContainerHost IOCContainerHost.Register<TType>(Func<IOCContainerHost, TType> func)
        {
            // The factory is given this host, not Autofac's component context. It can call the
            // host's Resolve methods, which work because the factory only runs after Build.
            containerBuilder.Register((c) =>
            {
                return func(this);
            });
            return this;
        }
        IOCContainerHost IOCContainerHost.Register<TType, TInterface>()
        {
            // WithAttributeFiltering lets constructor parameters marked with Autofac filter
            // attributes, such as KeyFilter, pick keyed or named registrations. The type is
            // exposed only as TInterface, not as itself.
            containerBuilder.RegisterType<TType>().As<TInterface>()
                .WithAttributeFiltering();
            return this;
        }
        IOCContainerHost IOCContainerHost.RegisterSingle<TType>()
        {
            containerBuilder.RegisterType<TType>().SingleInstance();
            return this;
        }
        IOCContainerHost IOCContainerHost.RegisterSingle<TType>(Func<IOCContainerHost, TType> func)
        {
            // SingleInstance makes the factory run once, on the first resolve; later resolves get
            // that first result.
            containerBuilder.Register((c) =>
            {
                return func(this);
            }).SingleInstance();
            return this;
        }
        IOCContainerHost IOCContainerHost.RegisterSingle<TType, TInterface>()
        {
            containerBuilder.RegisterType<TType>()
                .As<TInterface>()
                .WithAttributeFiltering()
                .SingleInstance();
            return this;
        }

        IOCContainerHost IOCContainerHost.RegisterNamed<TType, TInterface>(string name)
        {
            // Named replaces the default service, so this type can be resolved by name only. A
            // plain Resolve of TInterface does not find it.
            containerBuilder.RegisterType<TType>().Named<TInterface>(name)
                .WithAttributeFiltering();
            return this;
        }
        IOCContainerHost IOCContainerHost.RegisterNamed(Type type, Type @interface, string name)
        {
            containerBuilder.RegisterType(type)
                .Named(name, @interface)
                .WithAttributeFiltering();
            return this;
        }
        IOCContainerHost IOCContainerHost.RegisterNamedSingle(Type type, Type @interface, string name)
        {
            containerBuilder.RegisterType(type)
                .Named(name, @interface)
                .WithAttributeFiltering()
                .SingleInstance();
            return this;
        }
        IOCContainerHost IOCContainerHost.RegisterNamedSingle<TType, TInterface>(string name)
        {
            containerBuilder.RegisterType<TType>().Named<TInterface>(name)
                .WithAttributeFiltering()
                .SingleInstance();
            return this;
        }
        IOCContainerHost IOCContainerHost.RegisterKeyedSingle<TType, TInterface>(object key)
        {
            // A keyed registration is found only by this key, for example through ResolveKeyed.
            // Any object can be the key, compared by equality.
            containerBuilder.RegisterType<TType>()
                .Keyed<TInterface>(key)
                .WithAttributeFiltering()
                .SingleInstance();
            return this;
        }
        IOCContainerHost IOCContainerHost.RegisterKeyedSingle(Type type, Type @interface, object key)
        {
            containerBuilder.RegisterType(type)
                .Keyed(key, @interface)
                .WithAttributeFiltering()
                .SingleInstance();
            return this;
        }
        IOCContainerHost IOCContainerHost.RegisterKeyed(Type type, Type @interface, object key)
        {
            containerBuilder.RegisterType(type)
                .Keyed(key, @interface)
                .WithAttributeFiltering();
            return this;
        }
        IOCContainerHost IOCContainerHost.RegisterKeyed<TType, TInterface>(object key)
        {
            containerBuilder.RegisterType<TType>()
                .Keyed<TInterface>(key)
                .WithAttributeFiltering();
            return this;
        }
        IOCContainerHost IOCContainerHost.RegisterKeyedInstance<TInterface>(object key, TInterface instance)
        {
            // The given object is returned as is for this key. No constructor runs.
            containerBuilder.RegisterInstance(instance)
                .Keyed<TInterface>(key);
            return this;
        }
        /// <summary>
        /// Every private resolve helper has the same guard, so any resolve before Build throws
        /// NullReferenceException with this message.
        /// </summary>
        private T Resolve<T>()
        {
            if (container is null)
            {
                throw new NullReferenceException("not build container");
            }
            return container.Resolve<T>();
        }
        T IOCContainerHost.Resolve<T>()
        {
            return Resolve<T>();
        }
        private T Resolve<T>(params Parameter[] parameters)
        {
            if (container is null)
            {
                throw new NullReferenceException("not build container");
            }
            return container.Resolve<T>(parameters);
        }
        T IOCContainerHost.Resolve<T>(params Parameter[] parameters)
        {
            return Resolve<T>(parameters);
        }
        private object Resolve(Type type)
        {
            if (container is null)
            {
                throw new NullReferenceException("not build container");
            }
            return container.Resolve(type);
        }
        private TService ResolveNamed<TService>(string serviceName, params Parameter[] parameters)
        {
            if (container is null)
            {
                throw new NullReferenceException("not build container");
            }
            return container.ResolveNamed<TService>(serviceName, parameters);
        }
        T IOCContainerHost.ResolveNamed<T>(string name, params Parameter[] parameters)
        {
            return ResolveNamed<T>(name,parameters);
        }
        private TService ResolveKeyed<TService>(object key, params Parameter[] parameters)
        {
            if (container is null)
            {
                throw new NullReferenceException("not build container");
            }
            return container.ResolveKeyed<TService>(key, parameters);
        }
        T IOCContainerHost.ResolveKeyed<T>(object key, params Parameter[] parameters)
        {
            return ResolveKeyed<T>(key, parameters);
        }
        /// <summary>
        /// Handlers combine with +=. Only those added before Build take effect, because Build
        /// passes the current delegate to InternalContainer.
        /// </summary>
        private AutofacContainerHost RegisterResolvedHandler(Action<IContainer, object?>? onResolved)
        {
            this.onResolved += onResolved;
            return this;
        }

        /// <summary>
        /// Populate must run before containerBuilder.Build, or services from the collection are
        /// missing. Autofac lets a builder be built only once, so a second call to Build throws.
        /// </summary>
        private async Task Build(
            Func<IOCContainerHost, Task>? afterBuild = null)
        {
            try
            {
                containerBuilder.Populate(serviceCollection);
                container = new InternalContainer(containerBuilder.Build(), onResolved);
                // The constructor callback runs first, then the callback passed to Build. Both run
                // after the container is set, so both can resolve services.
                this.afterBuild?.Invoke(this);
                // A null callback becomes a completed task, so awaiting here is allowed.
                await (afterBuild?.Invoke(this) ?? Task.CompletedTask);
            }
            catch (Exception)
            {
                throw;
            }
        }

        Task IOCContainerHost.Build(Func<IOCContainerHost, Task> afterBuild) =>
            Build(afterBuild);

        async Task StopAsync()
        {
            try
            {
                // Disposing the wrapper disposes the inner container. Exceptions are swallowed,
                // and when there is no container the call finishes at once.
                await (container?.DisposeAsync() ?? ValueTask.CompletedTask);
            }
            catch
            {
            }
        }

        void Stop()
        {
            try
            {
                // This is the synchronous counterpart of StopAsync. It does nothing before Build
                // and swallows any disposal error.
                container?.Dispose();
            }
            catch
            {
            }
        }

        /// <summary>
        /// The interface exposes only the synchronous Stop; StopAsync is private.
        /// </summary>
        void IOCContainerHost.Stop() => Stop();
    }

}

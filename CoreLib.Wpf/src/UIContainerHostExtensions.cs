using Autofac;
using Autofac.Features.ResolveAnything;
using CoreLib.Abstractions;
using CoreLib.Wpf.Controls;
using CoreLib.Wpf.Mvvm;
using System.Windows;

namespace CoreLib.Wpf
{
    public static class UIContainerHostExtensions
    {
        /// <summary>
        /// Registers the UI infrastructure: SimpleWindow, and resolution of any concrete view
        /// (FrameworkElement), view model (BaseViewModel) or Application type not registered
        /// otherwise, so views and view models need no registration of their own.
        /// </summary>
        public static IOCContainerHost RegisterDefaultUI(this IOCContainerHost host)
        {
            var builder = (ContainerBuilder)host.InternalContainerBuilder;
            builder.RegisterType<SimpleWindow>();
            builder.RegisterSource(new AnyConcreteTypeNotAlreadyRegisteredSource(t =>
                typeof(FrameworkElement).IsAssignableFrom(t)
                || typeof(BaseViewModel).IsAssignableFrom(t)
                || typeof(Application).IsAssignableFrom(t)));
            return host;
        }
    }
}

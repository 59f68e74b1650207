using Autofac;

using CoreLib.Abstractions;
using CoreLib.Wpf.Mvvm;

using System.Windows;

namespace ValmeTor.DependencyInjection;

/// <summary>
/// The program's UI registrations, called from Program.BuildContainer.
/// </summary>
internal static class UIRegistrationExtensions
{
    /// <summary>
    /// App, and every view (FrameworkElement) and view model (BaseViewModel) class of
    /// ValmeTor.Views* and ValmeTor.ViewModels*, each resolved anew per request.
    /// </summary>
    public static IOCContainerHost RegisterUI(this IOCContainerHost containerHost)
    {
        containerHost.RegisterSingle<App>();
        var types = typeof(App).Assembly.GetTypes()
            .Where(t => t is { IsClass: true, IsAbstract: false, IsNested: false, IsGenericTypeDefinition: false }
                && (t.Namespace?.StartsWith("ValmeTor.Views") == true || t.Namespace?.StartsWith("ValmeTor.ViewModels") == true)
                && (typeof(FrameworkElement).IsAssignableFrom(t) || typeof(BaseViewModel).IsAssignableFrom(t)))
            .ToArray();
        ((ContainerBuilder)containerHost.InternalContainerBuilder).RegisterTypes(types);
        return containerHost;
    }
}

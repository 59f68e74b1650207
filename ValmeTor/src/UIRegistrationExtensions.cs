using CoreLib.Abstractions;

namespace ValmeTor.DependencyInjection;

/// <summary>
/// The program's UI registrations, called from Program.BuildContainer after RegisterDefaultUI,
/// which already resolves every view and view model.
/// </summary>
internal static class UIRegistrationExtensions
{
    /// <summary>
    /// App, as the one instance (RegisterDefaultUI would make a new one per request).
    /// </summary>
    public static IOCContainerHost RegisterUI(this IOCContainerHost containerHost)
    {
        containerHost.RegisterSingle<App>();
        return containerHost;
    }
}

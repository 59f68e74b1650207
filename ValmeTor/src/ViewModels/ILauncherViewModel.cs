namespace ValmeTor.ViewModels
{
    /// <summary>
    /// Marker of the launcher window's view model.
    /// </summary>
    internal interface ILauncherViewModel
    {
    }
}

namespace ValmeTor.ViewModels
{
    /// <summary>
    /// Key prefixes of the battery pages' editable ("current_") and default ("default_") cells.
    /// </summary>
    internal static class CellPrefix
    {
        internal const string Current = "current_";
        internal const string Default = "default_";
    }
}

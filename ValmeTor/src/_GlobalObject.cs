/*
 * Holds application-wide values: the constants on _GlobalHelper, the assembly version and the
 * database directory. The directory path and NewStoragePath are static, so every caller sees one
 * shared value without needing an instance.
 */
using CoreLib;
using CoreLib.Abstractions;
using CoreLib.Configurations;

using ValmeTor.Resources.Language;
using ValmeTor.ViewModels;

using Microsoft.Extensions.Logging;

using System.IO;
using System.Reflection;

namespace ValmeTor;

internal sealed class _GlobalHelper : GlobalHelperCore<_GlobalObject>
{
    internal const int POLL_INTERVAL = 1000;

    internal static readonly byte[] SETTING_SECURITY_KEY = new byte[]
    {
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
    };
}

internal class _GlobalObject
{
    private static readonly string version;
    private static string? path;
    public static string NewStoragePath;

    static _GlobalObject()
    {
        // Read once, from the informational version attribute; when the attribute is missing, the
        // value is "0.1.0".
        version = typeof(_GlobalHelper).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "0.1.0";
    }

    public _GlobalObject()
    {
        // Every instance that is constructed adds another handler to LanguageChanged.
        GlobalHelper.Default.ExtraObject.LanguageChanged += static (s, lang) =>
        {
            Resources.Language.Resources.Culture = new(lang);
        };
    }

    public string GetVersion()
    {
        return version;
    }

    public static string GetDataBaseDir()
    {
        // A null or empty path falls back to "data2" under the base directory, so after
        // SetDataBaseDir(null) this method returns that folder.
        return !string.IsNullOrEmpty(path) ? path : Path.Combine(AppContext.BaseDirectory, "data2");
    }

    public static void SetDataBaseDir(string?path)
    {
        _GlobalObject.path=path;
    }
}

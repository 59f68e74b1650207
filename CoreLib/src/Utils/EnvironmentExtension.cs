/*
 * Platform helpers: reading the machine UUID through a wmic.exe bundled under the application base
 * directory, dispatching caller-supplied delegates by detected OS, and testing Windows major/minor
 * version numbers. GetMachineUUIDSupported only checks that this executable exists, while
 * GetMachineUUID only checks the platform before running it.
 */
using System.Runtime.InteropServices;

namespace CoreLib.Utils;

public static class EnvironmentExtension
{
    /// <summary>
    /// 获取系统组件UUID是否支持
    /// </summary>
    public static bool GetMachineUUIDSupported()
    {
        return File.Exists(AppContext.BaseDirectory + @"\bin\wmic.exe");
    }
    
    /// <summary>
    /// 获取系统组件UUID
    /// </summary>
    /// <exception cref="PlatformNotSupportedException"></exception>
    public static Guid GetMachineUUID()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            // Runs the executable with arguments csproduct get uuid through
            // ProcessExtensions.Output and parses the returned text; Guid.Parse throws
            // FormatException if that text is not in a GUID format.
            var result = Guid.Parse(ProcessExtensions.Output(AppContext.BaseDirectory + @"\bin\wmic.exe" , "csproduct get uuid", out var exitCode, out var error));
            return result;
        }
        else
        {
            throw new PlatformNotSupportedException();
        }
    }
    
    #region operate system

    /// <summary>
    /// Execute the specified Action指定执行的代码
    /// </summary>
    /// <param name="windowsAction"></param>
    /// <param name="linuxAction"></param>
    /// <param name="osxAction"></param>
    public static void RunOnOSPlatform(Action windowsAction = null, Action linuxAction = null, Action osxAction = null)
    {
        // Each platform is tested separately rather than in an else chain, and a null delegate for
        // the matching platform is skipped; an OS matching none of the three runs nothing.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            windowsAction?.Invoke();
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            linuxAction?.Invoke();
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            osxAction?.Invoke();
        }
    }
    
    /// <summary>
    /// Execute the specified Action指定执行的代码
    /// </summary>
    /// <param name="windowsFunc"></param>
    /// <param name="linuxFunc"></param>
    /// <param name="osxFunc"></param>
    public static T RunOnOSPlatform<T>(Func<T> windowsFunc = null, Func<T> linuxFunc = null, Func<T> osxFunc = null)
    {
        // Returns on the first matching platform; a null delegate there, or an OS matching none of
        // the three, yields default(T), for example 0 for int or null for a reference type.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return ExecuteFunction(windowsFunc);
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            return ExecuteFunction(linuxFunc);
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            return ExecuteFunction(osxFunc);
        }

        return default;
    }
    
    internal static T ExecuteFunction<T>(Func<T> func)
    {
        if (func == null)
        {
            return default;
        }

        return func();
    }
    

    /// <summary>
    /// 是否是windows7系统
    /// </summary>
    public static bool IsWin7()
    {
        // Compares the NT version number 6.1; IsWin8 below uses 6.2.
        return Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor == 1;
    }
    
    /// <summary>
    /// 是否是windows8系统
    /// </summary>
    public static bool IsWin8()
    {
        return Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor == 2;
    }
    #endregion
}

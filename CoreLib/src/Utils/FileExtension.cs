/*
 * Opens a file or program through the Windows shell, optionally waiting for it to exit and
 * returning its exit code. Both overloads follow the same flow and differ only in passing an
 * argument string; every non-Windows platform throws PlatformNotSupportedException naming Linux,
 * OSX or the OS description.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace CoreLib.Utils;

public static class FileExtension
{
    /// <summary>
    /// 使用系统进程打开
    /// </summary>
    /// <exception cref="Exception"></exception>
    /// <exception cref="PlatformNotSupportedException"></exception>
    public static int OpenFile(string file, bool wait)
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            // UseShellExecute lets the shell pick the associated application, so a document path
            // opens in its default program instead of having to be an executable.
            var processStartInfo = new ProcessStartInfo(file)
            {
                UseShellExecute = true,
                CreateNoWindow = false
            };
            var process = System.Diagnostics.Process.Start(processStartInfo);
            // Process.Start returns null when no new process was started, for example when an
            // existing process handled the request; that case throws instead of returning a code.
            if (process == null)
            {
                throw new Exception("process start failed!");
            }
            if (wait)
            {
                process.WaitForExit();
                return process.ExitCode;
            }           
            // Without waiting, 0 is returned immediately and says nothing about how the process
            // ends.
            return 0;
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            throw new PlatformNotSupportedException("Linux");
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            throw new PlatformNotSupportedException("OSX");
        }
        
        throw new PlatformNotSupportedException(RuntimeInformation.OSDescription);
    }
    
    /// <summary>
    /// 使用系统进程打开
    /// </summary>
    /// <exception cref="Exception"></exception>
    /// <exception cref="PlatformNotSupportedException"></exception>
    public static int OpenFile(string file, string args, bool wait)
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            // args goes into ProcessStartInfo as one argument string, which the launched program
            // interprets.
            var processStartInfo = new ProcessStartInfo(file, args)
            {
                UseShellExecute = true,
                CreateNoWindow = false
            };
            var process = System.Diagnostics.Process.Start(processStartInfo);
            if (process == null)
            {
                throw new Exception("process start failed!");
            }

            if (wait)
            {
                process.WaitForExit();
                return process.ExitCode;
            }

            return 0;
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            throw new PlatformNotSupportedException("Linux");
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            throw new PlatformNotSupportedException("OSX");
        }
        
        throw new PlatformNotSupportedException(RuntimeInformation.OSDescription);
    }
}

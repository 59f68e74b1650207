/*
 * Opens a URL with the operating system's default handler, choosing the launcher by platform. On
 * any other platform the call does nothing.
 */
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Runtime.Versioning;

namespace CoreLib.Utils
{
    public static class BrowserExtension
    {
        public static void OpenBrowser(string url)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // UseShellExecute makes the shell open the URL through its file association
                // instead of starting it as an executable.
                Process.Start(new ProcessStartInfo(url)
                {
                    UseShellExecute = true
                });
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                Process.Start("xdg-open", url);
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                Process.Start("open", url);
            }
        }
    }
}

/*
 * Finds the devcon executable under TOOL_DIR, choosing the x64 build on a 64-bit OS. It throws
 * FileNotFoundException with the probed path when the file is missing.
 */
using System;
using System.IO;

namespace CoreLib.Utils;

public static class ToolExternalsHelper
{
    /// <summary>
    /// Mutable and shared. The default "." resolves against the process's current directory.
    /// </summary>
    public static string TOOL_DIR = ".";

    public static string GetDevconExe()
    {
        var dir = TOOL_DIR;
        var file = Environment.Is64BitOperatingSystem ? "devcon_x64.exe" : "devcon.exe";
        var path = Path.Combine(dir, file);
        if (!File.Exists(path))
        {
            throw new FileNotFoundException("Can not found devcon", path);
        }

        return path;
    }
}

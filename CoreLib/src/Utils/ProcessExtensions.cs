/*
 * Helpers for starting external programs in several modes. Run launches through the OS shell and
 * returns without waiting, Wait launches the same way and blocks for the exit code, and Output and
 * OutputWithCmd capture stdout and stderr as strings. RunChild returns a live Process whose output
 * lines can be delivered to event handlers as they arrive, and TaskKill uses Output to run the
 * system taskkill tool. Every method uses AppContext.BaseDirectory as the working directory when
 * none is given.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace CoreLib.Utils;

public static class ProcessExtensions
{
    /// <summary>
    /// Starts the program and returns without waiting for it to exit. UseShellExecute is true, so
    /// Verb is honoured and the target may be a document or another file type handled by its
    /// associated application rather than an executable.
    /// </summary>
    public static void Run(string path, string args = "", string? workingDirectory = null, string verb = "")
    {
        var workdir = workingDirectory;
        if (string.IsNullOrEmpty(workingDirectory))
        {
            workdir = AppContext.BaseDirectory;
        }

        Process? process;
        // An empty args string selects the single-argument ProcessStartInfo constructor. Both
        // branches otherwise build the same start info.
        if (string.IsNullOrEmpty(args))
        {
            process = Process.Start(new ProcessStartInfo(path)
            {
                UseShellExecute = true, CreateNoWindow = true, WorkingDirectory = workdir, Verb = verb
            });
        }
        else
        {
            process = Process.Start(new ProcessStartInfo(path, args)
            {
                UseShellExecute = true, CreateNoWindow = true, WorkingDirectory = workdir, Verb = verb
            });
        }

        // The using statement only releases the local Process handle; the started program keeps
        // running. A null process is allowed here and is turned into an exception.
        using (process)
        {
            // Process.Start returns null when the shell hands the request to an already running
            // process instead of creating a new one; this is reported as a failure.
            if (process == null)
            {
                throw new Exception("process start failed!");
            }
        }
    }

    /// <summary>
    /// Launches through the shell like Run, then blocks the calling thread until the program exits
    /// and returns its exit code.
    /// </summary>
    public static int Wait(string path, string args, string? workingDirectory = null, string verb = "")
    {
        var workdir = workingDirectory;
        if (string.IsNullOrEmpty(workingDirectory))
        {
            workdir = AppContext.BaseDirectory;
        }

        var startinfo = new ProcessStartInfo(path, args);
        startinfo.UseShellExecute = true;
        startinfo.CreateNoWindow = true;
        startinfo.WorkingDirectory = workdir;
        startinfo.Verb = verb;
        using var process = Process.Start(startinfo);
        if (process == null)
        {
            throw new Exception("process start failed!");
        }

        // ExitCode can only be read after the process has exited, so WaitForExit must come first.
        process.WaitForExit();
        return process.ExitCode;
    }

    /* {{{ Run Command */
    public static string Output(string path, string args, out int exitCode, out string error, string? workingDirectory = null)
    {
        var workdir = workingDirectory;
        if (string.IsNullOrEmpty(workingDirectory))
        {
            workdir = AppContext.BaseDirectory;
        }

        var startinfo = new ProcessStartInfo(path, args);
        // Redirecting the standard streams requires UseShellExecute to be false. For the same
        // reason, no Verb is applied here.
        startinfo.UseShellExecute = false;
        startinfo.CreateNoWindow = true;
        startinfo.RedirectStandardOutput = true;
        startinfo.RedirectStandardError = true;
        startinfo.WorkingDirectory = workdir;
        using var process = Process.Start(startinfo);
        if (process == null)
        {
            throw new Exception("process start failed!");
        }

        var output = process.StandardOutput;
        var errorr = process.StandardError;
        // Stderr is drained on a background task while stdout is read on this thread. If both
        // streams were read one after the other, a child that fills the unread pipe would block,
        // and ReadToEnd would never finish.
        var errorTask = errorr.ReadToEndAsync();
        var result = output.ReadToEnd();
        error = errorTask.GetAwaiter().GetResult();
        // WaitForExit runs after both streams have reached their end, so by now the pipes are
        // closed and the exit code is final.
        process.WaitForExit();
        exitCode = process.ExitCode;
        return result;
    }

    /// <summary>
    /// Runs cmd as "cmd /c &lt;cmd&gt;", so the whole string is parsed by cmd, including pipes,
    /// redirection and built-in commands. On any other OS it throws PlatformNotSupportedException
    /// before starting anything.
    /// </summary>
    public static string OutputWithCmd(string cmd, out int exitCode, out string error, string? workingDirectory = null)
    {
        var workdir = workingDirectory;
        if (string.IsNullOrEmpty(workingDirectory))
        {
            workdir = AppContext.BaseDirectory;
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            var startinfo = new ProcessStartInfo("cmd", @"/c " + cmd);
            startinfo.UseShellExecute = false;
            startinfo.CreateNoWindow = true;
            startinfo.RedirectStandardOutput = true;
            startinfo.RedirectStandardError = true;
            startinfo.WorkingDirectory = workdir;
            using var process = Process.Start(startinfo);
            if (process == null)
            {
                throw new Exception("process start failed!");
            }

            var output = process.StandardOutput;
            var errorr = process.StandardError;
            var errorTask = errorr.ReadToEndAsync();
            var result = output.ReadToEnd();
            error = errorTask.GetAwaiter().GetResult();
            process.WaitForExit();
            exitCode = process.ExitCode;
            return result;
        }

        throw new PlatformNotSupportedException();
    }
    /* }}} */

    public static Process RunChild(string path, string args, out bool startSucceed, string? workingDirectory = null, DataReceivedEventHandler? dataReceived = null, DataReceivedEventHandler? errorReceived = null)
    {
        // Redirection is switched on only when an output handler is given. In that case stdout,
        // stderr and stdin are all redirected, and errorReceived alone has no effect.
        bool redirectIo = dataReceived != null;
        var workdir = workingDirectory;
        if (string.IsNullOrEmpty(workingDirectory))
        {
            workdir = AppContext.BaseDirectory;
        }

        var startinfo = new ProcessStartInfo(path, args)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = workdir,
            RedirectStandardOutput = redirectIo,
            RedirectStandardError = redirectIo,
            RedirectStandardInput = redirectIo
        };
        // EnableRaisingEvents lets callers subscribe to Exited on the returned object. The caller
        // owns the Process and is responsible for disposing it.
        var process = new Process() { StartInfo = startinfo, EnableRaisingEvents = true };
        if (redirectIo)
        {
            // Handlers must be attached before Start, and asynchronous reading can only begin
            // after Start. If errorReceived is null, stderr is still redirected and read, but its
            // lines are dropped.
            process.OutputDataReceived += dataReceived;
            process.ErrorDataReceived += errorReceived;
        }

        // startSucceed carries the boolean returned by Process.Start. The process object is
        // returned either way.
        startSucceed = process.Start();
        if (redirectIo)
        {
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        return process;
    }

    public static bool TaskKill(int pid)
    {
        // Looks for taskkill.exe in the system folder and returns false without running anything
        // when the file is not there.
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "taskkill.exe");
        if (!File.Exists(path))
        {
            return false;
        }

        // /T also ends the child processes of the target. The tool's output is echoed to the
        // console, and only exit code 0 counts as success.
        var output = Output(path, $"/pid {pid} /T", out var exitCode, out var error);
        Console.WriteLine(output);
        Console.Error.WriteLine(error);
        return exitCode == 0;
    }
}

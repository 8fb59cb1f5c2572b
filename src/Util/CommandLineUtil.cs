using System.Diagnostics;

namespace Isolation.Common.Util;

/// <summary>
/// Runs command lines and finds the tools shipped beside the running program.
/// </summary>
public static class CommandLineUtil
{
    /// <summary>
    /// Starts <paramref name="exePath"/> with <paramref name="arguments"/>; an empty working directory
    /// means the current one. Returns the exit code when <paramref name="waitForExit"/> is set, else 0.
    /// A process that can't start throws.
    /// </summary>
    public static int RunLine(string exePath, string arguments, string workingDirectory, bool waitForExit, bool useShellExecute, ProcessWindowStyle windowStyle)
    {
        ProcessStartInfo startInfo = new ProcessStartInfo(exePath, arguments)
        {
            WorkingDirectory = workingDirectory,
            UseShellExecute = useShellExecute,
            WindowStyle = windowStyle
        };

        using Process process = Process.Start(startInfo)
            ?? throw new InvalidOperationException($"Process could not be started: {exePath}");
        if (!waitForExit)
        {
            return 0;
        }

        process.WaitForExit();
        return process.ExitCode;
    }

    /// <summary>
    /// The full path of a tool shipped beside the running program.
    /// </summary>
    public static string GetExePath(string exeName)
    {
        return Path.Combine(AppContext.BaseDirectory, exeName);
    }
}

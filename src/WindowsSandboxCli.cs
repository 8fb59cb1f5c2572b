using System.Diagnostics;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Isolation.Common.Sandbox;

/// <summary>
/// Runs Windows Sandbox's command line, <c>wsb</c>, found on PATH. Every call passes <c>--raw</c>,
/// so wsb prints JSON on stdout; on a non-zero exit its message is on stderr.
/// </summary>
public static class WindowsSandboxCli
{
    private static readonly log4net.ILog Logger = log4net.LogManager.GetLogger(
        System.Reflection.MethodBase.GetCurrentMethod()!.DeclaringType);

    private const string WsbExecutable = "wsb";

    /// <summary>
    /// The ids of the running sandboxes; null when wsb fails or its output can't be read.
    /// </summary>
    public static async Task<List<string>> ListSandboxesAsync()
    {
        try
        {
            JToken environments = ReadJson(await RunAsync("list"))["WindowsSandboxEnvironments"]
                ?? throw new InvalidSandboxOutputException("wsb list printed no WindowsSandboxEnvironments.");
            return environments.Select(environment => (string)environment["Id"]).ToList();
        }
        catch (Exception ex)
        {
            Logger.Warn($"Failed to list sandboxes: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Starts a sandbox from the configuration XML and returns its Id.
    /// </summary>
    public static async Task<string> StartSandboxAsync(string configXml)
    {
        JObject output = ReadJson(await RunAsync($"start --config {SandboxLaunchOptions.QuoteConfigXml(configXml)}"));
        return (string)output["Id"] ?? throw new InvalidSandboxOutputException("wsb start printed no Id.");
    }

    /// <summary>
    /// Runs a trivial command as System; throws while the sandbox refuses it, or when it exits non-zero.
    /// </summary>
    public static async Task ProbeExecAsync(string sandboxId)
    {
        ExecuteInSandboxOptions probe = new ExecuteInSandboxOptions { Command = "cmd.exe /c exit 0", RunAs = "System" };
        JObject output = ReadJson(await RunAsync($"exec --id {sandboxId} --command \"{probe.Command}\" --run-as {probe.RunAs}"));
        int exitCode = (int?)output["ExitCode"] ?? throw new InvalidSandboxOutputException("wsb exec printed no ExitCode.");
        if (exitCode != 0)
        {
            throw new InvalidOperationException($"Probe command in sandbox {sandboxId} exited with {exitCode}.");
        }
    }

    /// <summary>
    /// The sandbox's first IPv4 address, or null while it has none.
    /// </summary>
    public static Task<string> GetSandboxIPAsync(string sandboxId)
    {
        return GetSandboxIPDirectAsync(sandboxId);
    }

    public static async Task<string> GetSandboxIPDirectAsync(string sandboxId)
    {
        JToken networks = ReadJson(await RunAsync($"ip --id {sandboxId}"))["Networks"]
            ?? throw new InvalidSandboxOutputException("wsb ip printed no Networks.");
        return networks.Select(network => (string)network["IpV4Address"]).FirstOrDefault(address => !string.IsNullOrEmpty(address));
    }

    public static Task StopSandboxAsync(string sandboxId)
    {
        return RunAsync($"stop --id {sandboxId}");
    }

    /// <summary>
    /// Opens the sandbox's client window; returns when wsb exits, not when the window closes.
    /// </summary>
    public static Task ConnectToSandboxDirectAsync(string sandboxId)
    {
        return RunAsync($"connect --id {sandboxId}");
    }

    /// <summary>
    /// Runs <c>wsb --raw</c> with the given arguments and returns its stdout. A refusal throws the
    /// exception that its message names.
    /// </summary>
    private static async Task<string> RunAsync(string arguments)
    {
        ProcessStartInfo startInfo = new ProcessStartInfo(WsbExecutable, "--raw " + arguments)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        };

        using Process process = Process.Start(startInfo)
            ?? throw new InvalidOperationException("wsb could not be started.");
        Task<string> output = process.StandardOutput.ReadToEndAsync();
        string error = await process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();

        if (process.ExitCode == 0)
        {
            return await output;
        }

        string message = $"wsb {arguments.Split(' ')[0]} failed ({process.ExitCode}): {error.Trim()}";
        if (error.Contains("already running", StringComparison.OrdinalIgnoreCase))
        {
            throw new SandboxAlreadyRunningException(message);
        }
        if (error.Contains("not found", StringComparison.OrdinalIgnoreCase))
        {
            throw new SandboxNotFoundException(message);
        }
        throw new InvalidOperationException(message);
    }

    private static JObject ReadJson(string output)
    {
        try
        {
            return JObject.Parse(output);
        }
        catch (JsonException ex)
        {
            throw new InvalidSandboxOutputException($"wsb printed no JSON object: {output}", ex);
        }
    }
}

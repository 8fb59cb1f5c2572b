/*
 * Drives SandboxConfigUtility and WindowsSandboxCli against the wsb found on PATH. The tests cover
 * launching, reusing and replacing sandboxes, the named launch mutex, stopping, and how wsb
 * refusals become typed exceptions. Since wsb refuses a second start while one sandbox runs, each
 * test relies on Dispose having emptied the host before it begins. The readiness cases skip wsb
 * altogether and answer on the status port themselves from a short script.
 */
using System.Net;
using System.Reflection;
using System.Text;
using Isolation.Common.Sandbox;
using Xunit;

// The sandbox tests share one sandbox host, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Isolation.Common.Tests;

/// <summary>
/// Runs against the sandbox host that stubs/run puts on PATH; every sandbox still running at the
/// end of a test is stopped.
/// </summary>
public class SandboxConfigUtilityTests : IDisposable
{
    // A loopback address that the sandbox host never hands out.
    private const string ScriptedIp = "127.0.2.1";

    /// <summary>
    /// A null mount directory keeps folder mapping out of these launches; reuse is allowed unless a
    /// test asks otherwise.
    /// </summary>
    private static SandboxLaunchOptions Options(bool allowExistingSandbox = true) =>
        new SandboxLaunchOptions("App", null, @"C:\Apps\App.exe")
        {
            AllowExistingSandbox = allowExistingSandbox,
            MaxWaitSeconds = 30
        };

    /// <summary>
    /// ListSandboxesAsync gives null when wsb fails, so an empty list stands in and callers can
    /// always enumerate; .Result blocks until wsb exits.
    /// </summary>
    private static List<string> Running() => WindowsSandboxCli.ListSandboxesAsync().Result ?? [];

    /// <summary>
    /// Without a LogonCommand nothing in the sandbox serves the status API, so it runs but never
    /// answers a readiness check.
    /// </summary>
    private static string StartWithoutLogonCommand() =>
        WindowsSandboxCli.StartSandboxAsync(Options().ToWsbConfigurationXml(includeLogonCommand: false)).Result;

    /// <summary>
    /// Stops whatever wsb still lists, so a leftover sandbox cannot make the next test's start fail
    /// with "already running".
    /// </summary>
    public void Dispose()
    {
        foreach (string id in Running())
        {
            WindowsSandboxCli.StopSandboxAsync(id).Wait();
        }
    }

    [Fact]
    public void LaunchSandboxChecksItsArguments()
    {
        Assert.Throws<ArgumentNullException>(() => SandboxConfigUtility.LaunchSandbox(null));
        // An empty shortcut target is refused before any sandbox is started.
        Assert.Throws<ArgumentException>(() => SandboxConfigUtility.LaunchSandbox(new SandboxLaunchOptions("App", null, "")));
    }

    [Fact]
    public async Task LaunchStartsASandboxWhoseStatusApiAnswers()
    {
        // Kept so the XML it produces can be compared with the configuration file the launch
        // reports.
        SandboxLaunchOptions options = Options();
        using SandboxInformation sandbox = SandboxConfigUtility.LaunchSandbox(options);

        Assert.True(sandbox.LaunchedNewInstance);
        using HttpClient http = new HttpClient();
        // The host only serves /api/status when the configuration holds a LogonCommand, so an
        // answer here shows the launch sent one and reported the right address.
        Assert.Contains("\"status\"", await http.GetStringAsync($"http://{sandbox.NetworkInfo.IPv4Address}:4243/api/status"));
        string handedToWsb = File.ReadAllText(sandbox.ConfigFilePath);
        // The file handed to wsb must match the default options' XML exactly.
        Assert.Equal(options.ToWsbConfigurationXml(), handedToWsb);
        Assert.Contains("<LogonCommand>", handedToWsb);
    }

    [Fact]
    public void LaunchReusesAResponsiveSandboxAndReplacesTheOthers()
    {
        using SandboxInformation first = SandboxConfigUtility.LaunchSandbox(Options());
        // With reuse allowed and the first sandbox answering, no new sandbox starts and the same
        // Id comes back.
        SandboxInformation reused = SandboxConfigUtility.LaunchSandbox(Options());
        Assert.Equal(first.Id, reused.Id);
        Assert.False(reused.LaunchedNewInstance);

        using SandboxInformation fresh = SandboxConfigUtility.LaunchSandbox(Options(allowExistingSandbox: false));
        // Reuse forbidden forces a new start, and since only one sandbox may run, the first one
        // must have been stopped for only fresh to be listed.
        Assert.True(fresh.LaunchedNewInstance);
        Assert.Equal([fresh.Id], Running());

        SandboxConfigUtility.StopSandboxAndWaitForRemoval(fresh.Id, "test");
        // After fresh is stopped, a silent sandbox is started; a launch that allows reuse still
        // must not adopt it, so it replaces it with a new one.
        string silent = StartWithoutLogonCommand();
        using SandboxInformation replacement = SandboxConfigUtility.LaunchSandbox(Options());
        Assert.True(replacement.LaunchedNewInstance);
        Assert.NotEqual(silent, replacement.Id);
        Assert.Equal([replacement.Id], Running());
    }

    [Fact]
    [System.Runtime.Versioning.SupportedOSPlatform("linux")]
    public void LaunchProceedsWhenTheSandboxNeverAcceptsExecProbes()
    {
        string path = Environment.GetEnvironmentVariable("PATH")!;
        // Locates the wsb that PATH currently resolves, so the wrapper can hand every other verb
        // on to it.
        string wsb = path.Split(':').Select(dir => Path.Combine(dir, "wsb")).First(File.Exists);
        string wrapper = Path.Combine(Directory.CreateTempSubdirectory("exec-refused-").FullName, "wsb");
        // wsb is always called as "wsb --raw <verb> ...", so $2 is the verb: exec fails with a
        // message on stderr and exit 1, anything else is passed through unchanged.
        File.WriteAllText(wrapper, $"#!/bin/sh\n[ \"$2\" = exec ] && {{ echo 'Sandbox refuses commands.' >&2; exit 1; }}\nexec '{wsb}' \"$@\"\n");
        File.SetUnixFileMode(wrapper, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // Putting the wrapper's directory first makes it the wsb that the launch finds.
        Environment.SetEnvironmentVariable("PATH", Path.GetDirectoryName(wrapper) + ":" + path);
        try
        {
            // Every exec probe fails, for about a minute; the launch then goes on without them.
            using SandboxInformation sandbox = SandboxConfigUtility.LaunchSandbox(Options());
            Assert.True(sandbox.LaunchedNewInstance);
        }
        finally
        {
            // Restored in finally so later tests reach the real wsb even if the launch throws.
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }

    [Fact]
    public void LaunchStopsNoSandboxWhileAnotherLaunchHoldsTheMutex()
    {
        // A running but unresponsive sandbox that a launch would normally replace.
        string booting = StartWithoutLogonCommand();
        // The mutex name is private, so it is read by reflection to let another thread take the
        // very same named mutex.
        string mutexName = (string)typeof(SandboxConfigUtility)
            .GetField("GlobalSandboxLaunchMutexName", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null);
        using ManualResetEventSlim held = new ManualResetEventSlim();
        using ManualResetEventSlim release = new ManualResetEventSlim();
        // A named mutex can only be released by the thread that owns it, so a dedicated thread
        // takes it, signals held, and keeps it until release is set.
        Thread otherLaunch = new Thread(() =>
        {
            using Mutex mutex = new Mutex(false, mutexName);
            mutex.WaitOne();
            held.Set();
            release.Wait();
            mutex.ReleaseMutex();
        });
        otherLaunch.Start();
        // Waiting on held guarantees the launch below finds the mutex already taken.
        held.Wait();
        SandboxLaunchOptions options = Options();
        // One second lets the launch give up on the mutex quickly instead of waiting the usual 30.
        options.MaxWaitSeconds = 1;
        try
        {
            Assert.Throws<InvalidOperationException>(() => SandboxConfigUtility.LaunchSandbox(options));
        }
        finally
        {
            // Release and Join sit in finally so the holding thread always frees the mutex and
            // ends, even when the assertion fails.
            release.Set();
            otherLaunch.Join();
        }
        // A launch that never got the mutex must have left the existing sandbox alone.
        Assert.Equal([booting], Running());
    }

    /// <summary>
    /// With two consecutive answers required, fail-ok-ok passes on its last two steps, while
    /// ok-fail-ok fails because the failure resets the run and attempts run out; a 200 without
    /// status or with broken JSON never counts.
    /// </summary>
    [Theory]
    [InlineData(2, true, "fail", "ok", "ok")]
    [InlineData(2, false, "ok", "fail", "ok")]
    [InlineData(1, false, "no status")]
    [InlineData(1, false, "malformed")]
    public void ReadinessNeedsConsecutiveStatusAnswers(int requiredSuccesses, bool expected, params string[] script)
    {
        using HttpListener listener = new HttpListener();
        // Any 127.x.x.x address is loopback, so this one is reachable without the sandbox host
        // ever handing it out.
        listener.Prefixes.Add($"http://{ScriptedIp}:{SandboxConfigUtility.SandboxRestPort}/");
        listener.Start();
        // The listener answers exactly one request per script step, and the readiness call gets
        // script.Length attempts, so it never waits on a request nobody answers.
        _ = Task.Run(() =>
        {
            foreach (string step in script)
            {
                HttpListenerContext context = listener.GetContext();
                context.Response.StatusCode = step == "fail" ? 500 : 200;
                context.Response.OutputStream.Write(Encoding.UTF8.GetBytes(step switch
                {
                    "ok" => "{\"status\":\"Running\"}",
                    "no status" => "{\"uptime\":\"00:00:01\"}",
                    "malformed" => "{\"status\":",
                    _ => ""
                }));
                context.Response.Close();
            }
        });

        Assert.Equal(expected, SandboxConfigUtility.WaitForSandboxReadiness(ScriptedIp, "scripted", script.Length, 10, requiredSuccesses));
    }

    [Fact]
    public void StopRemovesARunningSandboxAndCountsAnAbsentOneAsRemoved()
    {
        string id = StartWithoutLogonCommand();

        // A running sandbox is stopped, and asking again for the now absent Id still reports it as
        // removed.
        Assert.True(SandboxConfigUtility.StopSandboxAndWaitForRemoval(id, "test"));
        Assert.DoesNotContain(id, Running());
        Assert.True(SandboxConfigUtility.StopSandboxAndWaitForRemoval(id, "test"));
    }

    [Fact]
    public void EmptyIpOrIdIsRefused()
    {
        // Empty input is answered with false rather than an exception.
        Assert.False(SandboxConfigUtility.WaitForSandboxReadiness("", "test"));
        Assert.False(SandboxConfigUtility.StopSandboxAndWaitForRemoval("", "test"));
    }

    [Fact]
    public async Task CliTurnsRefusalsIntoSandboxExceptions()
    {
        StartWithoutLogonCommand();

        // wsb's stderr text decides the exception: "already running" for a second start, "not
        // found" for an unknown Id.
        await Assert.ThrowsAsync<SandboxAlreadyRunningException>(() => WindowsSandboxCli.StartSandboxAsync("<Configuration/>"));
        await Assert.ThrowsAsync<SandboxNotFoundException>(() => WindowsSandboxCli.StopSandboxAsync(Guid.NewGuid().ToString()));
    }
}

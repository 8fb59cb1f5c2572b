using System.Collections.Concurrent;
using System.Diagnostics;
using Isolation.Common.Sandbox;
using Xunit;

namespace Isolation.Common.Tests;

/// <summary>
/// Runs on the X display that stubs/run gives (1600x900); each client window stand-in prints what
/// its window went through.
/// </summary>
public class SandboxWindowHelperTests
{
    private const string Client = "WindowsSandboxRemoteSession";

    /// <summary>A client window of the test's own, with the lines its program printed.</summary>
    private sealed class Window : IDisposable
    {
        private readonly Process _process;
        private readonly BlockingCollection<string> _lines = new BlockingCollection<string>();

        public List<string> Seen { get; } = new List<string>();

        public Window(string program = Client, string title = null)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(program) { RedirectStandardOutput = true };
            if (title != null)
            {
                startInfo.ArgumentList.Add(title);
            }
            _process = Process.Start(startInfo)!;
            _process.OutputDataReceived += (_, e) => { if (e.Data != null) _lines.Add(e.Data); };
            _process.BeginOutputReadLine();
        }

        /// <summary>Reads lines until this one comes; false when none comes for the given time.</summary>
        public bool Saw(string line, int timeoutMs = 5000)
        {
            while (!Seen.Contains(line))
            {
                if (!_lines.TryTake(out string next, timeoutMs))
                {
                    return false;
                }
                Seen.Add(next);
            }
            return true;
        }

        public void Dispose()
        {
            _process.Kill();
            _process.Dispose();
        }
    }

    /// <summary>A context whose Send runs the work on a thread of its own, as a UI thread's does.</summary>
    private sealed class ThreadContext : SynchronizationContext, IDisposable
    {
        private readonly BlockingCollection<Action> _work = new BlockingCollection<Action>();

        public ThreadContext() =>
            new Thread(() => { foreach (Action work in _work.GetConsumingEnumerable()) work(); }) { IsBackground = true }.Start();

        public override void Send(SendOrPostCallback callback, object state)
        {
            using ManualResetEventSlim done = new ManualResetEventSlim();
            _work.Add(() => { callback(state); done.Set(); });
            done.Wait();
        }

        public void Dispose() => _work.CompleteAdding();
    }

    /// <summary>Whether the user32 stand-in's thread of an installed hook runs in this process.</summary>
    private static bool HookThreadRuns() =>
        Directory.GetDirectories("/proc/self/task").Any(task =>
        {
            try { return File.ReadAllText(task + "/comm").Trim() == "WinEventHook"; }
            catch (IOException) { return false; } // the thread ended while the tasks were read
        });

    [Fact]
    public void HookHidesAndSizesClientWindowsThatAppearUntilDisposed()
    {
        using ThreadContext uiThread = new ThreadContext();
        using (SandboxWindowHelper.BeginHidingSandboxWindows(uiThread))
        {
            Assert.True(HookThreadRuns());
            using Window window = new Window();
            Assert.True(window.Saw("unmap"));
            Assert.Equal(["map", "configure 100 100 1600 900", "unmap"], window.Seen);
        }
        // Disposed on this thread, not on the one that installed the hook.
        Assert.True(SpinWait.SpinUntil(() => !HookThreadRuns(), 2000));

        using Window after = new Window();
        Assert.True(after.Saw("map"));
        Assert.False(after.Saw("unmap", 1000));
    }

    [Fact]
    public void PollingHidesExistingSandboxWindowsAndSizesOnlyTheMainOne()
    {
        string clientPath = Environment.GetEnvironmentVariable("PATH")!.Split(':')
            .Select(dir => Path.Combine(dir, Client)).First(File.Exists);
        string otherProgram = Path.Combine(Directory.CreateTempSubdirectory().FullName, "OtherClient");
        File.Copy(clientPath, otherProgram);

        using Window main = new Window();
        using Window dialog = new Window(title: "Sandbox dialog");
        using Window foreign = new Window(otherProgram);
        Assert.True(main.Saw("map") && dialog.Saw("map") && foreign.Saw("map"));

        using (SandboxWindowHelper.BeginHidingSandboxWindows())
        {
            Assert.True(main.Saw("unmap"));
            Assert.True(dialog.Saw("unmap"));
            Assert.False(foreign.Saw("unmap", 500));
        }
        Assert.Equal(["map", "configure 100 100 1600 900", "unmap"], main.Seen);
        Assert.Equal(["map", "unmap"], dialog.Seen);
    }

    [Fact]
    public void ResizeCentresTheClientWindowOnTheScreen()
    {
        using Window window = new Window();
        Assert.True(window.Saw("map"));

        SandboxWindowHelper.ResizeSandboxWindow();

        Assert.True(window.Saw("configure 50 50 1500 800"));
    }
}

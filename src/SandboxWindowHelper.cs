using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace Isolation.Common.Sandbox;

/// <summary>
/// Hides Windows Sandbox client windows as soon as they appear using an event-driven
/// <c>SetWinEventHook</c> for <c>EVENT_OBJECT_SHOW</c>, with a polling fallback when
/// the hook cannot be installed.
///
/// The hook is installed on the thread behind the <see cref="SynchronizationContext"/>
/// the caller passes in, so its callbacks are delivered by that thread's message pump.
///
/// <see cref="BeginHidingSandboxWindows"/> installs the hook for the lifetime of one
/// sandbox-launch attempt and releases it via <see cref="IDisposable.Dispose"/>.
/// </summary>
public static class SandboxWindowHelper
{
    private static readonly log4net.ILog Logger = log4net.LogManager.GetLogger(
        System.Reflection.MethodBase.GetCurrentMethod()!.DeclaringType);

    // --- TIMING ---

    /// <summary>Delay between iterations of the polling and resize loops.</summary>
    private const int HideIterationDelayMs  = 50;

    /// <summary>Hide-loop iteration budget. 5000 × 50ms = 250s safety net.</summary>
    private const int HideIterationLimit    = 5_000;

    /// <summary>Resize-loop budget in milliseconds, consumed in <see cref="HideIterationDelayMs"/> steps.</summary>
    private const int ResizeBudgetMs        = 500;

    // delegates
    private delegate bool EnumWindowsProc(nint hWnd, nint lParam);
    private delegate void WinEventProc(
        nint hWinEventHook,
        uint eventType,
        nint hwnd,
        int idObject,
        int idChild,
        uint idEventThread,
        uint dwmsEventTime);

    // --- WIN32 CONSTANTS ---
    private const int SW_HIDE = 0;
    /// <summary>
    /// Only EVENT_OBJECT_SHOW is hooked, as both the minimum and the maximum of the event range.
    /// </summary>
    private const uint EVENT_OBJECT_SHOW = 0x8002;
    private const uint WINEVENT_OUTOFCONTEXT = 0x0000;
    private const int OBJID_WINDOW = 0;
    private const uint SWP_NOMOVE = 0x0002;

    // --- P/INVOKE / DLLIMPORT ---
    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc enumProc, nint lParam);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hWnd, out uint lpdwProcessId);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool SetWindowPos(nint hWnd, nint hWndInsertAfter,
        int X, int Y, int cx, int cy, uint uFlags);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint hWnd, int nCmdShow);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowTextW(nint hWnd, StringBuilder text, int count);

    [DllImport("user32.dll")]
    private static extern nint SetWinEventHook(
        uint eventMin,
        uint eventMax,
        nint hmodWinEventProc,
        WinEventProc lpfnWinEventProc,
        uint idProcess,
        uint idThread,
        uint dwFlags);

    [DllImport("user32.dll")]
    private static extern bool UnhookWinEvent(nint hWinEventHook);

    // --- ACTIVE HOOK LIFETIME ---
    // Holds the disposable returned by the most recent BeginHidingSandboxWindows call.
    private static IDisposable? _activeHook;

    /// <summary>
    /// Installs the win-event hook (or polling fallback) for the lifetime of the
    /// returned <see cref="IDisposable"/>. Dispose the handle to release the hook.
    ///
    /// When a <see cref="SynchronizationContext"/> is passed, the hook is installed
    /// synchronously on that context's thread, which must pump messages.
    /// Without one, the polling fallback is used.
    /// </summary>
    public static IDisposable BeginHidingSandboxWindows(SynchronizationContext? syncContext = null)
    {
        // Release any prior hook that didn't get cleaned up.
        IDisposable? prior = Interlocked.Exchange(ref _activeHook, null);
        // The prior handle's Dispose clears _activeHook only if it still points to that handle.
        prior?.Dispose();

        // The hook MUST be installed on the thread that pumps messages.  We send the
        // install to that thread and block until it returns so the returned handle
        // is a valid IDisposable.
        // If the install fails we fall back to a polling implementation that does
        // the same job, just with ~50 ms latency.
        if (syncContext != null)
        {
            Logger.Info("Installing WinEvent hook for sandbox window hiding.");
            WinEventHookHandle? handle = null;
            // Send blocks until the delegate has run on the context's thread, so handle is
            // assigned before it is checked below. Existing windows are hidden first because the
            // hook only sees windows shown after it is installed.
            syncContext.Send(_ =>
            {
                // Hide any sandbox window that already exists before hooking new ones.
                HideVisibleSandboxWindows();

                handle = new WinEventHookHandle(syncContext);
            }, null);

            // A handle whose SetWinEventHook call returned NULL is not kept; polling takes over
            // instead.
            if (handle is not null && !handle.IsInvalid)
            {
                _activeHook = handle;
                return handle;
            }

            Logger.Warn("WinEvent hook installation failed. Falling back to polling.");
        }
        else
        {
            Logger.Info("No SynchronizationContext provided. Using polling fallback.");
        }

        return StartPollingFallback();
    }

    /// <summary>
    /// Resizes the sandbox window after it appears.
    /// Polls for EnumWindows entries matching the sandbox process and centres them
    /// on the primary screen, at most 1920 pixels wide. Kept as a no-hook scan so it
    /// doesn't interfere with the hide-side WinEvent listener's lifetime.
    ///
    /// Tracks resized HWNDs in a HashSet to eliminate redundant SetWindowPos calls.
    /// </summary>
    public static void ResizeSandboxWindow()
    {
        Logger.Info("Resizing sandbox window.");
        try
        {
            // Each window is positioned once. Later passes skip it, so a window moved within the
            // budget is not pulled back.
            HashSet<nint> resizedHandles = new HashSet<nint>();

            // Target dimensions from the primary monitor
            int primaryWidth = System.Windows.Forms.Screen.PrimaryScreen.Bounds.Width;
            int primaryHeight = System.Windows.Forms.Screen.PrimaryScreen.Bounds.Height;

            // Cap width at 1920; otherwise leave a 100px margin
            int targetWidth = primaryWidth > 1920 ? 1920 : (primaryWidth - 100);
            int targetHeight = primaryHeight - 100;

            // Center the window on the primary screen
            int targetX = (primaryWidth - targetWidth) / 2;
            int targetY = (primaryHeight - targetHeight) / 2;

            // 500 / 50 = 10 scans. Wall time is longer because scan time is added to each sleep,
            // and the calling thread is blocked throughout.
            for (int elapsedMs = 0; elapsedMs < ResizeBudgetMs; elapsedMs += HideIterationDelayMs)
            {
                EnumWindows((hWnd, _) =>
                {
                    if (resizedHandles.Contains(hWnd))
                    {
                        return true; // Already resized, skip
                    }

                    GetWindowThreadProcessId(hWnd, out uint resizedProcessId);
                    try
                    {
                        using Process proc = Process.GetProcessById((int)resizedProcessId);
                        if (proc.ProcessName.Contains("windowssandbox", StringComparison.OrdinalIgnoreCase))
                        {
                            resizedHandles.Add(hWnd);

                            Logger.Debug($"Resizing isolation window (hwnd: {hWnd}) to {targetWidth}x{targetHeight}.");
                            // Flags 0 means both position and size are applied, and the window
                            // goes to the top of the Z order.
                            SetWindowPos(hWnd, nint.Zero, targetX, targetY, targetWidth, targetHeight, 0);
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Error($"Failed to get process by ID: {resizedProcessId}. Error: {e}");
                        // ignore process race conditions
                    }
                    // Returning true keeps EnumWindows going through all top-level windows.
                    return true;
                }, nint.Zero);
                Thread.Sleep(HideIterationDelayMs);
            }
            Logger.Info($"Resize completed. Total unique windows resized: {resizedHandles.Count}");
        }
        catch (Exception)
        {
            // swallow errors; sandbox may not be present
        }
    }

    // --- WINEVENT HOOK INFRASTRUCTURE ---

    /// <summary>
    /// Owns the native hook handle and the unmanaged callback delegate instance.
    /// MUST retain a managed reference to the delegate or the GC will collect it
    /// while Windows still holds the function pointer.
    /// </summary>
    private sealed class WinEventHookHandle : IDisposable
    {
        private nint _hook;
        /// <summary>
        /// The delegate is kept in a field for the lifetime of the hook, because Windows holds only
        /// a raw function pointer to it.
        /// </summary>
        private readonly WinEventProc _callback;
        /// <summary>
        /// 0 = live, 1 = disposed; changed only through Interlocked.Exchange.
        /// </summary>
        private int _disposed;
        /// <summary>
        /// The context of the installing thread, the only thread on which UnhookWinEvent succeeds.
        /// </summary>
        private readonly SynchronizationContext _syncContext;

        /// <summary>Whether this instance holds a valid hook.</summary>
        public bool IsInvalid => _hook == nint.Zero;

        // PID cache: avoids process lookups for every window event.
        private readonly ConcurrentDictionary<uint, bool> _pidCache = new();

        public WinEventHookHandle(SynchronizationContext syncContext)
        {
            _syncContext = syncContext;
            // Bind the callback to a SINGLE delegate instance (INVARIANT:
            // never inline-lambda this, or the GC may collect it mid-session).
            _callback = OnWinEvent;

            // Out-of-context events are delivered through the installing thread's message loop, so
            // that thread must keep pumping.
            _hook = SetWinEventHook(
                EVENT_OBJECT_SHOW,
                EVENT_OBJECT_SHOW,
                nint.Zero,                    // no external DLL module
                _callback,
                0,                            // idProcess = 0 = any process
                0,                            // idThread = 0 = any thread
                WINEVENT_OUTOFCONTEXT);       // don't hook a remote process

            if (_hook == nint.Zero)
            {
                Logger.Error("SetWinEventHook returned NULL.");
                return;
            }

            Logger.Info($"WinEvent hook installed (handle: {_hook}).");           
        }

        // Filters out child / accessible-object show events that are not the window itself
        private void OnWinEvent(
            nint hWinEventHook,
            uint eventType,
            nint hwnd,
            int idObject,
            int idChild,
            uint idEventThread,
            uint dwmsEventTime)
        {
            // Only act on the window itself (not child controls / accessible objects)
            if (idObject != OBJID_WINDOW || _disposed != 0)
            {
                return;
            }

            GetWindowThreadProcessId(hwnd, out uint pid);
            if (pid == 0)
            {
                return;
            }

            if (!_pidCache.GetOrAdd(pid, IsSandboxProcess))
            {
                return;
            }

            // Size the main window to the screen, then hide it.
            MaximiseIfMainWindow(hwnd);
            // Resized before hiding, so the window has its full size when it is shown again.
            ShowWindow(hwnd, SW_HIDE);
        }

        public void Dispose()
        {
            // Makes Dispose idempotent; only the first call unhooks.
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                return;
            }

            if (_hook != nint.Zero)
            {
                // Dispose may run on any thread, so the unhook is sent to the installing one.
                _syncContext.Send(_ => UnhookWinEvent(_hook), null);
                Logger.Info($"WinEvent hook removed (handle: {_hook}).");
                _hook = nint.Zero;
            }

            _pidCache.Clear();

            // Only clear if we are the active hook (prevents concurrent races)
            // Clears _activeHook only if it still refers to this handle, so disposing an older
            // handle cannot drop a newer one.
            Interlocked.CompareExchange(ref _activeHook, null, this);
        }
    }

    /// <summary>
    /// Adapts a <see cref="CancellationTokenSource"/> to the <see cref="IDisposable"/>
    /// shape expected by callers (so <c>using var _ = ...</c> still cancels the loop).
    /// </summary>
    private sealed class PollingHandle : IDisposable
    {
        private readonly CancellationTokenSource _cts;
        private int _disposed;

        public PollingHandle(CancellationTokenSource cts)
        {
            _cts = cts;
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                return;
            }
            // Cancelling first lets the polling loop and its EnumWindows callback stop at their
            // next token check.
            _cts.Cancel();
            _cts.Dispose();
            Logger.Info("Polling-based sandbox window hiding stopped.");

            // Only clear if we are the active hook (prevents concurrent races)
            Interlocked.CompareExchange(ref _activeHook, null, this);
        }
    }

    /// <summary>
    /// Polling fallback used when the WinEvent hook cannot be installed.
    /// </summary>
    private static IDisposable StartPollingFallback()
    {
        CancellationTokenSource cts = new();

        // If the token is cancelled before the task starts, the task never runs.
        Task.Run(() => PollHideSandboxWindows(cts.Token), cts.Token);

        PollingHandle handle = new(cts);
        _activeHook = handle;
        return handle;
    }

    /// <summary>
    /// Runs on a thread-pool thread until cancelled or HideIterationLimit passes end, about 250 s
    /// plus scan time.
    /// </summary>
    private static void PollHideSandboxWindows(CancellationToken ct)
    {
        Logger.Info("Polling-based sandbox window hiding started.");
        HashSet<nint> handled = new HashSet<nint>();
        int hiddenCount = 0;
        for (int i = 0; i < HideIterationLimit && !ct.IsCancellationRequested; i++)
        {
            EnumWindows((hWnd, _) =>
            {
                if (ct.IsCancellationRequested)
                {
                    // Returning false stops the current EnumWindows pass early.
                    return false;
                }

                GetWindowThreadProcessId(hWnd, out uint processId);
                if (processId == 0)
                {
                    return true;
                }

                if (!IsSandboxProcess(processId))
                {
                    return true;
                }

                // Resizing happens once per window. Hiding is repeated on every pass, so a window
                // that becomes visible again is hidden on the next scan.
                if (handled.Add(hWnd))
                {
                    MaximiseIfMainWindow(hWnd);
                    hiddenCount++;
                }
                ShowWindow(hWnd, SW_HIDE);
                return true;
            }, nint.Zero);
            Thread.Sleep(HideIterationDelayMs);
        }
        Logger.Info($"Polling-based window hiding completed. Unique windows hidden: {hiddenCount}");
    }

    // --- SHARED HELPERS ---

    /// <summary>
    /// Determines if the given PID belongs to the Windows Sandbox client,
    /// i.e. its process name contains "windowssandbox".
    /// </summary>
    private static bool IsSandboxProcess(uint pid)
    {
        // Any failure, such as a process that has exited or denied access, counts as not a sandbox
        // process. The match is a case-insensitive substring of the process name.
        try
        {
            using Process proc = Process.GetProcessById((int)pid);
            return proc.ProcessName.Contains("windowssandbox", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Checks whether the given window is the sandbox main window
    /// and sizes it to the primary monitor if so.
    /// </summary>
    private static void MaximiseIfMainWindow(nint hWnd)
    {
        StringBuilder titleBuilder = new StringBuilder(256);
        // Titles longer than 255 characters are cut off and therefore never match.
        GetWindowTextW(hWnd, titleBuilder, titleBuilder.Capacity);

        // Only a window titled exactly "Windows Sandbox" (case-insensitive) is resized; other
        // sandbox windows are only hidden.
        if (!titleBuilder.ToString().Equals("Windows Sandbox", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        int screenWidth = System.Windows.Forms.Screen.PrimaryScreen.Bounds.Width;
        int screenHeight = System.Windows.Forms.Screen.PrimaryScreen.Bounds.Height;
        Logger.Debug($"Setting sandbox main window size to {screenWidth}x{screenHeight}.");

        // SWP_NOMOVE makes the 0, 0 position ignored; only the size changes.
        SetWindowPos(hWnd, nint.Zero, 0, 0, screenWidth, screenHeight, SWP_NOMOVE);
    }

    /// <summary>
    /// Hides any top-level window that belongs to the sandbox process.
    /// Used at hook-install time to catch any window that already exists.
    /// </summary>
    private static void HideVisibleSandboxWindows()
    {
        // Runs on the sync context's thread just before the hook is installed.
        EnumWindows((hWnd, _) =>
        {
            GetWindowThreadProcessId(hWnd, out uint pid);
            if (pid == 0)
            {
                return true;
            }

            if (!IsSandboxProcess(pid))
            {
                return true;
            }

            MaximiseIfMainWindow(hWnd);
            ShowWindow(hWnd, SW_HIDE);
            return true;
        }, nint.Zero);
    }
}

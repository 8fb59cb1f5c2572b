using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Isolation.Common.Util;
using Newtonsoft.Json;
namespace Isolation.Common.Sandbox
{
    /// <summary>
    /// Entry points for the sandbox lifecycle. Every sandbox that fails its checks is stopped
    /// before a new one is started, so at most one sandbox is expected to be running after a
    /// launch.
    /// </summary>
    public static class SandboxConfigUtility
    {
        /// <summary>
        /// Shape of the guest's /api/status JSON. Only Status decides readiness; Uptime and Message
        /// are logged and nothing more.
        /// </summary>
        private class SandboxStatusResponse
        {
            [JsonProperty("status")]
            public string Status { get; set; }

            [JsonProperty("uptime")]
            public string Uptime { get; set; }

            [JsonProperty("message")]
            public string Message { get; set; }
        }

        private static readonly log4net.ILog Logger = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// One shared client for every probe. The 5 s timeout caps each readiness attempt, so three
        /// attempts with 1000 ms between them take at most about 17 s.
        /// </summary>
        private static readonly HttpClient httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(5)
        };
        public const int SandboxRestPort = 4243;
        /// <summary>
        /// Reuse check budget: three probes, 1000 ms apart. Two of them must succeed in a row, so a
        /// failure on the second probe leaves only one probe to rebuild the streak, and that is not
        /// enough.
        /// </summary>
        private const int ExistingSandboxReadyAttempts = 3;
        private const int ExistingSandboxReadyDelayMs = 1000;
        private const int StableSandboxSuccessCount = 2;
        private const int SandboxRemovalTimeoutSeconds = 30;
        private const int SandboxRemovalPollDelayMs = 1000;

        /// <summary>
        /// The "Global\" prefix makes the mutex visible across sessions, so launches from every
        /// user and process on the machine are serialized.
        /// </summary>
        private const string GlobalSandboxLaunchMutexName = @"Global\ProfileUnity.WindowsSandbox.Launch";

        /// <summary>
        /// Filename used when writing the dev-mode WSB artifact.
        /// <para>The file is always written to <c>commonAppData\ProfileUnity\SandBox\{userName}\FA_sandbox_latest.wsb</c>.</para>
        /// </summary>
        private const string WsbArtifactFileName = "FA_sandbox_latest.wsb";

        /// <summary>
        /// Best-effort write of the WSB configuration XML to the well-known artifact path.
        /// <para>Failure is logged at <c>Warn</c> and swallowed: a sandbox must never fail to launch
        /// because of dev-mode artifact I/O. Returns the resolved path for log correlation, or
        /// <c>null</c> if the write failed.</para>
        /// </summary>
        internal static string TrySaveWsbArtifact(string configXml, string appName = null)
        {
            try
            {
                string userName = System.Environment.UserName;
                string artifactDir = System.IO.Path.Combine(
                    System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData),
                    "ProfileUnity", "SandBox", userName);

                System.IO.Directory.CreateDirectory(artifactDir);

                string artifactPath = System.IO.Path.Combine(artifactDir, WsbArtifactFileName);
                // The temp file sits next to the target so the move stays on the same volume. A
                // .tmp left by an earlier failed write is overwritten by WriteAllText.
                string tempPath = artifactPath + ".tmp";

                // Atomic-ish write: write to .tmp first, then move over the target. This prevents a
                // reader from picking up a half-written file if it races our write.
                System.IO.File.WriteAllText(tempPath, configXml);
                // Move with overwrite replaces the artifact from the previous launch. The path has
                // no app name in it, so only the latest launch for this user is kept.
                System.IO.File.Move(tempPath, artifactPath, overwrite: true);

                Logger.Info($"Saved WSB artifact for '{appName ?? "unknown"}' to: {artifactPath}");
                return artifactPath;
            }
            catch (Exception ex)
            {
                Logger.Warn($"Non-fatal: failed to save WSB artifact for '{appName ?? "unknown"}': {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Launches a sandbox instance and awaits the outcome. This is the primary sandbox lifecycle entry point
        /// and should be preferred over the per-step methods for normal operations.
        /// <para>Lifecycle: reuse existing sandbox (if allowed) → acquire launch mutex → reassess sandboxes →
        /// terminate leftovers → launch new → retrieve IP → poll REST API readiness → return <see cref="SandboxInformation"/>.</para>
        /// </summary>
        /// <param name="options">Required sandbox launch options. Use <see cref="SandboxLaunchOptions"/> to configure
        /// timeout, mapped directories, window visibility, persona state, and whether to reuse an existing sandbox.</param>
        /// <returns>A <see cref="SandboxInformation"/> instance containing the sandbox ID, IP configuration, and launch metadata.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="options"/> is null.</exception>
        /// <exception cref="ArgumentException"><see cref="SandboxLaunchOptions.ShortcutTarget"/> is null or empty.</exception>
        /// <exception cref="System.InvalidOperationException">The sandbox launch failed.</exception>
        /// <exception cref="SandboxAlreadyRunningException">The sandbox start was rejected because a sandbox is already running.</exception>
        public static SandboxInformation LaunchSandbox(SandboxLaunchOptions options)
        {
            // The check on ShortcutTarget comes after the Debug log, so the rejected options still
            // get recorded.
            if (options == null)
            {
                throw new ArgumentNullException(nameof(options));
            }

            Logger.Debug($"Launching sandbox for app: {options.AppName}, vhdMountDir: {options.VhdMountDir}, " +
                $"shortcutTarget: {options.ShortcutTarget}, shortcutArgs: {options.ShortcutArgs}, " +
                $"enableVGpu: {options.EnableVGpu}, hideIsolationWindow: {options.HideIsolationWindow}, " +
                $"additionalMappedDirectories: {options.AdditionalMappedDirectories?.Count ?? 0}");

            if (string.IsNullOrEmpty(options.ShortcutTarget))
            {
                Logger.Error("Shortcut target is null or empty.");
                throw new ArgumentException("Shortcut target cannot be null or empty for isolated playback.", nameof(options.ShortcutTarget));
            }

            if (options.AllowExistingSandbox)
            {
                // Existing sandbox reuse is opt-in because some callers intentionally own a stable .wsb artifact path.
                // Outside the launch mutex another process may be booting a sandbox, so none is
                // stopped here; the re-check under the mutex stops the unresponsive ones.
                var existingSandbox = AssessAndReconcileSandboxesAsync(terminateUnresponsive: false).GetAwaiter().GetResult();
                if (existingSandbox != null)
                {
                    Logger.Info("Found existing sandbox instance that is responsive.");
                    return existingSandbox;
                }
            }
            else
            {
                Logger.Info("Skipping existing sandbox discovery because AllowExistingSandbox is false.");
            }

            Logger.Info("No existing sandbox found or existing sandbox is not responsive. Launching new instance.");
            var cts = new CancellationTokenSource();
            try
            {
                var task = LaunchNewSandboxAsync(options, cts.Token);
                // Wait() wraps exceptions from the core launch, including
                // SandboxAlreadyRunningException, in an AggregateException. Callers see that
                // wrapper, not the bare exception type.
                task.Wait();

                if (task.Result == null)
                {
                    Logger.Error("Failed to launch new sandbox instance. Cleaning up.");
                    // Any cleanup already ran under the launch mutex, in LaunchNewSandboxWithGlobalMutex;
                    // none runs when the mutex wait timed out.
                    cts.Cancel(); // Signal cancellation to any pending operations
                    throw new InvalidOperationException("Failed to launch new sandbox instance. Check logs for details.");
                }
                return task.Result;
            }
            finally
            {
                // The token is only used during the launch call. Disposing it here is fine because
                // nothing keeps it after this method returns.
                cts.Dispose();
            }
        }


        /// <summary>
        /// Obsolete compatibility overload. New code should construct a <see cref="SandboxLaunchOptions"/> instance
        /// and call <see cref="LaunchSandbox(SandboxLaunchOptions)"/> instead.
        /// </summary>
        [Obsolete("Use the overload that accepts SandboxLaunchOptions for better maintainability.")]
        public static SandboxInformation LaunchSandbox(string appName, string vhdMountDir, string shortcutTarget, string shortcutArgs, bool enableVGpu, bool hideIsolationWindow = true, bool noPersona = false)
        {
            // AllowExistingSandbox, MaxWaitSeconds and the mapped directories keep the defaults
            // from SandboxLaunchOptions.
            var options = new SandboxLaunchOptions
            {
                AppName = appName,
                VhdMountDir = vhdMountDir,
                ShortcutTarget = shortcutTarget,
                ShortcutArgs = shortcutArgs,
                EnableVGpu = enableVGpu,
                HideIsolationWindow = hideIsolationWindow,
                NoPersona = noPersona
            };

            return LaunchSandbox(options);
        }

        /// <summary>
        /// Reconciles the view of the sandbox world before a launch decision is made.
        /// <para>Workflow: enumerate every running sandbox →
        /// for each sandbox, retrieve its IP address → run the readiness handshake
        /// (<c>/api/status</c> GET, 2 consecutive successes) →
        /// classify each as <em>responsive</em> or <em>unresponsive</em>.</para>
        /// <para>Unresponsive sandboxes (missing IP or HTTP API failure) are
        /// stopped with bounded patience for removal.
        /// Only a sandbox that answers the REST API is returned. The caller can then decide
        /// whether to reuse a survivor or launch fresh.</para>
        /// </summary>
        /// <param name="terminateUnresponsive">False leaves unresponsive sandboxes running, for a check
        /// made without the launch mutex.</param>
        /// <returns>
        /// A <see cref="SandboxInformation"/> for the first sandbox that passes the REST API readiness
        /// handshake, or <c>null</c> if no sandbox is responsive — in which case every detected sandbox
        /// has been asked to stop, unless terminateUnresponsive is false, and the caller should proceed
        /// straight to a fresh launch.
        /// </returns>
        internal static async Task<SandboxInformation> AssessAndReconcileSandboxesAsync(bool terminateUnresponsive = true)
        {
            // A sandbox that passes is returned straight away. Any sandboxes listed after it are
            // not checked and are not stopped.
            var sandboxIds = await WindowsSandboxCli.ListSandboxesAsync();
            if (sandboxIds == null || sandboxIds.Count == 0)
            {
                Logger.Debug("Sandbox world state: no running sandboxes detected.");
                return null;
            }

            Logger.Info($"Sandbox world state: {sandboxIds.Count} sandbox(es) detected — [{string.Join(", ", sandboxIds)}]. Assessing each.");

            foreach (var sandboxId in sandboxIds)
            {
                string ipAddress = null;
                try
                {
                    // A CLI exception is handled the same as an empty IP, so the sandbox is
                    // terminated instead of the whole assessment being aborted.
                    ipAddress = await WindowsSandboxCli.GetSandboxIPAsync(sandboxId);
                }
                catch (Exception ex)
                {
                    Logger.Warn($"Sandbox {sandboxId}: failed to retrieve IP address ({ex.Message}). Treating as unresponsive.");
                    ipAddress = null;
                }

                if (string.IsNullOrWhiteSpace(ipAddress))
                {
                    // No IP means the guest never reported in. Don't even bother with API requests.
                    Logger.Warn($"Sandbox {sandboxId}: no IP address available. Terminating unresponsive sandbox.");
                    if (terminateUnresponsive)
                    {
                        await TerminateUnresponsiveSandboxAsync(sandboxId);
                    }
                    continue;
                }

                Logger.Info($"Sandbox {sandboxId}: IP {ipAddress}. Verifying API readiness.");

                var isReady = await WaitForSandboxReadinessAsync(
                    ipAddress,
                    $"existing sandbox {sandboxId}",
                    ExistingSandboxReadyAttempts,
                    ExistingSandboxReadyDelayMs,
                    StableSandboxSuccessCount);

                if (isReady)
                {
                    Logger.Info($"Sandbox {sandboxId}: responsive and ready for reuse.");
                    // A reused instance has no known config path or process. Empty string and 0
                    // mark it, and LaunchedNewInstance is false so callers can tell it apart from
                    // a fresh launch.
                    return new SandboxInformation
                    {
                        Id = sandboxId,
                        LaunchedNewInstance = false,
                        NetworkInfo = new NetworkInfo { IPv4Address = ipAddress },
                        ConfigFilePath = string.Empty,
                        ProcessId = 0
                    };
                }

                Logger.Warn($"Sandbox {sandboxId}: failed readiness verification at {ipAddress}. Terminating unresponsive sandbox.");
                // Removal failures are logged but do not stop the loop. Later sandboxes are still
                // assessed, and the caller only gets null.
                if (terminateUnresponsive)
                {
                    await TerminateUnresponsiveSandboxAsync(sandboxId);
                }
            }

            Logger.Info("Sandbox world state reconciled: no responsive sandboxes remain.");
            return null;
        }

        /// <summary>
        /// Stops a sandbox and waits for it to disappear from the sandbox list.
        /// Used by reconciliation to clean up <em>unresponsive</em> sandboxes during the world-state assessment.
        /// </summary>
        private static async Task TerminateUnresponsiveSandboxAsync(string sandboxId)
        {
            Logger.Warn($"Terminating unresponsive sandbox {sandboxId} to clear the way for a fresh launch.");
            var removed = await StopSandboxAndWaitForRemovalAsync(
                sandboxId,
                "unresponsive sandbox cleanup",
                SandboxRemovalTimeoutSeconds,
                SandboxRemovalPollDelayMs);
            if (removed)
            {
                Logger.Info($"Unresponsive sandbox {sandboxId} successfully removed.");
            }
            else
            {
                Logger.Error($"Unresponsive sandbox {sandboxId} could not be removed within the timeout. A subsequent launch may fail with SandboxAlreadyRunningException.");
            }
        }

        // Attempts to reuse a sandbox only after both the persisted network snapshot and the REST API answer.
        private static async Task<SandboxInformation> CheckExistingSandbox(string ipConfigPath)
        {
            if (!System.IO.File.Exists(ipConfigPath))
            {
                Logger.Debug("No existing IP configuration file found.");
                return null;
            }

            Logger.Info($"Found existing IP configuration file: {ipConfigPath}");

            NetworkInfo networkInfo;
            try
            {
                networkInfo = IpConfigParser.Parse(ipConfigPath);
                Logger.Info($"Successfully parsed IP configuration. IP: {networkInfo.IPv4Address}");
            }
            catch (Exception ex)
            {
                Logger.Error($"Failed to parse IP configuration file: {ex}");
                return null;
            }


            var isReady = await WaitForSandboxReadinessAsync(
                networkInfo.IPv4Address,
                $"existing sandbox from IP configuration '{ipConfigPath}'",
                ExistingSandboxReadyAttempts,
                ExistingSandboxReadyDelayMs,
                StableSandboxSuccessCount);
            if (isReady)
            {
                // Only NetworkInfo is set. Id stays at its empty default and LaunchedNewInstance
                // stays false.
                return new SandboxInformation
                {
                    NetworkInfo = networkInfo
                };
            }

            Logger.Warn("Existing sandbox is not responsive.");
            return null;

        }

        /// <summary>
        /// Polls the sandbox REST API until it answers a <c>GET /api/status</c> for <paramref name="requiredConsecutiveSuccesses"/>
        /// consecutive attempts, or until <paramref name="attempts"/> is exhausted.
        /// </summary>
        public static bool WaitForSandboxReadiness(
            string ipAddress,
            string context,
            int attempts = ExistingSandboxReadyAttempts,
            int delayMs = ExistingSandboxReadyDelayMs,
            int requiredConsecutiveSuccesses = 1)
        {
            return WaitForSandboxReadinessAsync(ipAddress, context, attempts, delayMs, requiredConsecutiveSuccesses).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Stops a sandbox by ID and waits for its removal by polling the sandbox list.
        /// The default timeout/poll values are a 30s wait with a 1000ms cadence.
        /// </summary>
        public static bool StopSandboxAndWaitForRemoval(
            string sandboxId,
            string context,
            int timeoutSeconds = SandboxRemovalTimeoutSeconds,
            int pollDelayMs = SandboxRemovalPollDelayMs)
        {
            return StopSandboxAndWaitForRemovalAsync(sandboxId, context, timeoutSeconds, pollDelayMs).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Async implementation of the readiness poll. Used directly by the awaited launch lifecycle
        /// and as the sync wrapper backing <see cref="WaitForSandboxReadiness"/>.
        /// </summary>
        private static async Task<bool> WaitForSandboxReadinessAsync(
            string ipAddress,
            string context,
            int attempts,
            int delayMs,
            int requiredConsecutiveSuccesses)
        {
            if (string.IsNullOrWhiteSpace(ipAddress))
            {
                Logger.Warn($"Cannot verify readiness for {context} because the IP address is empty.");
                return false;
            }

            var consecutiveSuccesses = 0;

            // A failed probe resets the streak. With attempts=3 and required=2, the pattern
            // fail/ok/ok passes, but ok/fail/ok does not.
            for (var attempt = 1; attempt <= attempts; attempt++)
            {
                if (await IsSandboxResponsive(ipAddress))
                {
                    consecutiveSuccesses++;
                    if (consecutiveSuccesses >= requiredConsecutiveSuccesses)
                    {
                        Logger.Info($"Sandbox readiness verified for {context} after {attempt} attempt(s).");
                        return true;
                    }

                    Logger.Debug($"Sandbox readiness attempt {attempt}/{attempts} for {context} succeeded. Waiting for stability confirmation {consecutiveSuccesses}/{requiredConsecutiveSuccesses}.");
                }
                else
                {
                    consecutiveSuccesses = 0;
                    Logger.Debug($"Sandbox readiness attempt {attempt}/{attempts} for {context} failed.");
                }

                // No delay after the last attempt, so a failure returns as soon as the final probe
                // fails.
                if (attempt < attempts)
                {
                    await Task.Delay(delayMs);
                }
            }

            Logger.Warn($"Sandbox readiness verification failed for {context} after {attempts} attempt(s).");
            return false;
        }

        /// <summary>
        /// Stops the sandbox and waits up to <paramref name="timeoutSeconds"/> for it to drop out
        /// of the running-sandbox list.
        /// </summary>
        private static async Task<bool> StopSandboxAndWaitForRemovalAsync(
            string sandboxId,
            string context,
            int timeoutSeconds,
            int pollDelayMs)
        {
            if (string.IsNullOrWhiteSpace(sandboxId))
            {
                Logger.Warn($"Cannot stop sandbox for {context} because the sandbox ID is empty.");
                return false;
            }

            // Confirm the sandbox is actually running before issuing a stop; if it's already absent,
            // the cleanup goal has been achieved by other means (e.g. it crashed on its own).
            var existing = await WindowsSandboxCli.ListSandboxesAsync();
            // If the list is null, the sandbox counts as gone. A CLI listing failure therefore
            // reports success without a stop ever being issued.
            if (existing == null || !existing.Contains(sandboxId))
            {
                Logger.Info($"Sandbox {sandboxId} for {context} is already absent from the sandbox list.");
                return true;
            }

            Logger.Warn($"Stopping rejected sandbox {sandboxId} for {context} before launching a fresh instance.");

            try
            {
                await WindowsSandboxCli.StopSandboxAsync(sandboxId);
            }
            catch (SandboxNotFoundException)
            {
                Logger.Info($"Sandbox {sandboxId} for {context} disappeared before the stop command completed.");
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error($"Failed to stop sandbox {sandboxId} for {context}. Error: {ex}");
                return false;
            }

            // Poll until the sandbox is no longer in the running list. Teardown may
            // take a few seconds after the stop returns.
            var stopWatch = System.Diagnostics.Stopwatch.StartNew();
            // The timeout is checked before each poll. The final list call plus its delay can push
            // the real wait up to one poll interval plus one CLI call past timeoutSeconds.
            while (stopWatch.Elapsed.TotalSeconds < timeoutSeconds)
            {
                var running = await WindowsSandboxCli.ListSandboxesAsync();
                if (running == null || !running.Contains(sandboxId))
                {
                    Logger.Info($"Sandbox {sandboxId} for {context} was removed from the sandbox list after {stopWatch.Elapsed.TotalSeconds:F0}s.");
                    return true;
                }
                await Task.Delay(pollDelayMs);
            }

            Logger.Error($"Sandbox {sandboxId} for {context} is still present after waiting {timeoutSeconds}s for removal.");
            return false;
        }

        /// <summary>
        /// Single-shot probe of the sandbox REST API. Issues <c>GET http://{ip}:4243/api/status</c>
        /// and returns true only if the call completes, the response is successful, the body
        /// deserializes into the expected shape, and <c>status</c> is non-null. Network and timeout
        /// failures are logged at debug because they are the expected outcome while waiting for the
        /// guest service to come online.
        /// </summary>
        private static async Task<bool> IsSandboxResponsive(string ipAddress)
        {
            var statusUrl = $"http://{ipAddress}:{SandboxRestPort}/api/status";

            try
            {
                Logger.Debug($"Checking sandbox status at: {statusUrl}");
                var response = await httpClient.GetAsync(statusUrl);

                // A 2xx response whose body lacks "status" falls through to the warning. That
                // warning still names the success code as "unsuccessful".
                if (response.IsSuccessStatusCode)
                {
                    var jsonString = await response.Content.ReadAsStringAsync();
                    // Malformed JSON throws here and ends up in the catch, so it counts as not
                    // responsive, like a network error.
                    var status = JsonConvert.DeserializeObject<SandboxStatusResponse>(jsonString);

                    if (status?.Status != null)
                    {
                        Logger.Info($"Sandbox status: {status.Status}, Uptime: {status.Uptime}, Message: {status.Message}");
                        return true;
                    }
                }

                Logger.Warn($"Sandbox API returned unsuccessful status code: {response.StatusCode}");
                return false;
            }
            catch (Exception ex) // Catch all exceptions for failed requests, including timeouts
            {
                Logger.Debug("Failed to query sandbox status endpoint: " + ex.Message);
                return false;
            }
        }

        #region Launch, IP Poll, and REST API Readiness Polling
        /// <summary>
        /// Wraps the mutex-guarded launch in a completed task.
        /// </summary>
        private static Task<SandboxInformation> LaunchNewSandboxAsync(SandboxLaunchOptions options, CancellationToken cancellationToken)
        {
            // The work runs synchronously on the calling thread, mutex wait included, before the
            // task is returned. The mutex is held and released on that same thread, which Mutex
            // ownership requires.
            return Task.FromResult(LaunchNewSandboxWithGlobalMutex(options, cancellationToken));
        }


        private static SandboxInformation LaunchNewSandboxWithGlobalMutex(SandboxLaunchOptions options, CancellationToken cancellationToken)
        {
            // A named Mutex opened with initiallyOwned=false joins the existing kernel object if
            // another process already created it.
            using var launchMutex = new Mutex(false, GlobalSandboxLaunchMutexName);
            var mutexAcquired = false;
            // The same MaxWaitSeconds budget covers the mutex wait and, separately, the API wait
            // in the core launch. Worst case, the total time is about double that value plus the
            // CLI calls.
            var timeout = TimeSpan.FromSeconds(options.MaxWaitSeconds);

            try
            {
                Logger.Info($"Waiting for global sandbox launch mutex '{GlobalSandboxLaunchMutexName}' with timeout {timeout.TotalSeconds:F0}s.");

                try
                {
                    // A timeout leaves mutexAcquired false, so the finally block skips
                    // ReleaseMutex. Releasing a mutex this thread does not own would throw.
                    mutexAcquired = launchMutex.WaitOne(timeout);
                }
                catch (AbandonedMutexException)
                {
                    // The mutex is system wide, so ownership can be abandoned if another app dies while holding it.
                    // Acquiring ownership is safe here because we immediately move into the same single-launch lifecycle.
                    mutexAcquired = true;
                    Logger.Warn($"Global sandbox launch mutex '{GlobalSandboxLaunchMutexName}' was abandoned. Recovering and continuing.");
                }

                if (!mutexAcquired)
                {
                    Logger.Error($"Timed out waiting for global sandbox launch mutex '{GlobalSandboxLaunchMutexName}'.");
                    return null;
                }

                Logger.Info($"Acquired global sandbox launch mutex '{GlobalSandboxLaunchMutexName}'.");

                // Another app may finish a sandbox launch while this process is waiting on the mutex.
                // Re-check before terminating/creating another sandbox so concurrent callers share the responsive sandbox.
                var worldStateReconciled = false;
                if (options.AllowExistingSandbox)
                {
                    var existingSandbox = AssessAndReconcileSandboxesAsync().GetAwaiter().GetResult();
                    if (existingSandbox != null)
                    {
                        Logger.Info($"Found responsive sandbox '{existingSandbox.Id}' after waiting for the global launch mutex. Reusing it instead of launching a new instance.");
                        return existingSandbox;
                    }
                    // The reconciliation above already stopped every unresponsive sandbox. The
                    // core launch uses this flag to skip its own pre-launch sweep.
                    worldStateReconciled = true;
                    Logger.Info("No reusable sandbox appeared while waiting for the global launch mutex. Continuing with new sandbox creation.");
                }
                else
                {
                    Logger.Info("Skipping reusable sandbox re-check after acquiring the global launch mutex because AllowExistingSandbox is false.");
                }

                var launched = LaunchNewSandboxCoreAsync(options, cancellationToken, worldStateReconciled).GetAwaiter().GetResult();
                if (launched == null)
                {
                    // Cleanup stops every listed sandbox, so it runs only while the mutex is held,
                    // when no other process can be launching one.
                    TryTerminateSandboxProcesses();
                }
                return launched;
            }
            finally
            {
                if (mutexAcquired)
                {
                    try
                    {
                        launchMutex.ReleaseMutex();
                        Logger.Info($"Released global sandbox launch mutex '{GlobalSandboxLaunchMutexName}'.");
                    }
                    catch (ApplicationException ex)
                    {
                        Logger.Error($"Failed to release global sandbox launch mutex '{GlobalSandboxLaunchMutexName}'. Error: {ex.Message}");
                    }
                }
            }
        }

        /// <summary>
        /// Polls the sandbox with bounded exec probes until it accepts exec commands
        /// before issuing connect commands, avoiding blind settle delays.
        /// </summary>
        private static async Task WaitForSandboxReadyAsync(string sandboxId, int maxAttempts = SandboxRemovalTimeoutSeconds, int delayMs = 2000)
        {
            Logger.Info($"Waiting for sandbox {sandboxId} to accept exec commands...");

            for (var attempt = 1; attempt <= maxAttempts; attempt++)
            {
                try
                {
                    await WindowsSandboxCli.ProbeExecAsync(sandboxId);
                    Logger.Info($"Sandbox {sandboxId} is ready after {attempt} attempt(s).");
                    return;
                }
                catch (Exception ex)
                {
                    Logger.Debug($"Sandbox exec probe attempt {attempt}/{maxAttempts} failed: {ex.Message}");
                    if (attempt < maxAttempts)
                    {
                        await Task.Delay(delayMs);
                    }
                }
            }

            Logger.Warn($"Sandbox {sandboxId} did not become ready after {maxAttempts} attempts, " +
                        "proceeding with logon command anyway.");
        }

        /// <summary>
        /// Last-line-of-defense pre-launch safety net. Runs immediately before the sandbox start in the new-sandbox
        /// path and confirms that no sandboxes are still running. If any are detected
        /// they are stopped with the standard wait-for-removal policy.
        /// </summary>
        /// <returns>True if the system is clear to launch, false if a sandbox could not be removed.</returns>
        internal static async Task<bool> EnsureNoRunningSandboxesAsync()
        {
            var sandboxIds = await WindowsSandboxCli.ListSandboxesAsync();
            if (sandboxIds == null || sandboxIds.Count == 0)
            {
                Logger.Debug("Pre-launch check: no running sandboxes. Clear to launch.");
                return true;
            }

            Logger.Warn($"Pre-launch check: {sandboxIds.Count} sandbox(es) still running — [{string.Join(", ", sandboxIds)}]. Attempting final cleanup.");

            // Returns on the first sandbox that cannot be removed. Any remaining sandboxes are not
            // tried.
            foreach (var sandboxId in sandboxIds)
            {
                var removed = await StopSandboxAndWaitForRemovalAsync(
                    sandboxId,
                    "pre-launch safety net",
                    SandboxRemovalTimeoutSeconds,
                    SandboxRemovalPollDelayMs);
                if (!removed)
                {
                    Logger.Error($"Pre-launch check: sandbox {sandboxId} could not be removed. Launch will likely fail.");
                    return false;
                }
            }

            Logger.Info("Pre-launch check: all residual sandboxes removed. Clear to launch.");
            return true;
        }

        /// <summary>
        /// Single launch attempt, called by <see cref="LaunchNewSandboxWithGlobalMutex"/> while the launch mutex is held.
        /// </summary>
        private static async Task<SandboxInformation> LaunchNewSandboxCoreAsync(SandboxLaunchOptions options, CancellationToken cancellationToken, bool worldStateReconciled = false)
        {
            IDisposable windowSuppression = null;

            // 1. Build WSB configuration XML and hand it to the sandbox CLI.
            string configXml = options.ToWsbConfigurationXml(includeLogonCommand: true);
            Logger.Info($"Built WSB configuration XML for '{options.AppName}' ({configXml.Length} chars).");

            // Dev-mode artifact: persist the exact XML we hand to the CLI so engineers can inspect it.
            // Best-effort only — see TrySaveWsbArtifact for swallow semantics.
            string configFilePath = TrySaveWsbArtifact(configXml, options.AppName);

            // Determine user and user data directory we're using for the launch
            var userName = System.Environment.UserName;
            var userDataDir = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), "ProfileUnity", "SandBox", userName);
            System.IO.Directory.CreateDirectory(userDataDir);

            // Pre-launch safety net: skipped when the reconciliation pass already ran under the mutex.
            var preLaunchClear = true;
            // Skipped only when this launch's reconciliation ran under the mutex. Without that,
            // anything still running would make the start fail with
            // SandboxAlreadyRunningException.
            if (!worldStateReconciled)
            {
                preLaunchClear = await EnsureNoRunningSandboxesAsync();
            }

            if (!preLaunchClear)
            {
                Logger.Error($"Cannot launch sandbox for '{options.AppName}': stale sandbox could not be cleared.");
                return null;
            }

            Logger.Info($"Launching sandbox via wsb CLI for '{options.AppName}'.");

            string sandboxId;
            try
            {
                // windowSuppression is started only after this and cannot leak. Every return and
                // throw below disposes it, except the success path, which hands it to the result.
                sandboxId = await WindowsSandboxCli.StartSandboxAsync(configXml);
                // Wait for the sandbox to accept exec commands before hiding its window or connecting.
                await WaitForSandboxReadyAsync(sandboxId);

                // Hide or resize the sandbox window before connecting.
                if (options.HideIsolationWindow)
                {
                    Logger.Debug("Hiding isolation window (pre-connect).");
                    // The hide lease starts before the connect so that the window created by the
                    // connect is suppressed from the moment it appears.
                    windowSuppression = SandboxWindowHelper.BeginHidingSandboxWindows(options.SyncContext);
                }
                else
                {
                    Logger.Debug("Resizing sandbox window (pre-connect).");
                    SandboxWindowHelper.ResizeSandboxWindow();
                }

                await WindowsSandboxCli.ConnectToSandboxDirectAsync(sandboxId);

                Logger.Info($"Successfully connected to sandbox {sandboxId}.");
            }
            catch (SandboxAlreadyRunningException)
            {
                windowSuppression?.Dispose();
                Logger.Warn("Sandbox is already running; wsb start rejected the launch.");
                throw;
            }
            catch (Exception ex)
            {
                windowSuppression?.Dispose();
                Logger.Error($"wsb start failed for '{options.AppName}': {ex.Message}");
                return null;
            }

            // 2. Validate the sandbox ID returned by the start call.
            // StartSandboxAsync may return an empty ID without throwing. The readiness wait and
            // the connect above then ran on that empty ID before this check rejects it.
            if (string.IsNullOrWhiteSpace(sandboxId))
            {
                windowSuppression?.Dispose();
                Logger.Error($"wsb start returned empty sandbox ID for '{options.AppName}'.");
                return null;
            }
            Logger.Info($"wsb start returned sandbox ID: {sandboxId}.");

            // 3. Poll until the sandbox has booted and the API is ready.
            //    First we need an IP address; then we wait for the REST API on port 4243.
            System.Diagnostics.Stopwatch overallStopwatch = System.Diagnostics.Stopwatch.StartNew();
            int maxWaitSeconds = options.MaxWaitSeconds;

            Logger.Info($"Phase 2: Retrieving IP address for sandbox {sandboxId}.");
            string startIp = null;
            try
            {
                startIp = await WindowsSandboxCli.GetSandboxIPDirectAsync(sandboxId);
            }
            catch (Exception ex)
            {
                // Handled the same as an empty IP, so the hide lease is released and the launch cleaned up.
                Logger.Warn($"Failed to retrieve IP address for sandbox {sandboxId}: {ex.Message}");
            }
            if (string.IsNullOrEmpty(startIp))
            {
                windowSuppression?.Dispose();
                Logger.Error($"Failed to retrieve IP address for sandbox {sandboxId}.");
                return null;
            }

            Logger.Info($"Phase 2: Sandbox IP address: {startIp} (after {overallStopwatch.Elapsed.TotalSeconds:F0}s).");

            Logger.Info($"Phase 3: Waiting for sandbox API to become responsive at {startIp}:{SandboxRestPort}.");

            // Liveness-check throttle: re-probe 'wsb list' at most once per SandboxRemovalTimeoutSeconds while waiting for the API
            // so we notice a crashed sandbox without spamming the wsb CLI.
            var lastLivenessCheck = 0;
            var isReady = false;

            while (overallStopwatch.Elapsed.TotalSeconds < maxWaitSeconds)
            {
                // 3a. Check API responsiveness directly — do NOT gate on exec or scheduler listing.
                isReady = await IsSandboxResponsive(startIp);
                if (isReady)
                {
                    Logger.Info($"Phase 3: Sandbox API is responsive (after {overallStopwatch.Elapsed.TotalSeconds:F0}s total).");
                    break;
                }

                // 3b. Periodically ensure the sandbox is still alive so a crash is noticed
                //     before the overall timeout runs out.
                var elapsed = (int)overallStopwatch.Elapsed.TotalSeconds;
                if (elapsed - lastLivenessCheck >= SandboxRemovalTimeoutSeconds)
                {
                    lastLivenessCheck = elapsed;
                    var stillRunning = await WindowsSandboxCli.ListSandboxesAsync();
                    if (stillRunning == null || !stillRunning.Contains(sandboxId))
                    {
                        windowSuppression?.Dispose();
                        Logger.Error($"Sandbox instance {sandboxId} crashed while waiting for API readiness. Elapsed: {elapsed}s.");
                        return null;
                    }

                    Logger.Info($"Phase 3: Sandbox booted (IP: {startIp}), waiting for API... elapsed: {elapsed}s.");
                }

                // Only this delay observes the token. The HTTP probe and the CLI calls above do
                // not take it.
                await Task.Delay(TimeSpan.FromMilliseconds(500), cancellationToken);
            }

            // 3c. Overall timeout check.
            if (!isReady)
            {
                windowSuppression?.Dispose();
                Logger.Error($"Overall timeout ({maxWaitSeconds}s) exceeded waiting for sandbox API readiness.");
                return null;
            }

            // 4. Confirm the API answers consistently before handing the sandbox out.
            if (!await WaitForSandboxReadinessAsync(startIp, $"new sandbox {sandboxId}", ExistingSandboxReadyAttempts, ExistingSandboxReadyDelayMs, StableSandboxSuccessCount))
            {
                windowSuppression?.Dispose();
                Logger.Error($"Sandbox {sandboxId} reached the status endpoint but failed readiness stabilization.");
                return null;
            }

            var result = new SandboxInformation
            {
                Id = sandboxId,
                NetworkInfo = new NetworkInfo { IPv4Address = startIp },
                // 'configFilePath' may be null if the artifact write failed (logged as a warning earlier); we
                // surface string.Empty in that case.
                ConfigFilePath = configFilePath ?? string.Empty,
                LaunchedNewInstance = true,
                WindowSuppression = windowSuppression
            };

            Logger.Info($"Sandbox launch completed successfully. IP: {startIp}, Total time: {overallStopwatch.Elapsed.TotalSeconds:F0}s.");
            return result;
        }

        /// <summary>
        /// Best-effort cleanup called after a launch attempt fails. In two phases:
        /// 1) stop any sandbox the wsb CLI knows about,
        /// 2) kill any orphaned <c>WindowsSandboxRemoteSession.exe</c> processes.
        /// Each phase swallows exceptions individually so a problem in one phase
        /// never prevents the other from running.
        /// </summary>
        private static void TryTerminateSandboxProcesses()
        {
            // Phase 1: stop sandboxes via the wsb CLI.
            try
            {
                Logger.Info("Post-failure cleanup phase 1: stopping sandbox containers via wsb CLI.");
                // This reuses the pre-launch sweep. Sandboxes that can no longer be removed show
                // up only as a false result, which is ignored here.
                EnsureNoRunningSandboxesAsync().GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                Logger.Warn($"Post-failure cleanup phase 1 (wsb stop) failed: {ex.Message}");
            }

            // Phase 2: kill any orphaned remote session processes that may have survived.
            try
            {
                var processes = System.Diagnostics.Process.GetProcessesByName("WindowsSandboxRemoteSession");
                if (processes.Length == 0)
                {
                    Logger.Debug("Post-failure cleanup phase 2: no orphaned WindowsSandboxRemoteSession processes found.");
                    return;
                }

                Logger.Info($"Post-failure cleanup phase 2: terminating {processes.Length} orphaned WindowsSandboxRemoteSession process(es).");
                foreach (var p in processes)
                {
                    // The Process handles from GetProcessesByName are disposed whether Kill
                    // succeeds or not.
                    using (p)
                    {
                        try
                        {
                            var id = p.Id;
                            p.Kill();
                            Logger.Info($"Successfully terminated WindowsSandboxRemoteSession (PID: {id}).");
                        }
                        catch (Exception ex)
                        {
                            // Reading p.Id can throw once the process has exited, so a fallback
                            // message leaves out the PID.
                            try { Logger.Warn($"Failed to terminate WindowsSandboxRemoteSession (PID: {p.Id}): {ex.Message}"); }
                            catch { Logger.Warn($"Failed to terminate a WindowsSandboxRemoteSession process: {ex.Message}"); }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn($"Post-failure cleanup phase 2 (process kill) error: {ex.Message}");
            }
        }
        #endregion
    }
}

using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Isolation.Common.Util;
using log4net;

namespace Isolation.Common.Sandbox
{
    /// <summary>
    /// Provides functionality to host and execute a sandboxed application within a virtual disk mount environment.
    /// </summary>
    public class SandboxHost
    {

        private static readonly log4net.ILog Logger = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private string _vhdMountDir;
        private string _binaryToExecute;
        private string _executeArgs;

        /// <summary>
        /// Initializes a new instance of the <see cref="SandboxHost"/> class and starts the app within the sandbox.
        /// </summary>
        /// <param name="vhdMountDir">The directory containing the mounted VHD with the app.</param>
        /// <param name="binaryToExecute">The full path of the binary to execute within the sandbox.</param>
        /// <param name="executeArgs">The arguments to pass to the binary being executed.</param>
        public SandboxHost(string vhdMountDir, string binaryToExecute, string executeArgs)
        {
            Logger.Info("Creating SandboxHost with VHD mount directory: " + vhdMountDir);
            _vhdMountDir = vhdMountDir;
            _binaryToExecute = binaryToExecute;
            _executeArgs = executeArgs;

            // 1. Install the container service.
            InstallContainerService();
            // 2. Play.
            Play();

            // 3. Execute.
            Execute();
        }

        /// <summary>
        /// Logs the start of the sandbox host service.
        /// </summary>
        public void Start()
        {
            Logger.Info("Starting sandbox host service.");
        }

        /// <summary>
        /// Executes the configured binary within the mounted VHD sandbox environment.
        /// </summary>
        protected void Execute()
        {
            Logger.Info("Executing the binary located at: " + _binaryToExecute + ".");

            try
            {
                var arg = string.IsNullOrEmpty(_executeArgs) ? "" : _executeArgs;

                
                // Checked before launch so that a missing binary gives a clear
                // FileNotFoundException instead of a process start error.
                if (!File.Exists(_binaryToExecute))
                    throw new FileNotFoundException($"Binary not found: {_binaryToExecute}");

                CommandLineUtil.RunLine(_binaryToExecute, arg, "", true, false, ProcessWindowStyle.Hidden);
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to execute binary: " + ex.Message);
                throw;
            }
        }

        protected void Play()
        {
            Logger.Info("Playing the package located at: " + _vhdMountDir + ".");

            try
            {
                string exePath;
                // The player binary is chosen by OS bitness, not process bitness, so a 32-bit host
                // on 64-bit Windows still runs the 64-bit player.
                if (Environment.Is64BitOperatingSystem)
                {
                    exePath = CommandLineUtil.GetExePath("brisatec_userapp_player64.exe");
                }
                else
                {
                    exePath = CommandLineUtil.GetExePath("brisatec_userapp_player.exe");

                }
                // _vhdMountDir is quoted, so a mount path that contains spaces reaches the player
                // as one argument.
                var argString = "//capdir \"" + _vhdMountDir + "\" //driver //force //sessionlock /elevate";

                // Play the package.
                CommandLineUtil.RunLine(exePath, argString, "", true, false, ProcessWindowStyle.Hidden);
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to play package: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Installs the container service required to host the sandbox environment.
        /// </summary>
        protected void InstallContainerService()
        {
            Logger.Info("Installing container service.");

            try
            {
                // Always the x64 ContainerService folder under ProgramFiles, whatever the player
                // choice above. ProgramFiles resolves differently for a 32-bit process.
                string exePath = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    "ProfileUnity",
                    "Flexapp",
                    "ContainerService",
                    "x64",
                    "VirtFsService.exe"
                );
                var argString = "/install";

                // Install the container service.
                CommandLineUtil.RunLine(exePath, argString, "", true, false, ProcessWindowStyle.Hidden);
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to install container service: " + ex.Message);
                throw;
            }
        }
    }

    /// <summary>
    /// Result of a launch or a reuse. Only a new launch fills in ConfigFilePath and
    /// WindowSuppression. A reused instance has ProcessId 0 and an empty path.
    /// </summary>
    public class SandboxInformation : IDisposable
    {
        /// <summary>
        /// Gets or sets the unique identifier for this sandbox instance.
        /// </summary>
        public string Id { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the process ID of the sandbox process.
        /// </summary>
        public int ProcessId { get; set; }

        /// <summary>
        /// Gets or sets the network information for the sandbox.
        /// </summary>
        public NetworkInfo NetworkInfo { get; set; }

        /// <summary>
        /// Gets or sets the path to the sandbox configuration file.
        /// </summary>
        public string ConfigFilePath { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets a value indicating whether this instance was just launched by this engine.
        /// </summary>
        public bool LaunchedNewInstance { get; set; }

        /// <summary>
        /// Suppression lease that keeps the Sandbox client window hidden from the launch
        /// time onward. Disposing it ends the suppression.
        /// </summary>
        public IDisposable WindowSuppression { get; set; }

        /// <summary>
        /// Disposes the suppression lease. Subsequent disposals are no-ops.
        /// </summary>
        public void Dispose()
        {
            WindowSuppression?.Dispose();
            // Clearing the property makes repeated Dispose calls no-ops even when the lease itself
            // is not idempotent.
            WindowSuppression = null;
        }
    }
}

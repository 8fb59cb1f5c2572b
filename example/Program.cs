// The library's short example: launches a sandbox for one application, prints what came back, and
// stops the sandbox after Enter.
using System.Reflection;
using Isolation.Common.Sandbox;

log4net.Config.BasicConfigurator.Configure(log4net.LogManager.GetRepository(Assembly.GetEntryAssembly()!));

if (args.Length < 3)
{
    Console.Error.WriteLine("usage: Example <app name> <VHD mount directory> <shortcut target> [shortcut arguments]");
    return 2;
}

SandboxLaunchOptions options = new SandboxLaunchOptions(args[0], args[1], args[2])
{
    ShortcutArgs = args.Length > 3 ? args[3] : null
};

SandboxInformation sandbox = SandboxConfigUtility.LaunchSandbox(options);
Console.WriteLine($"Id: {sandbox.Id}");
Console.WriteLine($"IPv4 address: {sandbox.NetworkInfo.IPv4Address}");
Console.WriteLine($"Launched new instance: {sandbox.LaunchedNewInstance}");
Console.WriteLine($"Configuration file: {sandbox.ConfigFilePath}");

Console.WriteLine("Press Enter to stop the sandbox.");
Console.ReadLine();
sandbox.Dispose();
SandboxConfigUtility.StopSandboxAndWaitForRemoval(sandbox.Id, "example");
return 0;

using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Isolation.Common.Sandbox;
using Xunit;

namespace Isolation.Common.Tests;

/// <summary>
/// Hosts applications through the service and player stand-ins, which write what they were given to
/// the file named by STAND_IN_LOG.
/// </summary>
public class SandboxHostTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("sandbox-host-").FullName;
    private readonly string _previousDirectory = Directory.GetCurrentDirectory();
    private readonly string _log;
    private readonly string _mountDir;

    public SandboxHostTests()
    {
        _log = Path.Combine(_root, "calls.log");
        _mountDir = Path.Combine(_root, "mounted app");
        Environment.SetEnvironmentVariable("STAND_IN_LOG", _log);

        // The service lives beside windowmgr.exe, whose path the LogonCommand names. Off Windows that
        // path is relative, so the service is placed under a working directory of the test's own.
        string logonCommand = XDocument.Parse(new SandboxLaunchOptions("App", null, "app").ToWsbConfigurationXml())
            .Descendants("Command").Single().Value;
        string serviceDir = Path.Combine(_root, Path.GetDirectoryName(Regex.Match(logonCommand, "^\"([^\"]+)\"").Groups[1].Value)!);
        Directory.CreateDirectory(serviceDir);
        File.Copy(Path.Combine(AppContext.BaseDirectory, "VirtFsService.exe"), Path.Combine(serviceDir, "VirtFsService.exe"));
        Directory.SetCurrentDirectory(_root);
    }

    public void Dispose()
    {
        Directory.SetCurrentDirectory(_previousDirectory);
        Environment.SetEnvironmentVariable("STAND_IN_LOG", null);
        Directory.Delete(_root, recursive: true);
    }

    [Fact]
    [SupportedOSPlatform("linux")]
    public void HostInstallsTheServicePlaysTheWholeMountDirectoryAndRunsTheBinary()
    {
        string binary = Path.Combine(_root, "app.sh");
        File.WriteAllText(binary, "#!/bin/sh\nprintf '%s\\n' app.sh \"$@\" >> \"$STAND_IN_LOG\"\n");
        File.SetUnixFileMode(binary, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        new SandboxHost(_mountDir, binary, "--open \"a file\"");

        string[] calls = File.ReadAllLines(_log);
        Assert.Equal(["VirtFsService.exe", "/install"], calls[..2]);
        Assert.Equal(["//capdir", _mountDir, "//driver", "//force", "//sessionlock", "/elevate"], calls[3..9]);
        Assert.Equal(["app.sh", "--open", "a file"], calls[9..]);
    }

    [Fact]
    public void HostThrowsWhenTheBinaryDoesNotExist()
    {
        Assert.Throws<FileNotFoundException>(() => new SandboxHost(_mountDir, Path.Combine(_root, "missing"), ""));
    }
}

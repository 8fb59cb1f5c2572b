using Isolation.Common.Sandbox;
using Xunit;

// The sandbox tests share one sandbox host, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Isolation.Common.Tests;

public class SandboxConfigUtilityTests
{
    [Fact]
    public void LaunchSandboxChecksItsArguments()
    {
        Assert.Throws<ArgumentNullException>(() => SandboxConfigUtility.LaunchSandbox(null));
        Assert.Throws<ArgumentException>(() => SandboxConfigUtility.LaunchSandbox(new SandboxLaunchOptions("App", null, "")));
    }
}

/*
 * Checks the Windows Sandbox configuration XML that SandboxLaunchOptions builds: which host
 * folders are mapped and how, how the LogonCommand quotes its target and arguments, the vGPU
 * default, and quoting of the XML for wsb's command line. Disk work happens under a temporary
 * folder that Dispose deletes.
 */
using System.Xml.Linq;
using Isolation.Common.Sandbox;
using Xunit;

namespace Isolation.Common.Tests;

public class SandboxLaunchOptionsTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("launch-options-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// Null when the XML has no Command element; SingleOrDefault throws if there are two.
    /// </summary>
    private static string LogonCommand(SandboxLaunchOptions options) =>
        XDocument.Parse(options.ToWsbConfigurationXml()).Descendants("Command").SingleOrDefault()?.Value;

    [Fact]
    public void MapsNonEmptySiblingsReadOnlyAndAdditionalDirectoriesAsAsked()
    {
        string apps = Path.Combine(_root, "apps");
        // The ampersand and angle brackets in the name check that folder paths are escaped in the
        // XML.
        string mountDir = Path.Combine(apps, "App & <One>");
        string sibling = Path.Combine(apps, "Two");
        string empty = Path.Combine(apps, "Empty");
        Directory.CreateDirectory(mountDir);
        File.WriteAllText(Path.Combine(mountDir, "app.vhdx"), "");
        Directory.CreateDirectory(Path.Combine(sibling, "inner"));
        Directory.CreateDirectory(empty);
        // Deliberately left uncreated, to show the options create an additional mapping's source.
        string missing = Path.Combine(_root, "usb0");
        SandboxLaunchOptions options = new SandboxLaunchOptions("App", mountDir, @"C:\app.exe")
        {
            AdditionalMappedDirectories = { new DirectoryMapping { Source = missing, Target = @"C:\usb0", ReadOnly = false } }
        };

        string xml = options.ToWsbConfigurationXml();

        var mapped = XDocument.Parse(xml).Descendants("MappedFolder")
            .Select(m => (m.Element("HostFolder")!.Value, m.Element("SandboxFolder")!.Value, m.Element("ReadOnly")!.Value))
            .ToList();
        // The mount directory and its non-empty sibling map read-only to the same path inside, the
        // empty sibling is skipped, and the extra mapping keeps its own target and writable flag.
        Assert.Contains((mountDir, mountDir, "true"), mapped);
        Assert.Contains((sibling, sibling, "true"), mapped);
        Assert.DoesNotContain(mapped, m => m.Item1 == empty);
        Assert.Contains((missing, @"C:\usb0", "false"), mapped);
        Assert.True(Directory.Exists(missing));
        Assert.Contains("App &amp; &lt;One&gt;", xml);
    }

    [Fact]
    public void LogonCommandDoublesTrailingBackslashAndAddsOptionalFlagsOnlyWhenSet()
    {
        SandboxLaunchOptions options = new SandboxLaunchOptions("App", null, @"C:\Apps\");

        string plain = LogonCommand(options);
        // A trailing backslash is doubled so it cannot escape the closing quote: C:\Apps\ becomes
        // "C:\Apps\\".
        Assert.Contains(@" --execute ""C:\Apps\\"" ", plain);
        Assert.DoesNotContain("--args", plain);
        Assert.DoesNotContain("--nopersonacapture", plain);

        options.ShortcutArgs = "-x";
        options.NoPersona = true;
        string full = LogonCommand(options);
        Assert.EndsWith(@" --args ""-x"" --nopersonacapture", full);

        options.ShortcutArgs = "-open \"a b.txt\"";
        // Quotes inside the arguments get backslashes: -open "a b.txt" becomes "-open \"a
        // b.txt\"".
        Assert.EndsWith(@" --args ""-open \""a b.txt\"""" --nopersonacapture", LogonCommand(options));
    }

    [Fact]
    public void DefaultOptionsDisableVGpuAndHaveNoLogonCommand()
    {
        SandboxLaunchOptions options = new SandboxLaunchOptions();
        XDocument xml = XDocument.Parse(options.ToWsbConfigurationXml());
        // The parameterless options disable vGPU and produce no LogonCommand.
        Assert.Equal("Disable", xml.Root!.Element("vGPU")!.Value);
        Assert.Null(xml.Root.Element("LogonCommand"));

        options.EnableVGpu = true;
        Assert.Contains("<vGPU>Enable</vGPU>", options.ToWsbConfigurationXml());
    }

    [Fact]
    public void QuoteConfigXmlDoublesQuotes()
    {
        // Every quote is doubled and the whole wrapped in quotes: <a b="c"/> becomes "<a
        // b=""c""/>".
        Assert.Equal("\"<a b=\"\"c\"\"/>\"", SandboxLaunchOptions.QuoteConfigXml("<a b=\"c\"/>"));
    }
}

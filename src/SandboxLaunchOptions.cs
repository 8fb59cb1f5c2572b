/*
 * Turns a set of launch settings into the XML text of a Windows Sandbox configuration, plus the
 * command line the sandbox runs at logon. ToWsbConfigurationXml does the work. It first gathers
 * folder mappings: two fixed host folders, then the non-empty sibling folders of the mount
 * directory, then the caller's own mappings. It then writes the vGPU switch. When asked, and when
 * a shortcut target is set, it adds a logon command that starts a window manager executable with
 * quoted arguments. Text placed in the XML is entity-escaped, and QuoteConfigXml can wrap the
 * finished XML as one quoted value. The user and computer identities are looked up once per
 * instance and then reused.
 */
using System.Diagnostics;
using System.Text;

namespace Isolation.Common.Sandbox;

/// <summary>
/// This is written to munge all the parts of a WSB file together into a string. WSB (.wsb) is an XML file that can be fed
/// to the Windows Sandbox client (WindowsSandbox.exe) executable/process as a command-line argument. Windows Sandbox will
/// parse these arguments and use it to configure the sandboxed execution environment of the sandbox. 
///     https://learn.microsoft.com/en-us/windows/security/application-security/application-isolation/windows-sandbox/windows-sandbox-configure-using-wsb-file
/// </summary>
[DebuggerDisplay("SandboxLaunchOptions App={AppName,nq}, Vhd={VhdMountDir,nq}")]
public class SandboxLaunchOptions
{
    private static readonly log4net.ILog Logger = log4net.LogManager.GetLogger(
        System.Reflection.MethodBase.GetCurrentMethod()!.DeclaringType);

    /// <summary>
    /// The first BuildLogonCommand call fills these and later calls reuse them. Nothing resets
    /// them, so later calls on the same instance keep the first identities.
    /// </summary>
    private string? _cachedUpn;
    private string? _cachedComputerName;

    public string? AppName { get; set; }
    public string? VhdMountDir { get; set; }
    public string? ShortcutTarget { get; set; }
    public string? ShortcutArgs { get; set; }
    public bool EnableVGpu { get; set; }            // default false
    public bool NoPersona { get; set; }             // default false
    public bool HideIsolationWindow { get; set; } = true;
    public int MaxWaitSeconds { get; set; } = 600;
    public System.Threading.SynchronizationContext? SyncContext { get; set; }
    public int SandboxAppearanceGraceSeconds { get; set; } = 120;
    /// <summary>
    /// Entries that are null, or that have a blank Source or Target, are skipped when folders are
    /// built, and a null list is tolerated. A missing Source folder is created on the host before
    /// it is mapped.
    /// </summary>
    public List<DirectoryMapping> AdditionalMappedDirectories { get; set; } = new();

    /// <summary>
    /// Allows the launcher to attach to an existing sandbox instead of throwing
    /// <see cref="SandboxAlreadyRunningException"/> when one is detected.
    /// Default: true.
    /// </summary>
    public bool AllowExistingSandbox { get; set; } = true;

    public SandboxLaunchOptions() { }

    /// <summary>
    /// Sets only the three given values; every other setting keeps its default, for example
    /// HideIsolationWindow true and MaxWaitSeconds 600.
    /// </summary>
    public SandboxLaunchOptions(string? appName, string? vhdMountDir, string? shortcutTarget)
    {
        AppName = appName;
        VhdMountDir = vhdMountDir;
        ShortcutTarget = shortcutTarget;
    }

    /// <summary>
    /// Builds the contents of the .wsb (Windows Sandbox Configuration) file.
    /// </summary>
    public string ToWsbConfigurationXml(bool includeLogonCommand = true)
    {
        StringBuilder xml = new();
        xml.AppendLine("<Configuration>");

        // BuildMappedFolders always adds the two fixed mappings first, so the MappedFolders block
        // appears in every result.
        List<(string hostFolder, string sandboxFolder, bool readOnly)> mappedFolders = BuildMappedFolders();
        if (mappedFolders.Count > 0)
        {
            xml.AppendLine("  <MappedFolders>");
            foreach ((string hostFolder, string sandboxFolder, bool readOnly) in mappedFolders)
            {
                xml.AppendLine("    <MappedFolder>");
                // Paths go through Xml, so characters such as & or < become entities and cannot
                // break the element.
                xml.AppendLine($"      <HostFolder>{Xml(hostFolder)}</HostFolder>");
                xml.AppendLine($"      <SandboxFolder>{Xml(sandboxFolder)}</SandboxFolder>");
                xml.AppendLine($"      <ReadOnly>{(readOnly ? "true" : "false")}</ReadOnly>");
                xml.AppendLine("    </MappedFolder>");
            }
            xml.AppendLine("  </MappedFolders>");
        }

        xml.AppendLine($"  <vGPU>{(EnableVGpu ? "Enable" : "Disable")}</vGPU>");

        if (includeLogonCommand)
        {
            // This is null when ShortcutTarget is blank, and then no LogonCommand element is
            // written even though includeLogonCommand is true.
            string? logonCommand = BuildLogonCommand();
            if (!string.IsNullOrEmpty(logonCommand))
            {
                xml.AppendLine("  <LogonCommand>");
                // QuoteArg has already quoted the command. Escaping it here turns those quotes
                // into entities so the XML stays well formed, and the XML reader turns them back.
                xml.AppendLine($"    <Command>{Xml(logonCommand)}</Command>");
                xml.AppendLine("  </LogonCommand>");
            }
        }

        xml.AppendLine("</Configuration>");
        return xml.ToString();
    }

    public override string ToString()
    {
        return $"SandboxLaunchOptions(AppName={AppName}, VhdMountDir={VhdMountDir}, ShortcutTarget={ShortcutTarget})";
    }

    /// <summary>
    /// Wraps the whole XML as one double-quoted value and doubles any inner quotes, so a"b becomes
    /// "a""b". Null or empty input gives just two quote characters.
    /// </summary>
    public static string QuoteConfigXml(string xml)
    {
        if (string.IsNullOrEmpty(xml))
        {
            return "\"\"";
        }

        return "\"" + xml.Replace("\"", "\"\"") + "\"";
    }

    private List<(string hostFolder, string sandboxFolder, bool readOnly)> BuildMappedFolders()
    {
        List<(string hostFolder, string sandboxFolder, bool readOnly)> mappedFolders = new();
        string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        string commonAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        string userName = Environment.UserName;

        string hostBinBase = Path.Combine(programFiles, "ProfileUnity");
        string hostSandboxUser = Path.Combine(commonAppData, "ProfileUnity", "SandBox", userName);
        string hostSandboxBase = Path.Combine(commonAppData, "ProfileUnity", "SandBox");

        // Required system folders
        mappedFolders.Add((hostBinBase, hostBinBase, false));
        // Inside the sandbox, the current user's host folder appears, writable, at the shared base
        // path, so the sandbox sees only this user's data there.
        mappedFolders.Add((hostSandboxUser, hostSandboxBase, false));

        // Application-specific folders
        if (!string.IsNullOrWhiteSpace(VhdMountDir))
        {
            // Every subfolder of the mount directory's parent is a candidate, the mount directory
            // included. For example, VhdMountDir C:\Mounts\App1 scans C:\Mounts, so non-empty App1
            // and App2 folders are both mapped read-only at their own paths. A root directory has
            // no parent, so nothing is mapped for it.
            DirectoryInfo? parentDir = Directory.GetParent(VhdMountDir);
            if (parentDir != null)
            {
                // The listing of the parent folder itself sits outside the try below, so an error
                // there reaches the caller of ToWsbConfigurationXml.
                foreach (DirectoryInfo appDir in parentDir.GetDirectories())
                {
                    // DirectoryNotFoundException derives from IOException, so its catch must come
                    // first for a vanished folder to be skipped without a log entry. Any other
                    // failure is logged and that folder is left out.
                    try
                    {
                        // Skip empty directories (no need to map/sync)
                        if (appDir.GetFiles().Length == 0 && appDir.GetDirectories().Length == 0)
                        {
                            continue;
                        }

                        mappedFolders.Add((appDir.FullName, appDir.FullName, true));
                    }
                    catch (DirectoryNotFoundException)
                    {
                        // Ignore if it disappeared
                    }
                    catch (IOException ioEx)
                    {
                        Logger.Warn($"Skipping inaccessible directory: {appDir.FullName}. Error: {ioEx.Message}");
                    }
                    catch (UnauthorizedAccessException uaEx)
                    {
                        Logger.Warn($"Skipping inaccessible directory: {appDir.FullName}. Error: {uaEx.Message}");
                    }
                    catch (Exception ex)
                    {
                        Logger.Error($"Error accessing directory {appDir.FullName}: {ex.Message}");
                    }
                }
            }
        }

        // Extra mapped directories (e.g., USB drives 0-3)
        if (AdditionalMappedDirectories != null)
        {
            foreach (DirectoryMapping mapping in AdditionalMappedDirectories)
            {
                if (mapping != null && !string.IsNullOrWhiteSpace(mapping.Source) && !string.IsNullOrWhiteSpace(mapping.Target))
                {
                    try
                    {
                        // A missing source is created so the mapping can still be added. If
                        // creation throws, the error is logged, this mapping is dropped and the
                        // loop goes on.
                        if (!Directory.Exists(mapping.Source))
                        {
                            Logger.Warn($"Creating non-existent mapped directory: {mapping.Source}");
                            Directory.CreateDirectory(mapping.Source);
                        }
                        // Unlike the scanned folders, source and target may differ here, and
                        // ReadOnly comes from the mapping.
                        mappedFolders.Add((mapping.Source, mapping.Target, mapping.ReadOnly));
                    }
                    catch (Exception e)
                    {
                        Logger.Error($"Error mapping directory: {mapping.Source}. Error: {e.Message}");
                    }
                }
            }
        }

        return mappedFolders;
    }

    private string? BuildLogonCommand()
    {
        if (string.IsNullOrWhiteSpace(ShortcutTarget))
        {
            return null;
        }

        string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        string useProfilePath = Path.Combine(programFiles, "ProfileUnity");
        string windowMgrPath = Path.Combine(useProfilePath, "Flexapp", "ContainerService", "x64", "windowmgr.exe");

        // The ??= operator runs each resolver only while its field is still null.
        string currentUpn = _cachedUpn ??= Isolation.Common.Util.UserIdentityResolver.GetCurrentUserUpn();
        string computerName = _cachedComputerName ??= Isolation.Common.Util.ComputerIdentityResolver.GetCurrentComputerName();

        // This is the parent of the mount directory, for example C:\Mounts for C:\Mounts\App1. It
        // is empty when VhdMountDir is blank or has no parent, and QuoteArg then writes it as "".
        string hostSandboxBase = string.IsNullOrWhiteSpace(VhdMountDir)
            ? string.Empty
            : (Directory.GetParent(VhdMountDir)?.FullName ?? string.Empty);

        StringBuilder sb = new();
        // Each value passes through QuoteArg so that spaces and quotes survive command-line
        // parsing, and a null VhdMountDir becomes "". A fixed suffix is added to the computer name
        // before quoting.
        sb.Append($"{QuoteArg(windowMgrPath)} --server");
        sb.Append($" --vhdmountdir {QuoteArg(VhdMountDir)}");
        sb.Append($" --execute {QuoteArg(ShortcutTarget)}");
        sb.Append(" --firewall --debug");
        sb.Append($" --path {QuoteArg(hostSandboxBase)}");
        sb.Append($" --user {QuoteArg(currentUpn)}");
        sb.Append($" --computer {QuoteArg(computerName + "_FlexApp")}");

        // The check uses IsNullOrEmpty, so arguments made only of whitespace are still passed.
        if (!string.IsNullOrEmpty(ShortcutArgs))
        {
            sb.Append($" --args {QuoteArg(ShortcutArgs)}");
        }

        if (NoPersona)
        {
            sb.Append(" --nopersonacapture");
        }

        return sb.ToString();
    }

    private static string Xml(string? s)
    {
        // SecurityElement.Escape replaces <, >, quotes, apostrophes and & with XML entities; null
        // or empty input gives an empty string.
        return string.IsNullOrEmpty(s) ? string.Empty : System.Security.SecurityElement.Escape(s);
    }

    /// <summary>
    /// Doubles trailing backslashes so the closing quote is not read as escaped. For example,
    /// C:\dir\ becomes "C:\dir\\". An embedded quote becomes \" after its backslashes are doubled,
    /// so a"b becomes "a\"b". Null gives "".
    /// </summary>
    private static string QuoteArg(string? arg)
    {
        if (arg == null)
        {
            return "\"\"";
        }

        // Counts the backslashes at the very end, for example 2 for ab followed by two
        // backslashes; the same number is appended again before the closing quote.
        int trailingBackslashes = 0;
        for (int i = arg.Length - 1; i >= 0 && arg[i] == '\\'; i--)
        {
            trailingBackslashes++;
        }

        // The pattern matches each quote together with the backslashes before it, and writes that
        // run twice followed by a backslash and the quote. For example, x\"y becomes x\\\"y, which
        // a command-line parser reads back as x\"y. Other backslashes are left alone.
        return "\"" + System.Text.RegularExpressions.Regex.Replace(arg, @"(\\*)""", @"$1$1\""") + new string('\\', trailingBackslashes) + "\"";
    }
}

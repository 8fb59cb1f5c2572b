namespace Isolation.Common.Sandbox;

/// <summary>
/// A host folder mapped into the sandbox: Source on the host appears at Target inside it.
/// </summary>
public class DirectoryMapping
{
    public string Source { get; set; }
    public string Target { get; set; }
    public bool ReadOnly { get; set; }
}

/*
 * Declares the sandbox error types and a plain settings holder for running a command inside a
 * sandbox. Each exception has three constructors: one with a fixed default message, one taking a
 * message, and one that also wraps an inner exception. The options class holds nullable command
 * settings and two flags, which default to null or false.
 */
namespace Isolation.Common.Sandbox;

public class SandboxNotFoundException : Exception
{
    public SandboxNotFoundException() : base("Sandbox not found") { }
    public SandboxNotFoundException(string message) : base(message) { }
    public SandboxNotFoundException(string message, Exception innerException) : base(message, innerException) { }
}

public class SandboxAlreadyRunningException : Exception
{
    public SandboxAlreadyRunningException() : base("Sandbox is already running") { }
    public SandboxAlreadyRunningException(string message) : base(message) { }
    public SandboxAlreadyRunningException(string message, Exception innerException) : base(message, innerException) { }
}

public class InvalidSandboxOutputException : Exception
{
    public InvalidSandboxOutputException() : base("Invalid sandbox output") { }
    public InvalidSandboxOutputException(string message) : base(message) { }
    public InvalidSandboxOutputException(string message, Exception innerException) : base(message, innerException) { }
}

/// <summary>
/// The settings are not validated here, so nothing checks that Command is set before use.
/// </summary>
public class ExecuteInSandboxOptions
{
    public string? Command { get; set; }
    public string? RunAs { get; set; }
    public string? WorkingDirectory { get; set; }
    public bool Raw { get; set; }
    public bool NonBlocking { get; set; }
}

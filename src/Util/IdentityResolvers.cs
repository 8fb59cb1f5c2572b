/*
 * Reads identity from the process environment on every call: the current user joined as
 * user@domain, and the computer's name.
 */
namespace Isolation.Common.Util;

public static class UserIdentityResolver
{
    /// <summary>
    /// The current user as user@domain.
    /// </summary>
    public static string GetCurrentUserUpn()
    {
        return $"{Environment.UserName}@{Environment.UserDomainName}";
    }
}

public static class ComputerIdentityResolver
{
    public static string GetCurrentComputerName()
    {
        return Environment.MachineName;
    }
}

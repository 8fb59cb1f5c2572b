using System.Text.RegularExpressions;

namespace Isolation.Common.Util;

public class NetworkInfo
{
    public string IPv4Address { get; set; }
}

/// <summary>
/// Reads a saved Windows <c>ipconfig</c> output.
/// </summary>
public static class IpConfigParser
{
    // "IPv4 Address. . . . . . . . . . . : 172.20.1.5(Preferred)" gives 172.20.1.5.
    private static readonly Regex IPv4AddressLine = new Regex(@"IPv4 Address[ .]*:\s*(\d{1,3}(?:\.\d{1,3}){3})");

    /// <summary>
    /// Takes the first IPv4 address in the file; a file with none throws <see cref="FormatException"/>.
    /// </summary>
    public static NetworkInfo Parse(string path)
    {
        foreach (string line in File.ReadLines(path))
        {
            Match match = IPv4AddressLine.Match(line);
            if (match.Success)
            {
                return new NetworkInfo { IPv4Address = match.Groups[1].Value };
            }
        }

        throw new FormatException($"No IPv4 address found in {path}.");
    }
}

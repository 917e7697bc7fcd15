/*
 * Validates a host, port and region into an immutable endpoint. It also formats the endpoint as
 * the server string that is handed to the game process.
 */
using System.Net;
using System.Text.RegularExpressions;

namespace ZenreLio.Launcher;

public sealed partial record GameEndpoint(string Address, int Port, string Region)
{
    /// <summary>
    /// Any colon marks an IPv6 literal, so address "::1" with port 7777 becomes "[::1]:7777".
    /// </summary>
    public string Server => Address.Contains(':') ? $"[{Address}]:{Port}" : $"{Address}:{Port}";
    public static GameEndpoint? TryCreate(string address, int port, string region)
    {
        if (string.IsNullOrWhiteSpace(address) || address.Length > 253 || port is < 1 or > 65535
            || string.IsNullOrEmpty(region) || !RegionId().IsMatch(region)) return null;
        // Names that CheckHostName reports as Basic or Unknown fall through to null.
        if (Uri.CheckHostName(address) is UriHostNameType.Dns or UriHostNameType.IPv4 or UriHostNameType.IPv6)
            return new(address, port, region);
        return null;
    }
    [GeneratedRegex("^[a-z0-9_-]{1,32}$")]
    private static partial Regex RegionId();
}

using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace ZenreLio.Launcher;

public sealed record PrivateMember(string AccountId, string Username, bool Online, bool Kicked);

public sealed record PrivateServerInfo(
    string Id,
    string Code,
    string Build,
    string Version,
    string State,
    bool Locked,
    int Players,
    bool Mine,
    string CreatorName,
    IReadOnlyList<PrivateMember> Members,
    string Map = PrivateMaps.Proving);

public sealed record PrivateOverview(
    bool CanCreate,
    bool Available,
    string CurrentVersion,
    string StagingVersion,
    IReadOnlyList<PrivateServerInfo> Servers);

public sealed record PrivateJoin(
    string ServerId,
    string Code,
    GameEndpoint Endpoint,
    string Version,
    string Build,
    string Ticket,
    string Audience,
    string Map = PrivateMaps.Proving);

public static class PrivateMaps
{
    public const string Proving = "proving";
    public const string Lands = "lands";

    /// <summary>
    /// Any value other than exactly "lands", including null, empty or different casing, falls back
    /// to "proving".
    /// </summary>
    public static string Normalize(string map) => map == Lands ? Lands : Proving;
}

public static partial class PrivateCodes
{
    /// <summary>
    /// A join code is six letters or digits. Spaces and dashes are dropped and case is ignored, so
    /// " ab-12 cd" becomes "AB12CD"; anything else is null.
    /// </summary>
    public static string? Normalize(string? text)
    {
        var code = new string((text ?? "").Trim().Where(character => character is not (' ' or '-')).ToArray());
        return Code().IsMatch(code) ? code.ToUpperInvariant() : null;
    }

    /// <summary>A server id is 32 lower-case hex digits, as the private audience carries it.</summary>
    [GeneratedRegex("^[0-9a-f]{32}$")]
    public static partial Regex ServerId();

    [GeneratedRegex("^[0-9A-Za-z]{6}$")]
    private static partial Regex Code();
}

public sealed class PrivateServerException : LauncherException
{
    /// <summary>
    /// Code keeps the server's error code apart from the readable message.
    /// </summary>
    public PrivateServerException(string code, string message) : base(message) { Code = code; }
    public string Code { get; }
}

/*
 * Builds and launches the game process. The path must be an existing, local, fully qualified game
 * executable. The inherited environment is scrubbed of secret-looking and routing variables. Then
 * the ticket and audience are set, along with the map for private audiences and the server and
 * region when an endpoint is given.
 */
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace ZenreLio.Launcher;

public static partial class GameStarter
{
    public const string Audience = "zenrelio-main";
    public const string ServerVariable = "ZENRELIO_SERVER";
    public const string RegionVariable = "ZENRELIO_REGION";
    public const string MapVariable = "ZENRELIO_GAME_MAP";
    /// <summary>
    /// UNC paths such as \\server\share count as fully qualified yet are refused, and the file name
    /// must equal GameManifest.Executable, ignoring case.
    /// </summary>
    public static bool IsValidGamePath(string path)
        => !string.IsNullOrWhiteSpace(path)
            && Path.IsPathFullyQualified(path)
            && !path.StartsWith(@"\\", StringComparison.Ordinal)
            && string.Equals(Path.GetFileName(path), GameManifest.Executable, StringComparison.OrdinalIgnoreCase)
            && File.Exists(path);
    public static ProcessStartInfo CreateStartInfo(string path, string ticket, GameEndpoint? endpoint = null, string audience = Audience, string? map = null)
    {
        if (!IsValidGamePath(path) || string.IsNullOrWhiteSpace(ticket) || ticket.Length > 4096)
            throw new LauncherException("Select an installed ZenreLio.exe before playing.");
        var info = new ProcessStartInfo(path) { WorkingDirectory = Path.GetDirectoryName(path)!, UseShellExecute = false };
        // Keys are copied with ToArray because removing entries while enumerating the dictionary
        // would throw. Dropping inherited routing values keeps a parent's variables from steering
        // a launch that has no endpoint.
        foreach (var name in info.Environment.Keys.ToArray())
            if (IsSecretVariable(name) || IsRoutingVariable(name)) info.Environment.Remove(name);
        info.Environment["ZENRELIO_GAME_TICKET"] = ticket;
        // An unrecognised audience falls back to the default, so "private:XYZ" becomes
        // "zenrelio-main", and the next line then sets no map variable either.
        info.Environment["ZENRELIO_GAME_AUDIENCE"] = audience == Audience || PrivateAudience().IsMatch(audience) ? audience : Audience;
        if (PrivateAudience().IsMatch(audience)) info.Environment[MapVariable] = PrivateMaps.Normalize(map);
        if (endpoint is not null) { info.Environment[ServerVariable] = endpoint.Server; info.Environment[RegionVariable] = endpoint.Region; }
        return info;
    }
    [GeneratedRegex("^private:[0-9a-f]{32}$")]
    private static partial Regex PrivateAudience();
    /// <summary>
    /// Matches ZENRELIO_ names that contain KEY, SECRET, TOKEN, PASSWORD or CREDENTIAL in any case,
    /// so the scrub also removes an inherited ZENRELIO_GAME_TICKET; the real ticket is written
    /// after the scrub.
    /// </summary>
    public static bool IsSecretVariable(string name)
        => name.StartsWith("ZENRELIO_", StringComparison.OrdinalIgnoreCase)
            && (name.Contains("KEY", StringComparison.OrdinalIgnoreCase)
                || name.Contains("SECRET", StringComparison.OrdinalIgnoreCase)
                || name.Contains("TOKEN", StringComparison.OrdinalIgnoreCase)
                || name.Contains("PASSWORD", StringComparison.OrdinalIgnoreCase)
                || name.Contains("CREDENTIAL", StringComparison.OrdinalIgnoreCase));
    private static bool IsRoutingVariable(string name)
        => string.Equals(name, ServerVariable, StringComparison.OrdinalIgnoreCase)
            || string.Equals(name, RegionVariable, StringComparison.OrdinalIgnoreCase)
            || string.Equals(name, MapVariable, StringComparison.OrdinalIgnoreCase);
    public static Process Start(string path, string ticket, GameEndpoint? endpoint = null, string audience = Audience, string? map = null)
        => Process.Start(CreateStartInfo(path, ticket, endpoint, audience, map))
            ?? throw new LauncherException("Windows could not start ZenreLio.exe.");
}

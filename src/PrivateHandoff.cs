namespace ZenreLio.Launcher;

using System.IO;
using System.Text.Json;

/// <summary>
/// The private join code exchange: the portal leaves the code where only this user can read it.
/// The file is read and deleted in one go, so a code is used at most once.
/// </summary>
public static class PrivateHandoff
{
    /// <summary>
    /// A code older than this is dropped even if the file is still present, so a leftover file
    /// never joins a stale session.
    /// </summary>
    public static readonly TimeSpan MaximumAge = TimeSpan.FromMinutes(2);

    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ZenreLio", "Launcher", "private-join.json");

    public static string? Take(string? path = null, DateTime? now = null)
    {
        path ??= DefaultPath;
        string text;
        try
        {
            var info = new FileInfo(path);
            // Files over 4096 bytes are left unread; a real handoff is a small JSON object.
            if (!info.Exists || info.Length > 4096) { return null; }
            text = File.ReadAllText(path);
            // Deleting right after reading makes the code single-use even when parsing below
            // fails.
            File.Delete(path);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return null; }

        try
        {
            using var document = JsonDocument.Parse(text);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("code", out var code)
                || code.ValueKind != JsonValueKind.String
                || !root.TryGetProperty("createdUtc", out var created)
                || !created.TryGetDateTime(out var createdUtc))
            {
                return null;
            }
            // Up to 30 seconds in the future is accepted to absorb clock skew between the writer
            // and this machine.
            var age = (now ?? DateTime.UtcNow) - createdUtc.ToUniversalTime();
            return age >= TimeSpan.FromSeconds(-30) && age <= MaximumAge
                ? PrivateCodes.Normalize(code.GetString())
                : null;
        }
        catch (JsonException) { return null; }
    }
}

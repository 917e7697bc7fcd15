namespace ZenreLio.Launcher;

using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

/// <summary>
/// The handoff a /join-server command leaves for the launcher: which shard the next join dials.
/// It carries an id, never an address: the id resolves against the region list at the other end.
/// </summary>
public static partial class ServerSwapHandoff
{
    /// <summary>
    /// Swaps older than two minutes are dropped so a late launch does not land on an unexpected
    /// shard.
    /// </summary>
    public static readonly TimeSpan MaximumAge = TimeSpan.FromMinutes(2);

    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ZenreLio", "Launcher", "server-swap.json");

    /// <summary>
    /// Reads and clears the pending swap, null when there is none, it is stale, or it is unusable.
    /// </summary>
    public static string? Take(string? path = null, DateTime? now = null)
    {
        path ??= DefaultPath;
        string text;
        try
        {
            var info = new FileInfo(path);
            // Oversized files are ignored without being deleted.
            if (!info.Exists || info.Length > 4096) { return null; }
            text = File.ReadAllText(path);
            // The file is removed before validation, so a malformed swap is discarded rather than
            // retried.
            File.Delete(path);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return null; }

        try
        {
            using var document = JsonDocument.Parse(text);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("region", out var region)
                || region.ValueKind != JsonValueKind.String
                || !root.TryGetProperty("createdUtc", out var created)
                || !created.TryGetDateTime(out var createdUtc))
            {
                return null;
            }
            // Allows 30 seconds of future skew, matching the private code handoff.
            var age = (now ?? DateTime.UtcNow) - createdUtc.ToUniversalTime();
            var declaredRegion = region.GetString();
            // This pattern is stricter than the one on status ids: a leading underscore or hyphen
            // is refused, so a returned id always also matches the status list pattern.
            return age >= TimeSpan.FromSeconds(-30) && age <= MaximumAge
                   && declaredRegion != null && RegionId().IsMatch(declaredRegion) ? declaredRegion : null;
        }
        catch (JsonException) { return null; }
    }

    // Region ids are lower-case and start with a letter or digit.
    [GeneratedRegex("^[a-z0-9][a-z0-9_-]{0,31}$")]
    private static partial Regex RegionId();
}

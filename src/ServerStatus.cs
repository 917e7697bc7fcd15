namespace ZenreLio.Launcher;

using System.Text.Json;
using System.Text.RegularExpressions;

/// <summary>
/// One shard's live state: how many are in it, and whether a shutdown countdown is running.
/// </summary>
/// <param name="Id">The region id exactly as the server names it: "main", "main-2".</param>
/// <param name="Address">The host this shard listens on; the launcher dials it on Port.</param>
/// <param name="Port">The shard's port; zero when unset.</param>
/// <param name="State">Whether the shard is online, updating or offline.</param>
/// <param name="Players">How many players are on the shard.</param>
/// <param name="Version">The shard's version text, when it is well formed.</param>
/// <param name="Message">The shard's banner line.</param>
/// <param name="ShutdownAt">Set while a shutdown countdown runs; absent otherwise.</param>
public sealed record ServerRegion(
    string Id,
    string Name,
    string Address,
    int Port,
    RegionState State,
    int Players,
    string? Version,
    string? Message,
    DateTimeOffset? ShutdownAt)
{
    /// <summary>The endpoint a swap dials; null when the address or port is unusable.</summary>
    public GameEndpoint? Endpoint => GameEndpoint.TryCreate(Address, Port, Id);

    /// <summary>The shard's label, from its id when it is a known shard, else its name.</summary>
    public string DisplayName => ServerNames.Of(Id, Name);

    /// <summary>A full shard refuses joins, so the combo marks it and steers new players away.</summary>
    public bool IsFull => Players >= GameServerStatus.PlayersPerServer;
}

/// <summary>Display names for shard ids: a label never changes what an id means.</summary>
public static class ServerNames
{
    /// <summary>Shard n's number, 0 for an id that is not a shard: "main" is 1.</summary>
    public static int ShardNumber(string id) =>
        id == "main" ? 1
        : id.StartsWith("main-", StringComparison.Ordinal)
            && int.TryParse(id.AsSpan(5), out var n) && n is >= 2 and <= 99 && id == "main-" + n
        ? n
        : 0;

    /// <summary>The shard's label, falling back to the given name.</summary>
    public static string Of(string id, string fallback) =>
        ShardNumber(id) switch { 0 => fallback, 1 => "Main", var n => "Main " + n };
}

/// <summary>
/// The launcher's reach into the world: how many can play right now, and the shard list.
/// </summary>
public sealed partial record GameServerStatus(int PlayersOnline, IReadOnlyList<ServerRegion> Regions)
{
    /// <summary>The id every player lands on when no shard is named.</summary>
    public const string DefaultRegion = "main";

    /// <summary>Players a shard holds before it counts as full.</summary>
    public const int PlayersPerServer = 50;

    /// <summary>
    /// Entries past the sixteenth are ignored, bounding the work one poll can cause.
    /// </summary>
    private const int MaxRegions = 16;
    /// <summary>
    /// Counts are clamped into 0..100000, so a negative or huge value never skews sorting or the
    /// total.
    /// </summary>
    private const int MaxPlayers = 100_000;

    /// <summary>Main's status, else the first shard listed.</summary>
    public ServerRegion? Main => Regions.FirstOrDefault(region => region.Id == DefaultRegion)
        ?? Regions.FirstOrDefault();

    /// <summary>
    /// The shard a first join lands on: online and not full, then the fewest players,
    /// so arriving fills the quietest shard instead of piling onto main. Shard order then
    /// id breaks ties, which sorts main-2 before main-10.
    /// Null when none can take a new join right now.
    /// </summary>
    public ServerRegion? Emptiest() => Regions
        .Where(region => region.State == RegionState.Online && !region.IsFull)
        .OrderBy(region => region.Players)
        .ThenBy(region => ServerNames.ShardNumber(region.Id) is 0 ? int.MaxValue : ServerNames.ShardNumber(region.Id))
        .ThenBy(region => region.Id, StringComparer.Ordinal)
        .FirstOrDefault();

    /// <summary>
    /// Resolves a /join-server pick against a live list: the named shard when it is online and not full,
    /// else the emptiest, else whichever shard is in an update, else the picked shard itself, else main.
    /// </summary>
    public ServerRegion? Pick(string? pickedId)
    {
        // A null or unknown id leaves picked null, so only the fallbacks below can answer.
        var picked = pickedId == null ? null : Regions.FirstOrDefault(region => region.Id == pickedId);
        if (picked is { State: RegionState.Online, IsFull: false })
        {
            return picked;
        }
        // When every shard is full or offline, a shard in an update is the best place to wait.
        return Emptiest()
            ?? Regions.FirstOrDefault(region => region.State == RegionState.Updating)
            ?? picked ?? Main;
    }

    /// <summary>
    /// Only unparsable JSON or a non-object root throws; bad shard entries are skipped one by one.
    /// </summary>
    public static GameServerStatus Parse(string json)
    {
        JsonDocument document;
        try { document = JsonDocument.Parse(json); }
        catch (JsonException) { throw new LauncherException("Server status unavailable."); }
        using (document)
        {
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) { throw new LauncherException("Server status unavailable."); }
            var shards = new List<ServerRegion>();
            if (root.TryGetProperty("regions", out var items) && items.ValueKind == JsonValueKind.Array)
            {
                // Take caps the array before parsing, so a long list costs no more than sixteen
                // entries.
                foreach (var item in items.EnumerateArray().Take(MaxRegions))
                {
                    var shard = ReadShard(item);
                    if (shard != null) { shards.Add(shard); }
                }
            }
            // With no valid playersOnline, the total is the sum of online shards only; updating
            // and offline shards add nothing.
            return new GameServerStatus(
                ReadCount(root, "playersOnline") ?? shards.Where(region => region.State == RegionState.Online).Sum(region => region.Players),
                shards);
        }
    }

    private static ServerRegion? ReadShard(JsonElement item)
    {
        if (item.ValueKind != JsonValueKind.Object) { return null; }
        var id = ReadText(item, "id", 32);
        // Only ids the launcher would send back: a corrupt entry is skipped
        // instead of failing the whole poll.
        if (id == null || !RegionId().IsMatch(id)) { return null; }
        // A missing or unusable name falls back to the id, so every shard has some label.
        var name = ReadText(item, "name", 40) ?? id;
        // Address may stay null; Endpoint then has nothing to dial.
        var address = ReadText(item, "address", 253);
        // A shard with no usable port is as undialable as one with no address; zero means unset.
        var port = item.TryGetProperty("port", out var portElement)
            && portElement.ValueKind == JsonValueKind.Number
            && portElement.TryGetInt32(out var value)
            && value is > 0 and <= 65535
            ? value
            : 0;
        // Matching is case-insensitive, and any unknown or missing state counts as offline so the
        // shard is never chosen by Emptiest.
        var state = ReadText(item, "state", 16)?.ToLowerInvariant() switch
        {
            "online" => RegionState.Online,
            "updating" => RegionState.Updating,
            _ => RegionState.Offline,
        };
        var version = ReadText(item, "version", 32);
        // A version with characters outside the allowed set is dropped rather than shown.
        if (version != null && !VersionText().IsMatch(version))
        {
            version = null;
        }
        DateTimeOffset? shutdownAt = null;
        // Epoch seconds; anything outside this range is not a countdown.
        if (item.TryGetProperty("shutdownAt", out var shutdownElement)
            && shutdownElement.ValueKind == JsonValueKind.Number
            && shutdownElement.TryGetDouble(out var seconds)
            && seconds is > 1_000_000_000 and < 10_000_000_000)
        {
            // Fractional seconds survive as milliseconds: 1700000000.5 becomes 1700000000500 ms.
            shutdownAt = DateTimeOffset.FromUnixTimeMilliseconds((long)(seconds * 1000));
        }
        return new ServerRegion(id, name, address, port, state,
            ReadCount(item, "players") ?? 0, version, ReadText(item, "message", 200), shutdownAt);
    }

    private static string? ReadText(JsonElement element, string property, int maxLength)
    {
        if (!element.TryGetProperty(property, out var value) || value.ValueKind != JsonValueKind.String)
        {
            return null;
        }
        // Trimming happens before the length check, so "  " counts as absent.
        var text = value.GetString()?.Trim() ?? "";
        // Text over maxLength or holding any control character is rejected whole, not truncated.
        return text.Length is > 0 and var length && length <= maxLength && !text.Any(char.IsControl) ? text : null;
    }

    private static int? ReadCount(JsonElement element, string property)
    {
        if (!element.TryGetProperty(property, out var value)
            || value.ValueKind != JsonValueKind.Number
            || !value.TryGetInt32(out var count))
        {
            return null;
        }
        // Non-integer or out-of-Int32 numbers return null, letting callers apply their own
        // default.
        return Math.Clamp(count, 0, MaxPlayers);
    }

    // Region ids are lower-case.
    [GeneratedRegex("^[a-z0-9_-]{1,32}$")]
    private static partial Regex RegionId();

    /// <summary>
    /// Letters, digits and . + _ - only, 1 to 32 characters, e.g. "1.4.2+b7".
    /// </summary>
    [GeneratedRegex(@"^[0-9A-Za-z.+_-]{1,32}$")]
    private static partial Regex VersionText();
}

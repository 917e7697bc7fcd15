/*
 * Turns the server's JSON file list into a version, its files and their total size, and refuses
 * any document that strays from one fixed shape. Parse checks the header fields and version first,
 * then each entry's path through IsSafePath, its checksum, its size and whether its name repeats.
 * It records every folder prefix so that no file can also be a folder. Every failure, including a
 * JSON parse error, becomes the same LauncherException from Invalid.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ZenreLio.Launcher;

/// <summary>A file in the game release: a path under the install folder, its size, and its checksum.</summary>
public sealed record GameFile(string Path, long Size, string Sha256);

/// <summary>The file list for one game version. Only this manifest is trusted; files it mentions are checked by their checksum.</summary>
public sealed partial class GameManifest
{
    public const string Executable = "ZenreLio.exe";

    /// <summary>Largest accepted game file, 16 GiB.</summary>
    public const long MaxFileSize = 16L * 1024 * 1024 * 1024;

    private const int MaxFiles = 50_000;

    public string Version { get; }
    public IReadOnlyList<GameFile> Files { get; }
    public long TotalSize { get; }

    private GameManifest(string version, IReadOnlyList<GameFile> files)
    {
        Version = version;
        Files = files;
        // The sum cannot overflow: at most 50,000 files of at most 16 GiB is about 8.6e14, far
        // below long's limit.
        TotalSize = files.Sum(static file => file.Size);
    }

    /// <exception cref="LauncherException">The server's message does not describe a safe installation.</exception>
    public static GameManifest Parse(string json)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 8 });
            JsonElement root = document.RootElement;

            // The format must read as the integer 1, and product and executable must match
            // exactly, case included.
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("format", out JsonElement format) || !format.TryGetInt32(out int value) || value != 1
                || ReadString(root, "product") != "zenrelio"
                || ReadString(root, "executable") != Executable)
                throw Invalid();

            string version = ReadString(root, "version");
            if (!VersionPattern().IsMatch(version))
                throw Invalid();

            if (!root.TryGetProperty("files", out JsonElement entries) || entries.ValueKind != JsonValueKind.Array
                || entries.GetArrayLength() is 0 or > MaxFiles)
                throw Invalid();

            var files = new List<GameFile>();
            // Names and folders ignore case, as Windows does, so "Data/a.pak" and "data/A.pak"
            // count as a duplicate.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (JsonElement entry in entries.EnumerateArray())
            {
                string path = ReadString(entry, "path");
                string hash = ReadString(entry, "sha256");
                if (!IsSafePath(path) || !HashPattern().IsMatch(hash)
                    || !entry.TryGetProperty("size", out JsonElement sizeElement)
                    || !sizeElement.TryGetInt64(out long size)
                    || size is < 0 or > MaxFileSize
                    || !names.Add(path))
                    throw Invalid();

                // Each slash ends one folder prefix, so "a/b/c.pak" adds "a" and "a/b".
                for (int slash = path.IndexOf('/'); slash >= 0; slash = path.IndexOf('/', slash + 1))
                    folders.Add(path[..slash]);
                files.Add(new GameFile(path, size, hash));
            }

            // The executable must be listed, and no file may share its name with a folder.
            if (!names.Contains(Executable) || names.Overlaps(folders))
                throw Invalid();

            return new GameManifest(version, files);
        }
        catch (Exception error) when (error is JsonException or InvalidOperationException or FormatException)
        {
            // Only malformed JSON or a wrong element kind lands here; a LauncherException from the
            // checks passes through unchanged.
            throw Invalid();
        }
    }

    /// <summary>A relative file path that is safe on Windows: forward slashes, no traversal, no device names.</summary>
    public static bool IsSafePath(string path)
    {
        // Backslashes, colons, wildcards and control characters are refused, so a path can be
        // neither absolute nor a drive or stream reference.
        if (path.Length == 0 || path.Length > 400 || path.StartsWith('/') || path.EndsWith('/')
            || path.Any(static character => char.IsControl(character) || @"\:*?""<>|".Contains(character)))
            return false;

        string[] parts = path.Split('/');
        // Only the first segment is compared, so a file cannot take the place of the installer's
        // marker or staging folder at the top of the install.
        if (parts[0].Equals(GameInstaller.MarkerName, StringComparison.OrdinalIgnoreCase) ||
            parts[0].Equals(GameInstaller.StagingName, StringComparison.OrdinalIgnoreCase))
            return false;

        foreach (string part in parts)
        {
            // An empty segment comes from "a//b"; a trailing space or dot is refused because
            // Windows drops it from names.
            if (part.Length == 0 || part == "." || part == ".." || part.EndsWith(' ') || part.EndsWith('.')
                || ReservedName().IsMatch(part))
                return false;
        }

        return true;
    }

    private static string ReadString(JsonElement element, string property)
    {
        if (element.ValueKind != JsonValueKind.Object
            || !element.TryGetProperty(property, out JsonElement value)
            || value.ValueKind != JsonValueKind.String)
            throw Invalid();
        return value.GetString() ?? "";
    }

    private static LauncherException Invalid() => new("The game download information is invalid. Try again later.");

    [GeneratedRegex("^[0-9A-Za-z][0-9A-Za-z.+-]{0,63}$")]
    private static partial Regex VersionPattern();

    [GeneratedRegex("^[0-9a-f]{64}$")]
    private static partial Regex HashPattern();

    /// <summary>
    /// Matches device names with or without an extension, such as "nul" or "COM1.log", in any case.
    /// </summary>
    [GeneratedRegex("^(CON|PRN|AUX|NUL|COM[0-9¹²³]|LPT[0-9¹²³])(\\..*)?$", RegexOptions.IgnoreCase)]
    private static partial Regex ReservedName();
}

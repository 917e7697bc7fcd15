using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using static System.Environment;

namespace ZenreLio.Launcher;

/// <summary>
/// Settings that outlive program versions and therefore cannot live in any version's application folder.
/// The token is protected with user-scoped DPAPI, so another Windows account cannot read it; the other
/// settings remain available when it cannot be read.
/// </summary>
public sealed class LauncherSettings
{
    private const int MaxSettingsBytes = 64 * 1024;
    private readonly string path;
    private string? encryptedToken;

    public bool SoundVolumeChosen { get; private set; }

    public string InstallDirectory { get; private set; } = GameInstaller.DefaultDirectory;
    public bool AutoUpdate { get; private set; } = true;
    public bool SoundEnabled { get; private set; } = true;
    // A deliberately low default volume.
    public int SoundVolume { get; private set; } = SoundBank.DefaultVolume;

    /// <summary>The data directory of the program being run, so tests can substitute a temporary folder.</summary>
    public LauncherSettings(string? directory = null)
    {
        // The folder holds the settings file and comes from the installation's data directory,
        // which outlives each program folder.
        directory ??= InstallPaths.Current.DataDirectory;
        path = Path.Combine(directory, "settings.json");
        Load();
    }

    /// <summary>Returns null when no token is saved or this Windows account cannot read it.</summary>
    public string? ReadToken()
    {
        if (string.IsNullOrEmpty(encryptedToken)) return null;
        byte[]? bytes = null, protectedBytes = null;
        try
        {
            protectedBytes = Convert.FromBase64String(encryptedToken);
            bytes = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
            var token = new UTF8Encoding(false, true).GetString(bytes);
            // The decoded token must be 1 to 4096 characters with no control characters; anything
            // else is handled like unreadable protected data.
            if (token.Length is 0 or > 4096 || token.Any(char.IsControl)) throw new FormatException("Invalid saved token.");
            return token;
        }
        catch (Exception e) when (e is FormatException or CryptographicException or PlatformNotSupportedException or
            DecoderFallbackException)
        {
            // Unreadable copied or stale protected data should stop sending a token but not lose install settings.
            encryptedToken = null;
            // Saving clears the unreadable token from disk, so the failure is not repeated on
            // every later read; a failed save still returns null.
            try { Save(); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
            return null;
        }
        finally
        {
            // Both the plain and the protected bytes are zeroed on every path, including the
            // exception paths.
            if (bytes != null) CryptographicOperations.ZeroMemory(bytes);
            if (protectedBytes != null) CryptographicOperations.ZeroMemory(protectedBytes);
        }
    }

    public void SaveToken(string token)
    {
        // The plain UTF-8 bytes are zeroed after protection even when Protect or Save throws.
        var bytes = Encoding.UTF8.GetBytes(token);
        try { encryptedToken = Convert.ToBase64String(ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser)); Save(); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    public void ClearToken()
    {
        encryptedToken = null;
        Save();
    }

    public void SetInstallDirectory(string value)
    {
        InstallDirectory = value;
        Save();
    }

    public void SetAutoUpdate(bool value)
    {
        AutoUpdate = value;
        Save();
    }

    public void SetSound(bool enabled, int volume)
    {
        SoundEnabled = enabled;
        var next = Math.Clamp(volume, 0, 100);
        // The flag stays set once any different volume is chosen; setting the same value does not
        // set it.
        SoundVolumeChosen |= next != SoundVolume;
        SoundVolume = next;
        Save();
    }

    private void Load()
    {
        if (!File.Exists(path)) return;
        try
        {
            using var stream = File.OpenRead(path);
            // Files larger than 64 KiB are ignored and leave every setting at its default, so a
            // huge file is never read into memory.
            if (stream.Length > MaxSettingsBytes) return;

            var bytes = new byte[(int)stream.Length];
            stream.ReadExactly(bytes);
            using var document = JsonDocument.Parse(bytes);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return;

            // A stored directory that fails IsUsableDirectory is ignored and leaves the default in
            // place.
            if (root.TryGetProperty("installDirectory", out var value) && value.ValueKind == JsonValueKind.String
                && IsUsableDirectory(value.GetString()))
                InstallDirectory = value.GetString()!;
            // A flag is off only when it is stored as JSON false; a missing value or any other
            // kind keeps it on.
            AutoUpdate = !root.TryGetProperty("autoUpdate", out var auto) || auto.ValueKind != JsonValueKind.False;
            SoundEnabled = !root.TryGetProperty("soundEnabled", out var enabled) || enabled.ValueKind != JsonValueKind.False;
            var chosenVolume = 0;
            var savedVolume = root.TryGetProperty("soundVolume", out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out chosenVolume);
            // Settings written before this flag existed used the previous final default, so they still get
            // the quieter background music without overriding a value this copy explicitly saved.
            SoundVolumeChosen = root.TryGetProperty("soundVolumeChosen", out var chosen) ? chosen.ValueKind == JsonValueKind.True
                : savedVolume && chosenVolume != SoundBank.OldDefaultVolume;
            // An unchosen volume is always reset to the default, even when the file stores a number.
            SoundVolume = savedVolume && SoundVolumeChosen ? Math.Clamp(chosenVolume, 0, 100) : SoundBank.DefaultVolume;
            encryptedToken = root.TryGetProperty("encryptedToken", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString() : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            // Keep the app usable if an old implementation or disk problem leaves an unreadable file.
            InstallDirectory = GameInstaller.DefaultDirectory;
            AutoUpdate = true;
            SoundEnabled = true;
            SoundVolume = SoundBank.DefaultVolume;
            SoundVolumeChosen = false;
            encryptedToken = null;
        }
    }

    /// <summary>Rejects UNC and overlong paths because a settings file must not cause hidden network access.</summary>
    public static bool IsUsableDirectory(string? value) =>
        !string.IsNullOrWhiteSpace(value) && value.Length < 200 && Path.IsPathFullyQualified(value) &&
        !value.StartsWith("\\\\", StringComparison.Ordinal);

    private void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporary = path + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(
            new { installDirectory = InstallDirectory, autoUpdate = AutoUpdate, soundEnabled = SoundEnabled,
                soundVolume = SoundVolume, soundVolumeChosen = SoundVolumeChosen, encryptedToken }));
        // The file is written to .tmp first and moved into place, so a failed write never
        // truncates the existing settings.
        File.Move(temporary, path, true);
    }
}

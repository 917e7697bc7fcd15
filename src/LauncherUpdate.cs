/*
 * Checks for, downloads and installs newer builds of the launcher executable.
 * LauncherRelease.Parse turns a JSON release description into a version, a checksum and a size.
 * DownloadAsync fetches the one fixed URL, checks size and SHA-256 while streaming, and stages the
 * file plus a pending.json marker in the update folder. At a later startup ApplyPending checks the
 * staged file against the marker again, moves the running executable to a .old name, copies the
 * staged file into its place and starts it, and RemoveReplacedAsync then deletes the .old file. A
 * version whose install failed is written to failed.txt, and DownloadAsync skips that version.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ZenreLio.Launcher;

/// <summary>
/// A published launcher release: its version, SHA-256 checksum and size in bytes.
/// </summary>
public sealed record LauncherRelease(Version Version, string? Sha256, long Size)
{
    /// <summary>
    /// A release qualifies only with a valid checksum and a size from 1 byte up to MaxBytes, which
    /// is 536,870,912 bytes (512 MiB).
    /// </summary>
    public bool CanSelfUpdate => Sha256 is not null && Size is > 0 and <= LauncherUpdater.MaxBytes;

    /// <summary>
    /// Returns null when the text is not a JSON object or has no parsable string "version"; only
    /// malformed JSON is caught, as a JsonException.
    /// </summary>
    public static LauncherRelease? Parse(string json)
    {
        try
        {
            using var d = JsonDocument.Parse(json);
            var root = d.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("version", out var version) || version.ValueKind != JsonValueKind.String
                || !Version.TryParse(version.GetString(), out var parsed))
            {
                return null;
            }
            // The checksum is lower-cased so that it compares equal to Convert.ToHexStringLower
            // output.
            var hash = root.TryGetProperty("sha256", out var h) && h.ValueKind == JsonValueKind.String ? h.GetString()?.ToLowerInvariant() : null;
            // Any value that is not exactly 64 hex characters is dropped rather than rejected, so
            // the release still parses but CanSelfUpdate is false.
            if (hash?.Length != 64 || !hash.All(Uri.IsHexDigit))
            {
                hash = null;
            }
            // A missing size becomes 0, which likewise turns off self-update for that release.
            var size = root.TryGetProperty("size", out var s) && s.TryGetInt64(out var n) ? n : 0;
            return new LauncherRelease(parsed, hash, size);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}

public sealed class LauncherUpdater : IDisposable
{
    public const string DownloadUrl = "https://downloads.example/ZenreLioLauncher.exe";
    public const long MaxBytes = 512L * 1024 * 1024;
    public const string DisableVariable = "ZENRELIO_LAUNCHER_NO_SELF_UPDATE";
    const string StagedName = "ZenreLioLauncher.exe", PendingName = "pending.json", FailedName = "failed.txt";
    public const int RetryAttempts = 6;
    public static int RetryDelayMilliseconds { get; set; } = 400;
    readonly HttpClient client;
    readonly string folder;

    public LauncherUpdater(HttpMessageHandler? handler = null, string? folder = null)
    {
        this.folder = folder ?? DefaultFolder;
        // Redirects are not followed, so any 3xx answer reaches the status check in DownloadAsync
        // as a non-OK status and is refused. A handler passed in by the caller is used unchanged.
        handler ??= new SocketsHttpHandler { AllowAutoRedirect = false, ConnectTimeout = TimeSpan.FromSeconds(15) };
        client = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(15) };
    }

    public static string DefaultFolder => Path.Combine(InstallPaths.Current.DataDirectory, "update");
    /// <summary>Null if this copy may not replace itself: for example, the tests run via dotnet.exe.</summary>
    public static string? SelfPath => typeof(LauncherUpdater).Assembly.Location != ""
        || Environment.GetEnvironmentVariable(DisableVariable) == "1"
        || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("ZENRELIO_LAUNCHER_PREVIEW")) ? null : Environment.ProcessPath;

    string PendingPath => Path.Combine(folder, PendingName);
    string StagedPath => Path.Combine(folder, StagedName);

    /// <summary>
    /// Verifies a release at the fixed URL and caches the same bytes.
    /// </summary>
    public async Task<bool> DownloadAsync(LauncherRelease release, Version current, CancellationToken cancel = default)
    {
        // Gives up before any network access for a release that cannot self-update, one that is
        // not newer, or one already recorded as failed.
        if (!release.CanSelfUpdate || release.Version <= current || FailedBefore(folder, release))
        {
            return false;
        }
        // A staged file from an earlier run that still matches the marker is reused without
        // downloading again.
        if (ReadPending(PendingPath) == release && Matches(StagedPath, release))
        {
            return true;
        }
        var part = StagedPath + ".part";
        try
        {
            Directory.CreateDirectory(folder);
            // The marker is removed first, so an interrupted download never leaves a marker paired
            // with a partly replaced staged file.
            DeleteQuietly(PendingPath);
            using var request = new HttpRequestMessage(HttpMethod.Get, DownloadUrl);
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel);
            // A declared Content-Length must equal the release size. A response without one is
            // still bounded by the byte count in the loop.
            if (response.StatusCode != HttpStatusCode.OK || response.Content.Headers.ContentLength is { } n && n != release.Size)
            {
                return false;   // includes any redirect or relocation.
            }
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long total = 0;
            await using (var body = await response.Content.ReadAsStreamAsync(cancel))
            await using (var file = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                var buffer = new byte[81920];
                while (await body.ReadAsync(buffer, cancel) is > 0 and var read)
                {
                    total += read;
                    // Stops as soon as the body exceeds the expected size, so at most Size plus
                    // one 80 KiB buffer is ever written to the .part file.
                    if (total > release.Size)
                    {
                        return false;
                    }
                    hash.AppendData(buffer, 0, read);
                    await file.WriteAsync(buffer.AsMemory(0, read), cancel);
                }
            }
            // This check also catches a body that ended short of the expected size.
            if (total != release.Size || Convert.ToHexStringLower(hash.GetHashAndReset()) != release.Sha256)
            {
                return false;
            }
            // The marker is written only after the verified file is in its final place;
            // ApplyPending does nothing unless the marker is present.
            File.Move(part, StagedPath, overwrite: true);
            File.WriteAllText(PendingPath, JsonSerializer.Serialize(new {
                version = release.Version.ToString(), sha256 = release.Sha256, size = release.Size
            }));
            return true;
        }
        catch (Exception e) when (e is HttpRequestException or IOException or UnauthorizedAccessException or OperationCanceledException)
        {
            return false;
        }
        finally
        {
            // Runs on every exit path; after a successful move the .part file is already gone.
            DeleteQuietly(part);
        }
    }

    /// <summary>
    /// Applies a staged launcher at startup: the running copy is renamed aside, the
    /// verified download is copied in its place and started with the same arguments.
    /// </summary>
    public static bool ApplyPending(string? self, Version current, IReadOnlyList<string> arguments, string? folder = null,
        Func<ProcessStartInfo, bool>? start = null)
    {
        folder ??= DefaultFolder;
        var marker = Path.Combine(folder, PendingName);
        var staged = Path.Combine(folder, StagedName);
        if (self is null || !File.Exists(marker))
        {
            return false;
        }
        var release = ReadPending(marker);
        try
        {
            // The staged file is hashed again at startup, because it may have changed since the
            // download.
            if (release is null || release.Version <= current || !Matches(staged, release))
            {
                return false;
            }
            var old = self + ".old";
            DeleteQuietly(old);
            // Moving the running file aside frees its path for the copy; the move is retried for
            // up to about two seconds.
            if (!Retry(() => { File.Move(self, old); return true; }))
            {
                throw new IOException("The running launcher cannot be renamed.");
            }
            try
            {
                // Each attempt copies the file and then hashes the result, so a copy that differs
                // counts as a failure and is tried again.
                if (!Retry(() => { File.Copy(staged, self, overwrite: true); return Matches(self, release); }))
                {
                    throw new IOException("The copied launcher differs from the checked download.");
                }
            }
            catch
            {
                // Restores the original executable, then rethrows so that the outer handler
                // records the failure.
                Retry(() => { DeleteQuietly(self); File.Move(old, self); return true; });
                throw;
            }
        }
        catch (Exception)
        {
            if (release is not null)
            {
                // Recording the version makes FailedBefore stop DownloadAsync from fetching this
                // release again.
                MarkFailed(folder, release);
            }
            return false;
        }
        finally
        {
            // The marker and the staged file are removed after every attempt, whether it succeeded
            // or failed, so an update is tried at most once per download.
            DeleteQuietly(marker);
            DeleteQuietly(staged);
        }

        // ArgumentList passes each argument separately, so the new process sees the same values
        // without re-quoting them.
        var startInfo = new ProcessStartInfo(self) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(self) ?? "" };
        foreach (var a in arguments)
        {
            startInfo.ArgumentList.Add(a);
        }
        try
        {
            // A caller-supplied delegate can take the place of Process.Start. The method returns
            // true only if the new process was started.
            return (start ?? (si => Process.Start(si) is not null))(startInfo);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Runs the action up to six times until it returns true. IO and access errors count as failed
    /// attempts, and any other exception propagates at once.
    /// </summary>
    public static bool Retry(Func<bool> action)
    {
        for (var i = 1; i <= RetryAttempts; i++)
        {
            try
            {
                if (action())
                {
                    return true;
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) {}
            // There is no pause after the last attempt, so the longest wait is 5 × 400 ms = 2
            // seconds with the default delay.
            if (i < RetryAttempts)
            {
                Thread.Sleep(RetryDelayMilliseconds);
            }
        }
        return false;
    }

    /// <summary>Removes a successfully replaced self from a previous run, with bounded retries.</summary>
    public static async Task RemoveReplacedAsync(string? self)
    {
        if (self is null)
        {
            return;
        }
        var old = self + ".old";
        // Makes up to 20 tries, 500 ms apart, and stops early once the file no longer exists.
        for (var attempt = 0; attempt < 20 && File.Exists(old); attempt++)
        {
            if (DeleteQuietly(old))
            {
                return;
            }
            await Task.Delay(500);
        }
    }

    static LauncherRelease? ReadPending(string path)
    {
        try
        {
            // Marker files of 4096 bytes or more are ignored without being read.
            return File.Exists(path) && new FileInfo(path).Length < 4096 ? LauncherRelease.Parse(File.ReadAllText(path)) : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    static bool Matches(string path, LauncherRelease release)
    {
        try
        {
            var info = new FileInfo(path);
            if (!release.CanSelfUpdate || !info.Exists || info.Length != release.Size)
            {
                return false;
            }
            using var stream = info.OpenRead();
            return Convert.ToHexStringLower(SHA256.HashData(stream)) == release.Sha256;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    static bool FailedBefore(string folder, LauncherRelease release)
    {
        try
        {
            var path = Path.Combine(folder, FailedName);
            // Only one failed version is remembered, so a newer release is tried even after an
            // older one failed.
            return File.Exists(path) && File.ReadAllText(path).Trim() == release.Version.ToString();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    static void MarkFailed(string folder, LauncherRelease release)
    {
        try
        {
            Directory.CreateDirectory(folder);
            // Overwrites any earlier entry with this version.
            File.WriteAllText(Path.Combine(folder, FailedName), release.Version.ToString());
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) {}
    }

    static bool DeleteQuietly(string path)
    {
        try
        {
            // Deleting a file that does not exist does not throw, so the method also returns true
            // in that case.
            File.Delete(path);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    public void Dispose() => client.Dispose();
}

using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32;

namespace ZenreLio.Launcher;

/// <summary>
/// The game on disk. A folder holds an install once its marker is there: the manifest text it was
/// installed from, written last, so a half-finished install never counts as one. Downloads are
/// staged and checked in a folder of their own and only moved in once all of them are whole.
/// </summary>
public sealed class GameInstaller : IDisposable
{
    public const string ContentUrl = "https://downloads.example/zenrelio/";
    public const string CurrentBuild = "current", StagingBuild = "staging";
    public const string MarkerName = "zenrelio-install.json";
    public const string StagingName = ".zenrelio-update";

    /// <summary>A marker or manifest larger than this is not read; 50,000 files fit well within it.</summary>
    private const int MaxMarkerBytes = 16 * 1024 * 1024;

    /// <summary>A copied run this short between two fetched ones is fetched too, saving a request.</summary>
    private const long JoinGap = 64 * 1024;

    /// <summary>Tries per file before a broken transfer or a failed check ends the download.</summary>
    private const int Attempts = 3;

    private readonly HttpClient client;

    public GameInstaller(HttpMessageHandler? handler = null)
    {
        // Redirects are off, so every byte comes from ContentUrl. The timeout covers each
        // request until its headers arrive; bodies stream for as long as they take.
        handler ??= new SocketsHttpHandler { AllowAutoRedirect = false, ConnectTimeout = TimeSpan.FromSeconds(15) };
        client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30), MaxResponseContentBufferSize = MaxMarkerBytes };
    }

    public static string DefaultDirectory => InstallPaths.Current.GameDirectory;

    public static bool HasInstall(string folder) => File.Exists(Path.Combine(folder, MarkerName));

    /// <summary>The manifest the folder was installed from, or null when there is none that can be read.</summary>
    public static GameManifest? Installed(string folder)
    {
        try
        {
            var marker = new FileInfo(Path.Combine(folder, MarkerName));
            return marker.Exists && marker.Length <= MaxMarkerBytes ? GameManifest.Parse(File.ReadAllText(marker.FullName)) : null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or LauncherException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>The bytes of the installed files that are there, 0 without an install.</summary>
    public static long InstalledBytes(string folder)
    {
        long total = 0;
        foreach (var file in Installed(folder)?.Files ?? [])
        {
            var info = new FileInfo(PathOf(folder, file));
            if (info.Exists) total += info.Length;
        }
        return total;
    }

    public static bool IsGameRunning(string folder)
    {
        var executable = Path.Combine(folder, GameManifest.Executable);
        foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(GameManifest.Executable)))
        using (process)
        {
            // The launcher shares the name, so only a process started from this folder counts.
            try
            {
                if (process.MainModule?.FileName is { } path && Installation.SamePath(path, executable))
                    return true;
            }
            catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException) { }
        }
        return false;
    }

    /// <summary>
    /// Removes the game. <paramref name="whole"/> deletes the folder with everything in it; otherwise
    /// only what the install put there goes, and the folders it leaves empty.
    /// </summary>
    /// <exception cref="LauncherException">The game is running.</exception>
    public static void RemoveInstall(string folder, bool whole)
    {
        if (!Directory.Exists(folder))
            return;
        if (IsGameRunning(folder))
            throw new LauncherException("Close the game, then try again.");
        if (whole)
        {
            // A linked folder is deleted as a link, so nothing it points at is removed.
            Directory.Delete(folder, !File.GetAttributes(folder).HasFlag(FileAttributes.ReparsePoint));
            return;
        }

        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        foreach (var file in Installed(folder)?.Files ?? [])
        {
            var path = PathOf(root, file);
            // A folder emptied for an earlier file may be gone already.
            if (File.Exists(path))
                File.Delete(path);
            GameMover.RemoveEmptyFolders(root, Path.GetDirectoryName(path));
        }
        File.Delete(Path.Combine(root, MarkerName));
        if (Directory.Exists(Path.Combine(root, StagingName)))
            Directory.Delete(Path.Combine(root, StagingName), true);
        if (!Directory.EnumerateFileSystemEntries(root).Any())
            Directory.Delete(root);
    }

    /// <summary>Where the game keeps its PlayerPrefs: the company and product of its app.info, or null.</summary>
    public static (string Company, string Product)? ReadPlayerPrefsKey(string folder)
    {
        try
        {
            var info = Path.Combine(folder, "ZenreLio_Data", "app.info");
            if (!File.Exists(info) || new FileInfo(info).Length > 4096)
                return null;
            var lines = File.ReadAllLines(info).Select(line => line.Trim()).ToArray();
            // Each name becomes one registry key, so a separator or an empty name is refused.
            return lines.Length >= 2 && lines[..2].All(name => name.Length > 0 && !name.Contains('\\') && !name.Any(char.IsControl))
                ? (lines[0], lines[1])
                : null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public static void RemovePlayerPrefs(string company, string product) =>
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\" + company + @"\" + product, false);

    /// <summary>The manifest of a build: <see cref="CurrentBuild"/> or <see cref="StagingBuild"/>.</summary>
    public async Task<GameManifest> GetManifestAsync(string build, CancellationToken cancel = default)
    {
        if (build is not (CurrentBuild or StagingBuild))
            throw new LauncherException("That game build is not available.");
        try
        {
            using var response = await client.GetAsync(ContentUrl + build + "/manifest.json", cancel);
            if (response.StatusCode != HttpStatusCode.OK)
                throw Unavailable();
            return GameManifest.Parse(await response.Content.ReadAsStringAsync(cancel));
        }
        catch (Exception error) when (IsBroken(error, cancel))
        {
            throw Unavailable();
        }
    }

    /// <summary>
    /// Brings the folder to the manifest: installs it, updates it, or with <paramref name="repair"/>
    /// checks every file first. A cancel is a pause: what is staged and checked stays for the next run.
    /// </summary>
    /// <exception cref="LauncherException">The game stays as it was.</exception>
    /// <exception cref="OperationCanceledException">Paused.</exception>
    public Task InstallAsync(string folder, GameManifest manifest, bool repair, IProgress<InstallProgress> progress, CancellationToken cancel = default)
        => Task.Run(async () =>
        {
            if (IsGameRunning(folder))
                throw new LauncherException("Close the game, then try again.");
            var old = Installed(folder);
            var staging = Path.Combine(folder, StagingName);
            var report = new Reporter(progress);
            try
            {
                Directory.CreateDirectory(staging);

                // Checking: what the folder lacks. A repair hashes every file; otherwise a file the
                // old marker lists with the same checksum and size is taken as it is.
                var had = (old?.Files ?? []).ToDictionary(file => file.Path, StringComparer.OrdinalIgnoreCase);
                var wanted = new List<GameFile>();
                long checkedBytes = 0;
                foreach (var file in manifest.Files)
                {
                    cancel.ThrowIfCancellationRequested();
                    var path = PathOf(folder, file);
                    var info = new FileInfo(path);
                    bool present = repair
                        ? info.Exists && info.Length == file.Size && await HashAsync(path, cancel) == file.Sha256
                        : had.TryGetValue(file.Path, out var before) && before.Sha256 == file.Sha256 && info.Exists && info.Length == file.Size;
                    if (!present)
                        wanted.Add(file);
                    checkedBytes += file.Size;
                    report.Show(new(InstallStage.Checking, checkedBytes, manifest.TotalSize, 0));
                }

                // Comparing: a big file with an index keeps the chunks its old copy already holds.
                var jobs = new List<(GameFile File, PatchPlan? Plan)>();
                var shas = new HashSet<string>();
                long compared = 0, comparing = wanted.Sum(file => file.Size), fetchTotal = 0;
                foreach (var file in wanted)
                {
                    // Staged by an earlier run, or the same content as another file: there already.
                    if (shas.Add(file.Sha256) && !File.Exists(Path.Combine(staging, file.Sha256)))
                    {
                        var index = file.Size >= ChunkIndex.MinimumFileSize ? await GetIndexAsync(file, cancel) : null;
                        PatchPlan? plan = null;
                        if (index is not null)
                        {
                            var oldCopy = PathOf(folder, file);
                            List<Chunk> have = [];
                            if (File.Exists(oldCopy))
                            {
                                await using var input = new FileStream(oldCopy, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16, FileOptions.SequentialScan);
                                have = await ChunkIndex.CutAsync(input, index.Average, null, cancel);
                            }
                            plan = PatchPlan.Create(index, have, oldCopy, JoinGap);
                        }
                        jobs.Add((file, plan));
                        fetchTotal += plan?.FetchBytes ?? file.Size;
                    }
                    compared += file.Size;
                    report.Show(new(InstallStage.Comparing, compared, comparing, 0));
                }

                // Downloading: every file is staged under its checksum, so a resume finds it.
                report.Start(fetchTotal);
                foreach (var (file, plan) in jobs)
                    await StageAsync(staging, file, plan, report, cancel);

                // Installing: from here on the game changes, so a pause waits for the end.
                report.Show(new(InstallStage.Installing, 0, 1, 0));
                // Dropped files go first: a path that turns from a file into a folder, or back, is free then.
                var kept = manifest.Files.Select(file => file.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
                var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
                foreach (var gone in (old?.Files ?? []).Where(file => !kept.Contains(file.Path)))
                {
                    var path = PathOf(root, gone);
                    if (File.Exists(path))
                        File.Delete(path);
                    GameMover.RemoveEmptyFolders(root, Path.GetDirectoryName(path));
                }
                foreach (var group in wanted.GroupBy(file => file.Sha256))
                {
                    var staged = Path.Combine(staging, group.Key);
                    var targets = group.Select(file => PathOf(folder, file)).ToList();
                    foreach (var target in targets)
                        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    // One staged copy serves every file with that content: copied to all but the last.
                    foreach (var target in targets.SkipLast(1))
                        File.Copy(staged, target, true);
                    File.Move(staged, targets[^1], true);
                }
                WriteMarker(folder, manifest);
                Directory.Delete(staging, true);
                report.Show(new(InstallStage.Installing, 1, 1, 0));
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException && !IsBroken(error, cancel))
            {
                throw new LauncherException("The game files could not be written. Check the game folder and free space, then try again.");
            }
        }, cancel);

    public void Dispose() => client.Dispose();

    /// <summary>Writes one file into the staging folder and names it by its checksum once it is whole and checked.</summary>
    private async Task StageAsync(string staging, GameFile file, PatchPlan? plan, Reporter report, CancellationToken cancel)
    {
        var staged = Path.Combine(staging, file.Sha256);
        var broken = false;
        for (var attempt = 1; attempt <= Attempts; attempt++)
        {
            try
            {
                // A second try fetches what the first copied, in case the old file changed meanwhile.
                broken = false;
                if (plan is null
                    ? await FetchWholeAsync(file, staged + ".part", report, cancel)
                    : await PatchAsync(file, plan, staged + ".part", attempt > 1, report, cancel))
                {
                    File.Move(staged + ".part", staged, true);
                    return;
                }
            }
            catch (Exception error) when (IsBroken(error, cancel))
            {
                // A broken transfer keeps what arrived and checked out; the next try goes on from there.
                broken = true;
            }
        }
        throw broken ? Unavailable() : new LauncherException("A game file could not be downloaded intact. Try again later.");
    }

    /// <summary>Builds a file from its patch plan: copied runs from the old file, the rest fetched, every byte through the index.</summary>
    private async Task<bool> PatchAsync(GameFile file, PatchPlan plan, string part, bool fetchAll, Reporter report, CancellationToken cancel)
    {
        using var verifier = new ChunkVerifier(plan.Index);
        await using var output = new FileStream(part, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1 << 16, true);
        // What an earlier run staged is checked again; its whole, matching chunks stay.
        var buffer = new byte[1 << 16];
        int read;
        while ((read = await output.ReadAsync(buffer, cancel)) > 0 && verifier.Append(buffer.AsSpan(0, read))) { }
        verifier.Rewind();
        output.SetLength(verifier.Verified);
        output.Position = verifier.Verified;
        report.Skip(plan.Parts.Where(piece => piece.Fetch).Sum(piece => Math.Clamp(verifier.Verified - piece.Offset, 0, piece.Length)));

        async ValueTask<bool> Write(ReadOnlyMemory<byte> bytes)
        {
            await output.WriteAsync(bytes, cancel);
            return verifier.Append(bytes.Span);
        }

        foreach (var piece in plan.Parts)
        {
            var start = Math.Max(piece.Offset, verifier.Verified);
            var length = piece.Offset + piece.Length - start;
            if (length <= 0)
                continue;
            var done = piece.Fetch || fetchAll
                ? await FetchAsync(file, start, length, Write, report, cancel)
                : await CopyAsync(plan.Old, piece.Source + start - piece.Offset, length, Write, cancel);
            if (!done)
                return false;
        }
        return verifier.Verified == file.Size && verifier.FileHash() == file.Sha256;
    }

    /// <summary>Fetches a file without an index, going on from what an earlier run fetched; its checksum decides.</summary>
    private async Task<bool> FetchWholeAsync(GameFile file, string part, Reporter report, CancellationToken cancel)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        bool done;
        await using (var output = new FileStream(part, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1 << 16, true))
        {
            var buffer = new byte[1 << 16];
            int read;
            while ((read = await output.ReadAsync(buffer, cancel)) > 0)
                hash.AppendData(buffer, 0, read);
            report.Skip(Math.Min(output.Length, file.Size));
            done = output.Length <= file.Size && await FetchAsync(file, output.Length, file.Size - output.Length, async bytes =>
            {
                await output.WriteAsync(bytes, cancel);
                hash.AppendData(bytes.Span);
                return true;
            }, report, cancel);
        }
        if (done && Convert.ToHexStringLower(hash.GetHashAndReset()) == file.Sha256)
            return true;
        // Bytes that fail the checksum cannot be told apart, so the next try starts over.
        if (done || new FileInfo(part).Length > file.Size)
            File.Delete(part);
        return false;
    }

    /// <summary>Streams a range of a file from the server into <paramref name="write"/>; false when the server does not serve it.</summary>
    private async Task<bool> FetchAsync(GameFile file, long start, long length, Func<ReadOnlyMemory<byte>, ValueTask<bool>> write, Reporter report, CancellationToken cancel)
    {
        if (length == 0)
            return true;
        using var request = new HttpRequestMessage(HttpMethod.Get, ContentUrl + "files/" + file.Sha256);
        var whole = start == 0 && length == file.Size;
        if (!whole)
            request.Headers.Range = new RangeHeaderValue(start, start + length - 1);
        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel);
        if (whole ? response.StatusCode != HttpStatusCode.OK
            : response.StatusCode != HttpStatusCode.PartialContent || response.Content.Headers.ContentRange?.From != start)
            return false;
        await using var body = await response.Content.ReadAsStreamAsync(cancel);
        var buffer = new byte[1 << 16];
        for (var left = length; left > 0;)
        {
            var read = await body.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, left)), cancel);
            if (read == 0)
                throw new HttpIOException(HttpRequestError.ResponseEnded);
            left -= read;
            report.Fetched(read);
            if (!await write(buffer.AsMemory(0, read)))
                return false;
        }
        return true;
    }

    private static async Task<bool> CopyAsync(string old, long offset, long length, Func<ReadOnlyMemory<byte>, ValueTask<bool>> write, CancellationToken cancel)
    {
        await using var input = new FileStream(old, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16, true);
        input.Position = offset;
        var buffer = new byte[1 << 16];
        for (var left = length; left > 0;)
        {
            var read = await input.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, left)), cancel);
            if (read == 0 || !await write(buffer.AsMemory(0, read)))
                return false;
            left -= read;
        }
        return true;
    }

    /// <summary>The chunk index of a big file, or null when the server has none and the file is fetched whole.</summary>
    private async Task<ChunkIndex?> GetIndexAsync(GameFile file, CancellationToken cancel)
    {
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                using var response = await client.GetAsync(ContentUrl + "files/" + file.Sha256 + ".chunks", cancel);
                if (response.StatusCode != HttpStatusCode.OK)
                    return null;
                return ChunkIndex.Parse(await response.Content.ReadAsByteArrayAsync(cancel), file);
            }
            catch (InvalidDataException)
            {
                return null;
            }
            catch (Exception error) when (IsBroken(error, cancel) && attempt < Attempts) { }
            catch (Exception error) when (IsBroken(error, cancel))
            {
                throw Unavailable();
            }
        }
    }

    private static async Task<string> HashAsync(string path, CancellationToken cancel)
    {
        await using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16, FileOptions.SequentialScan | FileOptions.Asynchronous);
        return Convert.ToHexStringLower(await SHA256.HashDataAsync(input, cancel));
    }

    /// <summary>Writes the marker through a temporary file, so it is either whole or absent.</summary>
    private static void WriteMarker(string folder, GameManifest manifest)
    {
        var marker = Path.Combine(folder, MarkerName);
        File.WriteAllText(marker + ".tmp", JsonSerializer.Serialize(new
        {
            format = 1,
            product = "zenrelio",
            executable = GameManifest.Executable,
            version = manifest.Version,
            files = manifest.Files.Select(file => new { path = file.Path, size = file.Size, sha256 = file.Sha256 }),
        }));
        File.Move(marker + ".tmp", marker, true);
    }

    /// <summary>A failed or timed-out transfer, told apart from the player's own pause.</summary>
    private static bool IsBroken(Exception error, CancellationToken cancel) =>
        error is HttpRequestException or HttpIOException || error is OperationCanceledException && !cancel.IsCancellationRequested;

    private static LauncherException Unavailable() => new("The game download is unavailable. Check your connection, then try again.");

    /// <summary>Turns byte counts into progress, at most ten times a second.</summary>
    private sealed class Reporter(IProgress<InstallProgress> progress)
    {
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private TimeSpan shown = TimeSpan.FromSeconds(-1);
        private long done, total, network;
        private TimeSpan started;

        public void Show(InstallProgress value)
        {
            // The end of a stage always shows, so a bar never stops short.
            if (value.Done < value.Total && clock.Elapsed - shown < TimeSpan.FromMilliseconds(100))
                return;
            shown = clock.Elapsed;
            progress.Report(value);
        }

        public void Start(long bytes)
        {
            total = bytes;
            started = clock.Elapsed;
            Show(new(InstallStage.Downloading, 0, total, 0));
        }

        /// <summary>Bytes an earlier run fetched count as done but not toward the speed.</summary>
        public void Skip(long bytes) => Count(bytes, 0);

        public void Fetched(long bytes) => Count(bytes, bytes);

        private void Count(long bytes, long fetched)
        {
            done += bytes;
            network += fetched;
            var seconds = (clock.Elapsed - started).TotalSeconds;
            Show(new(InstallStage.Downloading, done, total, seconds >= 1 ? network / seconds : 0));
        }
    }

    /// <summary>A manifest path under the folder; the manifest has already refused anything that could leave it.</summary>
    private static string PathOf(string folder, GameFile file) =>
        Path.Combine([folder, .. file.Path.Split('/')]);
}

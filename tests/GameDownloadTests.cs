/*
 * A fake download server and the GameInstaller tests that run against it. ContentServer stores
 * files under their SHA-256, builds a chunk index for large files and keeps a manifest per build;
 * Answer routes each request to a manifest, an index or a whole or ranged file body. Run ties a
 * temporary game folder, a server and an installer wired to Server.Answer together for one test.
 * Sent counts the game-file bytes served, so the tests can bound how much an install, update,
 * repair or resumed download fetched, while Damage and Body let a test corrupt or interrupt what
 * is sent.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;

namespace ZenreLio.Launcher.Tests;

/// <summary>A download server built from bytes the test makes: manifests, whole files, ranges and chunk indexes.</summary>
sealed class ContentServer
{
    /// <summary>
    /// Request paths are sliced after this root, so every URI the installer asks for must start
    /// with it.
    /// </summary>
    const string Root = GameInstaller.ContentUrl;
    readonly Dictionary<string, byte[]> files = [];
    readonly Dictionary<string, byte[]> indexes = [];
    readonly Dictionary<string, string> manifests = [];

    /// <summary>Bytes of game files sent, whole or in ranges.</summary>
    public long Sent { get; private set; }

    /// <summary>Changes what is sent of a file, as a broken server or line would.</summary>
    public Func<byte[], byte[]> Damage { get; set; } = bytes => bytes;

    /// <summary>How a body is streamed, so a test can stop the client part way.</summary>
    public Func<byte[], Stream> Body { get; set; } = bytes => new MemoryStream(bytes);

    /// <summary>
    /// Files are keyed by their hash, so equal content shares one entry; publishing a build again
    /// replaces its manifest while the older files stay reachable.
    /// </summary>
    public GameManifest Publish(string build, string version, params (string Path, byte[] Bytes)[] content)
    {
        foreach (var (_, bytes) in content)
        {
            var sha = Game.Sha(bytes);
            files[sha] = bytes;
            // Smaller files get no index and can only be fetched whole.
            if (bytes.Length >= ChunkIndex.MinimumFileSize)
                indexes[sha] = Index(bytes);
        }
        manifests[build] = Game.Manifest(version, content);
        return GameManifest.Parse(manifests[build]);
    }

    public HttpResponseMessage Answer(HttpRequestMessage request)
    {
        var path = request.RequestUri!.ToString()[Root.Length..];
        // A manifest is served at "<build>/manifest.json", the build being the first path segment.
        if (path.EndsWith("/manifest.json") && manifests.TryGetValue(path.Split('/')[0], out var manifest))
            return StubHandler.Json(manifest);
        // An index is served at files/<sha>.chunks and is checked before plain files, whose paths
        // share the same prefix.
        if (path.EndsWith(".chunks") && indexes.TryGetValue(path["files/".Length..^".chunks".Length], out var index))
            return new(HttpStatusCode.OK) { Content = new ByteArrayContent(index) };
        if (!path.StartsWith("files/") || !files.TryGetValue(path["files/".Length..], out var file))
            return new(HttpStatusCode.NotFound);

        // Single throws when a request holds several ranges, so the installer must ask for at most
        // one range at a time.
        var range = request.Headers.Range?.Ranges.Single();
        var from = range?.From ?? 0;
        // An open range runs to the end: "bytes=100-" on a 1,300,000-byte file serves bytes 100
        // through 1,299,999.
        var to = range?.To ?? file.Length - 1;
        // Damage works on the requested slice, so altering byte 0 alters the first byte of every
        // body, ranged or whole.
        var body = Damage(file[(int)from..(int)(to + 1)]);
        // Only file bodies are counted, after damage; manifests and chunk indexes add nothing to
        // Sent.
        Sent += body.Length;
        var response = new HttpResponseMessage(range is null ? HttpStatusCode.OK : HttpStatusCode.PartialContent) { Content = new StreamContent(Body(body)) };
        if (range is not null)
            response.Content.Headers.ContentRange = new ContentRangeHeaderValue(from, to, file.Length);
        return response;
    }

    /// <summary>A chunk index in the server's format, cut by the launcher's own cutter.</summary>
    public static byte[] Index(byte[] bytes)
    {
        // The header also stores average / 4 and average * 4, so for 4096 the largest chunk is 16
        // KiB, the unit the tests' byte bounds are built from.
        const int average = 4096;
        // Cutting with the launcher's own cutter makes the server's chunk edges fall where the
        // client's own cut of the same bytes falls.
        var chunks = ChunkIndex.CutAsync(new MemoryStream(bytes), average, null, default).GetAwaiter().GetResult();
        // Layout: "ELC1", average at 4, average / 4 at 8, average * 4 at 12, file size at 16,
        // SHA-256 at 24 to 56, chunk count at 56, then 20 bytes per chunk, a 4-byte length and a
        // 16-byte hash.
        var data = new byte[60 + chunks.Count * 20];
        "ELC1"u8.CopyTo(data);
        BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(4), average);
        BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(8), average / 4);
        BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(12), average * 4);
        BinaryPrimitives.WriteInt64LittleEndian(data.AsSpan(16), bytes.Length);
        SHA256.HashData(bytes).CopyTo(data, 24);
        BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(56), chunks.Count);
        for (var i = 0; i < chunks.Count; i++)
        {
            BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(60 + i * 20), chunks[i].Length);
            BinaryPrimitives.WriteUInt128LittleEndian(data.AsSpan(64 + i * 20), chunks[i].Hash);
        }
        return data;
    }
}

public class GameDownloadTests
{
    static readonly byte[] Exe = Encoding.UTF8.GetBytes("the game");
    static readonly byte[] Big = RandomNumberGenerator.GetBytes(1_300_000);

    /// <summary>
    /// XORs each byte in [at, at + count) of a copy with a nonzero constant, so every byte in that
    /// span differs.
    /// </summary>
    static byte[] Changed(byte[] bytes, int at, int count)
    {
        var copy = (byte[])bytes.Clone();
        for (var i = at; i < at + count; i++) copy[i] ^= 0x5A;
        return copy;
    }

    /// <summary>
    /// Dispose closes the installer before deleting the folder it wrote into.
    /// </summary>
    sealed class Run : IDisposable
    {
        public readonly TempFolder Folder = new();
        public readonly ContentServer Server = new();
        public readonly GameInstaller Installer;
        public readonly List<InstallProgress> Steps = [];
        public string Game => Folder.Path;

        public Run() => Installer = new GameInstaller(new StubHandler(Server.Answer));

        public Task InstallAsync(GameManifest manifest, bool repair = false, CancellationToken cancel = default) =>
            Installer.InstallAsync(Game, manifest, repair, new Recorder(Steps.Add), cancel);

        public void Dispose()
        {
            Installer.Dispose();
            Folder.Dispose();
        }
    }

    /// <summary>
    /// Stops a body at pauseAt and then cancels pause, so the installer is cut off with half a file
    /// on disk.
    /// </summary>
    sealed class PausingStream(byte[] bytes, int pauseAt, CancellationTokenSource pause) : MemoryStream(bytes)
    {
        public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancel = default)
        {
            if (Position >= pauseAt)
                pause.Cancel();
            // Each read is capped at the bytes left before pauseAt, at least 1: with pauseAt
            // 650,000 and Position 600,000, a read of 81,920 returns 50,000, and once at 650,000
            // the next read cancels the token.
            return base.ReadAsync(buffer[..(int)Math.Min(buffer.Length, Math.Max(1, pauseAt - Position))], cancel);
        }
    }

    /// <summary>
    /// Reports synchronously on the caller's thread, so Steps is complete when InstallAsync
    /// returns.
    /// </summary>
    sealed class Recorder(Action<InstallProgress> report) : IProgress<InstallProgress>
    {
        public void Report(InstallProgress value) => report(value);
    }

    [Fact]
    public async Task AFreshInstallDownloadsEveryFileAndWritesTheMarkerLast()
    {
        using var run = new Run();
        run.Server.Publish(GameInstaller.CurrentBuild, "1.0", (GameManifest.Executable, Exe), ("data/big.pak", Big), ("data/maps/a.map", [1, 2, 3]));

        var manifest = await run.Installer.GetManifestAsync(GameInstaller.CurrentBuild);
        await run.InstallAsync(manifest);

        Assert.Equal(Big, File.ReadAllBytes(Path.Combine(run.Game, "data/big.pak")));
        Assert.Equal([1, 2, 3], File.ReadAllBytes(Path.Combine(run.Game, "data/maps/a.map")));
        Assert.Equal("1.0", GameInstaller.Installed(run.Game)!.Version);
        Assert.False(Directory.Exists(Path.Combine(run.Game, GameInstaller.StagingName)));
        // On a fresh install every byte is fetched exactly once, so Sent equals the manifest's
        // total size.
        Assert.Equal(manifest.TotalSize, run.Server.Sent);
        Assert.Contains(run.Steps, step => step is { Stage: InstallStage.Downloading } && step.Done == step.Total && step.Total == manifest.TotalSize);
        // The install stage must come last in the reported progress.
        Assert.Equal(InstallStage.Installing, run.Steps[^1].Stage);
    }

    [Fact]
    public async Task AnUpdateFetchesOnlyTheChangedChunksAndDropsRemovedFiles()
    {
        using var run = new Run();
        // "data/sound" is a file here and becomes a folder in the update, so the old file must be
        // removed before the new one is written.
        var old = run.Server.Publish(GameInstaller.CurrentBuild, "1.0", (GameManifest.Executable, Exe), ("data/big.pak", Big), ("data/old.pak", [9]), ("data/sound", [9]));
        await run.InstallAsync(old);
        var sentBefore = run.Server.Sent;

        // Flips 100 bytes at 600,000, touching only the chunks around that spot.
        var big2 = Changed(Big, 600_000, 100);
        var update = run.Server.Publish(GameInstaller.CurrentBuild, "1.1", (GameManifest.Executable, Exe), ("data/big.pak", big2), ("data/new.pak", [7, 7]), ("data/sound/bank1", [7, 7]));
        await run.InstallAsync(update);

        Assert.Equal(big2, File.ReadAllBytes(Path.Combine(run.Game, "data/big.pak")));
        Assert.False(File.Exists(Path.Combine(run.Game, "data/old.pak")));
        Assert.Equal([7, 7], File.ReadAllBytes(Path.Combine(run.Game, "data/new.pak")));
        // The dropped file "data/sound" makes way for the folder of the same name.
        Assert.Equal([7, 7], File.ReadAllBytes(Path.Combine(run.Game, "data/sound/bank1")));
        Assert.Equal("1.1", GameInstaller.Installed(run.Game)!.Version);
        // Only the chunks around the change travel: at most a few of 16 KiB, never the whole file.
        var sent = run.Server.Sent - sentBefore;
        // The upper bound allows three 16 KiB chunks plus two bytes, far below the 1,300,000-byte
        // file.
        Assert.InRange(sent, 100, 3 * 16 * 1024 + 2);
    }

    [Fact]
    public async Task RepairFetchesOnlyWhatNoLongerMatches()
    {
        using var run = new Run();
        var manifest = run.Server.Publish(GameInstaller.CurrentBuild, "1.0", (GameManifest.Executable, Exe), ("data/big.pak", Big));
        await run.InstallAsync(manifest);
        var big = Path.Combine(run.Game, "data/big.pak");
        // The installed file is damaged in 10 bytes at offset 1,000 while the marker stays
        // unchanged, so only hashing can find it.
        File.WriteAllBytes(big, Changed(Big, 1_000, 10));
        var sentBefore = run.Server.Sent;

        await run.InstallAsync(manifest, repair: true);

        Assert.Equal(Big, File.ReadAllBytes(big));
        Assert.InRange(run.Server.Sent - sentBefore, 10, 3 * 16 * 1024);
        // Checking must reach the total size, so a repair hashes the whole install.
        Assert.Contains(run.Steps, step => step.Stage == InstallStage.Checking && step.Done == manifest.TotalSize);
    }

    [Fact]
    public async Task APausedDownloadResumesWithoutFetchingWhatItHas()
    {
        using var run = new Run();
        var manifest = run.Server.Publish(GameInstaller.CurrentBuild, "1.0", (GameManifest.Executable, Exe), ("data/big.pak", Big));
        using var pause = new CancellationTokenSource();
        // The pause comes once half of the big file has arrived.
        run.Server.Body = bytes => bytes.Length == Big.Length ? new PausingStream(bytes, Big.Length / 2, pause) : new MemoryStream(bytes);

        // The cancel may surface as OperationCanceledException or a subclass; either way no marker
        // is written.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run.InstallAsync(manifest, cancel: pause.Token));
        Assert.False(GameInstaller.HasInstall(run.Game));

        // Bodies go back to whole streams so the second run can finish.
        run.Server.Body = bytes => new MemoryStream(bytes);
        var sentBefore = run.Server.Sent;
        await run.InstallAsync(manifest);

        Assert.Equal(Big, File.ReadAllBytes(Path.Combine(run.Game, "data/big.pak")));
        // At most the chunk the pause cut through comes again.
        Assert.InRange(run.Server.Sent - sentBefore, Big.Length / 2 - 16 * 1024, Big.Length / 2 + 16 * 1024);
    }

    [Fact]
    public async Task ACorruptedDownloadIsRefusedAndTheGameStaysAsItWas()
    {
        using var run = new Run();
        var old = run.Server.Publish(GameInstaller.CurrentBuild, "1.0", (GameManifest.Executable, Exe), ("data/big.pak", Big), ("data/small.pak", [1]));
        await run.InstallAsync(old);
        var marker = File.ReadAllText(Path.Combine(run.Game, GameInstaller.MarkerName));

        var update = run.Server.Publish(GameInstaller.CurrentBuild, "1.1", (GameManifest.Executable, Exe), ("data/big.pak", Changed(Big, 5, 5)), ("data/small.pak", [2]));
        // Every body sent now differs in its first byte, whole files and ranges alike.
        run.Server.Damage = bytes => Changed(bytes, 0, 1);

        var error = await Assert.ThrowsAsync<LauncherException>(() => run.InstallAsync(update));

        Assert.Equal("A game file could not be downloaded intact. Try again later.", error.Message);
        // After the refusal the old files and the marker are untouched.
        Assert.Equal(Big, File.ReadAllBytes(Path.Combine(run.Game, "data/big.pak")));
        Assert.Equal([1], File.ReadAllBytes(Path.Combine(run.Game, "data/small.pak")));
        Assert.Equal(marker, File.ReadAllText(Path.Combine(run.Game, GameInstaller.MarkerName)));
    }

    [Fact]
    public async Task ABadManifestOrNoServerEndsInTheLaunchersMessage()
    {
        var status = HttpStatusCode.OK;
        // The body lacks the manifest's required content, and status is captured so the next call
        // can turn it into 503.
        using var installer = new GameInstaller(new StubHandler(_ => StubHandler.Json(new { format = 1, product = "zenrelio" }, status)));

        Assert.Equal("The game download information is invalid. Try again later.",
            (await Assert.ThrowsAsync<LauncherException>(() => installer.GetManifestAsync(GameInstaller.CurrentBuild))).Message);
        status = HttpStatusCode.ServiceUnavailable;
        Assert.StartsWith("The game download is unavailable.",
            (await Assert.ThrowsAsync<LauncherException>(() => installer.GetManifestAsync(GameInstaller.StagingBuild))).Message);
        // A build name that steps into a parent path is refused too.
        await Assert.ThrowsAsync<LauncherException>(() => installer.GetManifestAsync("../current"));
    }
}

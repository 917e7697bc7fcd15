using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace ZenreLio.Launcher;

/// <summary>
/// Carries the installed game to another folder without downloading it again. Files are renamed when both folders are on one drive
/// and copied with a checksum check when they are not.
/// </summary>
/// <remarks>The move is recorded in a journal so that an interrupted move can be continued or undone.</remarks>
public sealed partial class GameMover(InstallPaths paths, LauncherSettings settings, bool copyAlways = false)
{
    public const string JournalName = "game-move.json";

    /// <summary>Free space kept back from the estimate.</summary>
    private const long SpaceMargin = 256L * 1024 * 1024;

    private string JournalPath => Path.Combine(paths.DataDirectory, JournalName);

    /// <summary>The folder an unfinished move would like the game to live in, or null when there is none.</summary>
    public string? Pending => ReadJournal()?.To;

    /// <summary>Moves the installed game to <paramref name="target"/>.</summary>
    /// <exception cref="LauncherException">Another move of the game has not finished.</exception>
    public Task MoveAsync(string target, IProgress<double> progress, CancellationToken cancel = default)
        => Task.Run(async () =>
        {
            string from = Path.GetFullPath(settings.InstallDirectory);
            target = Path.GetFullPath(target);

            Journal? unfinished = ReadJournal();
            // A journal from a different move blocks a new one. The same move starts again from
            // the journal.
            if (unfinished is not null && (!Installation.SamePath(unfinished.From, from) || !Installation.SamePath(unfinished.To, target)))
                throw new LauncherException("Another move of the game has not finished yet.");

            await RunAsync(new Journal(from, target, false), progress, cancel);
        }, cancel);

    /// <summary>Continues or undoes an interrupted move so that the settings point at a usable copy.</summary>
    /// <returns>The folder the game ended up in.</returns>
    public Task<string?> RecoverAsync(IProgress<double> progress)
        => Task.Run(async () =>
        {
            Journal? move = ReadJournal();
            if (move is null)
                return null;

            // Once the journal says switched, or the settings already point at the target, the new
            // copy is the game. Only the old folder and the journal are cleared.
            if (move.Switched || Installation.SamePath(settings.InstallDirectory, move.To))
            {
                RemoveOld(move);
                return move.To;
            }

            try
            {
                await RunAsync(move, progress, CancellationToken.None);
                return move.To;
            }
            catch (LauncherException)
            {
                // If the move cannot be finished, the game stays in the source folder.
                return move.From;
            }
        });

    /// <summary>Carries every file the source's marker lists, then points the settings at the target.</summary>
    /// <exception cref="LauncherException">The move failed or was cancelled and has been undone.</exception>
    private async Task RunAsync(Journal move, IProgress<double> progress, CancellationToken cancel)
    {
        if (GameInstaller.IsGameRunning(move.From))
            throw new LauncherException("Close the game, then move it.");
        GameManifest installed = GameInstaller.Installed(move.From)
            ?? throw new LauncherException("There is no installed game to move.");
        bool sameDrive = !copyAlways && string.Equals(Path.GetPathRoot(move.From), Path.GetPathRoot(move.To), StringComparison.OrdinalIgnoreCase);
        // Every file is handed to a rollback, which undoes by what it finds on disk, so files an
        // earlier run carried over are undone too.
        var files = installed.Files.Select(file => (file, source: Path.Combine([move.From, .. file.Path.Split('/')]),
            target: Path.Combine([move.To, .. file.Path.Split('/')]))).ToList();
        try
        {
            if (!sameDrive)
            {
                // Only what is still in the source has to fit; a resumed copy overwrites its earlier part.
                long needed = files.Where(item => File.Exists(item.source)).Sum(item => item.file.Size);
                long free = new DriveInfo(Path.GetPathRoot(move.To)!).AvailableFreeSpace - SpaceMargin;
                if (needed > free)
                    throw new LauncherException("The new folder's drive needs " + Format.Bytes(needed) + " free. Make room, then try again.");
            }

            WriteJournal(move);
            long done = 0, total = Math.Max(1, installed.TotalSize);
            foreach (var (file, source, target) in files)
            {
                cancel.ThrowIfCancellationRequested();
                if (File.Exists(source))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    if (sameDrive)
                        File.Move(source, target, true);
                    else if (!await CopyCheckedAsync(source, target, file, cancel))
                        throw new LauncherException("A game file changed while it was copied. The game stays where it was.");
                }
                // A file an earlier run already carried over counts as moved.
                else if (!File.Exists(target))
                    throw new LauncherException("A game file is missing. Repair the game, then move it.");
                done += file.Size;
                progress.Report((double)done / total);
            }

            // The marker goes last, so the target only counts as an install once it is whole.
            File.Copy(Path.Combine(move.From, GameInstaller.MarkerName), Path.Combine(move.To, GameInstaller.MarkerName), true);
            settings.SetInstallDirectory(move.To);
        }
        catch (Exception error) when (error is LauncherException or IOException or UnauthorizedAccessException or OperationCanceledException)
        {
            RollBack(move, files, sameDrive);
            throw error as LauncherException ?? new LauncherException(error is OperationCanceledException
                ? "The move was cancelled. The game stays where it was."
                : "The game could not be moved there. It stays where it was.");
        }

        // The settings already name the target, so from here on the move only finishes.
        try { WriteJournal(move with { Switched = true }); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        RemoveOld(move);
        progress.Report(1);
    }

    private void RemoveOld(Journal move)
    {
        try
        {
            // Removing the source when it is also the target would delete the game.
            if (Directory.Exists(move.From) && !Installation.SamePath(move.From, move.To))
                GameInstaller.RemoveInstall(move.From, false);
            File.Delete(JournalPath);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or LauncherException)
        {
            // The game already lives in the target folder.
        }
    }

    /// <summary>A copy written to a partial file and then switched in. Returns false when its checksum does not match.</summary>
    private static async Task<bool> CopyCheckedAsync(string source, string destination, GameFile file, CancellationToken cancel)
    {
        // The destination name appears only after the whole copy has been written.
        string part = destination + ".part";

        using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[1024 * 1024];
        // A buffer size of 1 turns off FileStream's own buffering, so the 1 MiB array is the only
        // buffer.
        await using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, 1, FileOptions.SequentialScan | FileOptions.Asynchronous))
        await using (var output = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 1, FileOptions.Asynchronous))
        {
            int read;
            // Cancelling stops between chunks and leaves the ".part" file behind.
            while ((read = await input.ReadAsync(buffer.AsMemory(0, buffer.Length), cancel)) > 0)
            {
                // The checksum covers the bytes read from the source, without reading the copy
                // back.
                hash.AppendData(buffer, 0, read);
                await output.WriteAsync(buffer.AsMemory(0, read), cancel);
            }
        }

        File.Move(part, destination, true);
        return Convert.ToHexStringLower(hash.GetHashAndReset()) == file.Sha256;
    }

    private void RollBack(Journal move, List<(GameFile file, string source, string target)> moves, bool sameDrive)
    {
        try
        {
            // A rename on the same drive is undone; a copy on another drive is deleted while the source is still there.
            foreach ((GameFile _, string source, string target) in moves)
            {
                // A rename is undone only when the source is gone, so a rename that never happened
                // is left alone. A copy is deleted only while its source exists, so one copy of
                // each file always remains.
                if (sameDrive && File.Exists(target) && !File.Exists(source))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(source)!);
                    File.Move(target, source);
                }
                else if (!sameDrive && File.Exists(source))
                {
                    DeleteQuietly(target);
                }

                DeleteQuietly(target + ".part");
                // Only empty folders below the target folder are removed.
                RemoveEmptyFolders(move.To, Path.GetDirectoryName(target));
            }
            DeleteQuietly(Path.Combine(move.To, GameInstaller.MarkerName));
            // The target folder is removed only when empty, so files that were there before stay.
            if (Directory.Exists(move.To) && !Directory.EnumerateFileSystemEntries(move.To).Any())
                Directory.Delete(move.To);
            // The journal goes last, so any failure above leaves it for a later recovery.
            File.Delete(JournalPath);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // Leave the journal in place.
        }
    }

    private static void DeleteQuietly(string path)
    {
        if (File.Exists(path))
            File.Delete(path);
    }

    internal static void RemoveEmptyFolders(string root, string? folder)
    {
        root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        // Only empty folders below the root are removed.
        while (folder is not null && folder.Length > root.Length && Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any())
        {
            Directory.Delete(folder);
            folder = Path.GetDirectoryName(folder);
        }
    }

    private Journal? ReadJournal()
    {
        try
        {
            // A journal over 64 KiB is treated as absent rather than parsed.
            if (!File.Exists(JournalPath) || new FileInfo(JournalPath).Length > 64 * 1024)
                return null;

            using JsonDocument document = JsonDocument.Parse(File.ReadAllBytes(JournalPath));
            var root = document.RootElement;
            string from = root.GetProperty("from").GetString() ?? "";
            string to = root.GetProperty("to").GetString() ?? "";
            bool switched = root.GetProperty("switched").GetBoolean();
            // A journal naming an unusable folder is ignored, as if no move were pending.
            return LauncherSettings.IsUsableDirectory(from) && LauncherSettings.IsUsableDirectory(to) ? new Journal(from, to, switched) : null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException or KeyNotFoundException)
        {
            return null;
        }
    }

    /// <summary>Writes the journal atomically through a temporary file.</summary>
    private void WriteJournal(Journal move)
    {
        Directory.CreateDirectory(paths.DataDirectory);
        string temp = JournalPath + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(new { from = move.From, to = move.To, switched = move.Switched }));
        // The overwriting rename means ReadJournal sees either the old journal or the new one,
        // never a half-written file.
        File.Move(temp, JournalPath, true);
    }

    private sealed record Journal(string From, string To, bool Switched);
}

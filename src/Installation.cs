using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using Microsoft.Win32;
using static System.Environment;

namespace ZenreLio.Launcher;

/// <summary>
/// Everything the installer, uninstaller and start behave differently about.
/// </summary>
public static class Installation
{
    public const string UninstallArgument = "--uninstall";
    public const string QuietArgument = "--quiet";
    public const string MovedFromArgument = "--moved-from";
    public const string Publisher = "RalvaRen";
    public const string Website = "https://www.game-site.example/";
    private const string ShortcutDescription = "Sign in, update and play ZenreLio";

    /// <summary>
    /// An uninstall request wins over everything else. A copy that is not the installed program either
    /// migrates an old launcher or sets up a new installation.
    /// </summary>
    public static StartMode Decide(string? self, IReadOnlyList<string> arguments, InstallPaths paths)
    {
        // An uninstall request is checked before the path comparison, so the installed copy
        // started from Programs and Features still uninstalls instead of starting normally.
        if (arguments.Any(argument => string.Equals(argument, UninstallArgument, StringComparison.OrdinalIgnoreCase)))
            return StartMode.Uninstall;
        // An unknown own path counts as the installed program, so setup or migration never runs
        // from a copy whose location cannot be compared.
        if (self == null || SamePath(self, paths.Executable)) return StartMode.Normal;
        return IsOldLauncher(self) ? StartMode.Migrate : StartMode.Setup;
    }

    /// <summary>A copy under the old launcher file name, or one with a retired copy beside it.</summary>
    public static bool IsOldLauncher(string self) =>
        string.Equals(Path.GetFileName(self), InstallPaths.OldExecutableName, StringComparison.OrdinalIgnoreCase) ||
        File.Exists(self + ".old");

    /// <summary>The value following <paramref name="name"/>, or null.</summary>
    public static string? ArgumentValue(IReadOnlyList<string> arguments, string name)
    {
        // The loop stops one short of the end, so a name given as the last argument has no value
        // and yields null.
        for (var a = 0; a < arguments.Count - 1; a++)
            if (string.Equals(arguments[a], name, StringComparison.OrdinalIgnoreCase)) return arguments[a + 1];
        return null;
    }

    /// <summary>The version of the installed launcher, or null when there is none worth comparing to.</summary>
    public static Version? InstalledVersion(InstallPaths paths)
    {
        try
        {
            if (!File.Exists(paths.Executable)) return null;
            var info = FileVersionInfo.GetVersionInfo(paths.Executable);
            // Only major, minor and build are kept, so two builds that differ in the fourth part
            // compare as equal.
            return string.IsNullOrEmpty(info.FileVersion) ? null : new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>Installs this launcher. <paramref name="source"/> is copied unless it already is the target.</summary>
    public static void Install(string source, InstallPaths paths, Version version, bool desktop,
        bool startMenu, string gameDirectory, IProgress<double>? progress = null)
    {
        Directory.CreateDirectory(paths.Root);
        CopyLauncher(source, paths.Executable, progress);
        if (desktop)
        {
            Directory.CreateDirectory(paths.Desktop);
            Shortcut.Save(Path.Combine(paths.Desktop, InstallPaths.ShortcutName), paths.Executable, paths.Root, ShortcutDescription);
        }
        if (startMenu)
        {
            Directory.CreateDirectory(paths.StartMenu);
            Shortcut.Save(Path.Combine(paths.StartMenu, InstallPaths.ShortcutName), paths.Executable, paths.Root, ShortcutDescription);
        }
        Register(paths, version, gameDirectory);
        RepointShortcuts(paths, [source, paths.OldExecutable]);
        progress?.Report(1);
    }

    /// <summary>Copies via a temporary file so a failed copy never leaves a broken launcher behind.</summary>
    private static void CopyLauncher(string source, string target, IProgress<double>? progress)
    {
        // A copy already at the target, or one with identical content, is left alone, so a rerun
        // of the installed version rewrites nothing.
        if (SamePath(source, target) || Identical(source, target)) return;
        var part = target + ".part";
        try
        {
            // The source is opened with write and delete sharing, so a running copy that is still
            // held open by its own process can be read.
            using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
            using (var output = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                var buffer = new byte[1 << 20];
                long done = 0; int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    output.Write(buffer, 0, read);
                    done += read;
                    // Copying fills the first 90 percent of the reported progress; the final 1 is
                    // reported only after shortcuts and registration. Math.Max keeps an empty
                    // source from dividing by zero.
                    progress?.Report(0.9 * done / Math.Max(1L, input.Length));
                }
            }
            // The finished part file is hashed against the source before it replaces the target,
            // so a short or corrupted copy never becomes the launcher.
            if (!Identical(source, part)) throw new InstallException("The copied program differs from this one. Try again.");
            // Replacing a running copy is briefly impossible, which is exactly when it is needed.
            if (!LauncherUpdater.Retry(() => { File.Move(part, target, true); return true; }))
                throw new InstallException("Close ZenreLio, then try again.");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Any copy failure, including a failure to move the part file into place, surfaces as
            // one message; the finally block still removes the part file.
            throw new InstallException("ZenreLio could not be copied to " + FriendlyPath(target) + ".");
        }
        finally { DeleteQuietly(part); }
    }

    /// <summary>Registers with Windows. The size covers the launcher and the game.</summary>
    public static void Register(InstallPaths paths, Version version, string gameDirectory)
    {
        // The game size counts toward the registered size, so Windows shows the combined footprint
        // of launcher and game.
        var size = FileSize(paths.Executable) + GameInstaller.InstalledBytes(gameDirectory);
        using var key = Registry.CurrentUser.CreateSubKey(paths.UninstallKey, true);
        key.SetValue("DisplayName", InstallPaths.DisplayName);
        key.SetValue("DisplayIcon", paths.Executable + ",0");
        key.SetValue("DisplayVersion", version.ToString(3));
        key.SetValue("Publisher", Publisher);
        key.SetValue("InstallLocation", paths.Root);
        key.SetValue("UninstallString", "\"" + paths.Executable + "\" " + UninstallArgument);
        key.SetValue("QuietUninstallString", $"\"{paths.Executable}\" {UninstallArgument} {QuietArgument}");
        key.SetValue("URLInfoAbout", Website);
        key.SetValue("HelpLink", Website);
        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        // EstimatedSize is in kilobytes and capped at int.MaxValue, since the DWord cannot hold
        // more; for example, 3 GiB is recorded as 3,145,728.
        key.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, size / 1024), RegistryValueKind.DWord);
        // The install date is written only once, so refreshing the registration on every start
        // keeps the first install date.
        if (key.GetValue("InstallDate") == null) key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
    }

    public static bool IsRegistered(InstallPaths paths)
    {
        using var key = Registry.CurrentUser.OpenSubKey(paths.UninstallKey);
        return key?.GetValue("UninstallString") is string;
    }

    /// <summary>
    /// Run once the window is shown: refreshes the registration, then retires the copy this one migrated
    /// from, retrying while those files are still held open.
    /// </summary>
    public static async Task AfterStartAsync(InstallPaths paths, Version version, string gameDirectory, string? movedFrom)
    {
        await Task.Run(() =>
        {
            // A registration refresh that fails at start is ignored; the launcher still runs.
            try { Register(paths, version, gameDirectory); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException) { }
        });
        // Twenty attempts 500 ms apart allow about ten seconds for a predecessor that is still
        // exiting to release its files.
        for (var attempt = 0; attempt < 20; attempt++)
        {
            if (await Task.Run(() => RemoveOldLaunchers(paths, movedFrom))) return;
            await Task.Delay(500);
        }
    }

    /// <summary>All of this copy's predecessors, including an abandoned first run if there was one.</summary>
    public static bool RemoveOldLaunchers(InstallPaths paths, string? movedFrom)
    {
        // The non-short-circuit & is used so every delete is attempted even after one fails.
        var finished = DeleteIfPresent(paths.OldExecutable)
            & DeleteIfPresent(paths.OldExecutable + ".old")
            & DeleteIfPresent(paths.Executable + ".part");
        // A moved-from value that is relative, not an exe, or equal to the current program is
        // never deleted, since it comes from the command line.
        if (movedFrom == null || SamePath(movedFrom, paths.Executable) || !Path.IsPathFullyQualified(movedFrom)
            || !movedFrom.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) return finished;

        // The previous copy is deleted only when its bytes match the installed program, so a
        // different program at that path is kept.
        if (File.Exists(movedFrom) && Identical(movedFrom, paths.Executable)) finished &= DeleteIfPresent(movedFrom);
        finished &= DeleteIfPresent(movedFrom + ".old");

        // The folder a move leaves behind is removed only once both programs really are gone and only while it is empty.
        try
        {
            var oldFolder = Path.GetDirectoryName(movedFrom);
            // Only an empty folder whose name starts with ZenreLioLauncher is removed, and
            // only after every delete has succeeded.
            if (finished && oldFolder != null && Path.GetFileName(oldFolder)
                .StartsWith("ZenreLioLauncher", StringComparison.OrdinalIgnoreCase)
                && Directory.Exists(oldFolder) && !Directory.EnumerateFileSystemEntries(oldFolder).Any())
                Directory.Delete(oldFolder);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        return finished;
    }

    /// <summary>
    /// Retargets shortcuts that still point at an older copy. Each found target is matched against the full
    /// path of every predecessor, so one living next to the new program is never taken for having travelled
    /// with it. A duplicate of the main shortcut is deleted instead.
    /// </summary>
    public static void RepointShortcuts(InstallPaths paths, IReadOnlyList<string> oldLaunchers)
    {
        // The current program is excluded, so its own shortcuts are never treated as belonging to
        // a predecessor.
        var others = oldLaunchers.Where(path => !SamePath(path, paths.Executable)).ToArray();
        if (others.Length == 0) return;
        (string folder, bool pins)[] roots =
        [
            (paths.Desktop, false), (paths.StartMenu, false), (paths.TaskbarPins, true)
        ];
        foreach (var (folder, pins) in roots)
            foreach (var shortcut in Links(folder, !pins))
            {
                var target = Shortcut.ReadTarget(shortcut);
                // Only shortcuts whose target exactly matches a predecessor's full path are
                // touched.
                if (target == null || !others.Any(path => SamePath(path, target))) continue;
                var mainShortcut = Path.Combine(folder, InstallPaths.ShortcutName);
                // Taskbar pins are always retargeted, never deleted. In other folders, a shortcut
                // is deleted as a duplicate when that folder already holds the main shortcut.
                var duplicate = !pins && File.Exists(mainShortcut) && !SamePath(shortcut, mainShortcut);
                try
                {
                    if (duplicate) File.Delete(shortcut);
                    else Shortcut.Save(shortcut, paths.Executable, paths.Root, ShortcutDescription);
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Runtime.InteropServices.COMException) { }
            }
    }

    /// <summary>The shortcuts directly in <paramref name="folder"/> or, for <paramref name="recursive"/>, below it.</summary>
    private static IEnumerable<string> Links(string folder, bool recursive)
    {
        try
        {
            // Reparse points are skipped, and depth and count are capped at 3 levels and 2000
            // files, so a large or looped Start Menu cannot stall the search.
            return Directory.Exists(folder) ? [.. Directory.EnumerateFiles(folder, "*.lnk",
                new EnumerationOptions { RecurseSubdirectories = recursive, MaxRecursionDepth = 3, IgnoreInaccessible = true,
                    AttributesToSkip = FileAttributes.ReparsePoint }).Take(2000)] : new List<string>();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return []; }
    }

    // ---------- uninstall

    public static long GameBytes(string gameDirectory) => GameInstaller.InstalledBytes(gameDirectory);

    /// <summary>Refuses while another copy of the launcher or the game is running.</summary>
    public static void CheckClosed(InstallPaths paths, string gameDirectory)
    {
        var self = Environment.ProcessId;
        // Both the game and the old launcher name are checked, since either may hold the files
        // being removed.
        foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(InstallPaths.ExecutableName))
                     .Concat(Process.GetProcessesByName(Path.GetFileNameWithoutExtension(InstallPaths.OldExecutableName))))
        using (process)
        {
            try
            {
                // MainModule can fail for processes of other users or processes that have already
                // exited; those are skipped by the catch.
                var path = process.MainModule?.FileName;
                if (process.Id == self || path == null) continue;
                if (SamePath(path, paths.Executable) || SamePath(path, paths.OldExecutable))
                    throw new InstallException("Close the other ZenreLio window, then uninstall.");
            }
            catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException) { }
        }
        // Both the configured game folder and the default one are checked, because Uninstall
        // removes both.
        if (GameInstaller.IsGameRunning(gameDirectory) || GameInstaller.IsGameRunning(paths.GameDirectory))
            throw new InstallException("Close the game, then uninstall.");
    }

    /// <summary>
    /// Removes everything this program owns so Windows will reinstall cleanly afterwards. Settings are kept
    /// only on request, and only the settings file.
    /// </summary>
    public static void Uninstall(InstallPaths paths, string gameDirectory, bool keepSettings,
        string? runningExe, IProgress<double>? progress = null)
    {
        // This is checked before anything is removed, so a refusal leaves the installation whole.
        CheckClosed(paths, gameDirectory);
        // The account belongs to the installation, not the folder, so the one it was set up in always wins.
        var prefs = keepSettings ? null
            : GameInstaller.ReadPlayerPrefsKey(gameDirectory) ?? GameInstaller.ReadPlayerPrefsKey(paths.GameDirectory);

        // Only shortcuts that point at this program are removed.
        foreach (var folder in new[] { paths.Desktop, paths.StartMenu })
            foreach (var shortcut in Links(folder, true))
            {
                var target = Shortcut.ReadTarget(shortcut);
                if (target != null && (SamePath(target, paths.Executable) || SamePath(target, paths.OldExecutable)))
                    DeleteQuietly(shortcut);
            }
        // The registration is removed before the files, so an interrupted uninstall leaves no
        // entry that points at a half-deleted program.
        Registry.CurrentUser.DeleteSubKeyTree(paths.UninstallKey, false);
        progress?.Report(0.15);

        // Passing true lets the game's own folder be removed entirely only when it is the default
        // location.
        GameInstaller.RemoveInstall(gameDirectory, SamePath(gameDirectory, paths.GameDirectory));
        if (!SamePath(gameDirectory, paths.GameDirectory)) GameInstaller.RemoveInstall(paths.GameDirectory, true);
        progress?.Report(0.8);

        if (Directory.Exists(paths.DataDirectory))
        {
            foreach (var entry in Directory.EnumerateFileSystemEntries(paths.DataDirectory).ToList())
            {
                if (keepSettings && string.Equals(Path.GetFileName(entry), "settings.json", StringComparison.OrdinalIgnoreCase))
                    continue;
                DeleteTree(entry);
            }
            // When settings are kept, the data folder and settings.json remain, and everything
            // else in that folder is deleted.
            if (!keepSettings) DeleteTree(paths.DataDirectory);
        }
        if (prefs is (string account, string value)) GameInstaller.RemovePlayerPrefs(account, value);
        // Retired predecessors and leftovers of an interrupted copy.
        foreach (var path in new[] { paths.OldExecutable, paths.OldExecutable + ".old", paths.Executable + ".old", paths.Executable + ".part" })
            DeleteQuietly(path);
        // The running copy removes itself last, after the process has exited - see ScheduleRemoval.
        if (runningExe == null || !SamePath(runningExe, paths.Executable))
        {
            // This deletes the installed program only when a different copy is doing the
            // uninstall; otherwise ScheduleRemoval handles it.
            DeleteQuietly(paths.Executable);
            RemoveIfEmpty(paths.Root);
        }
        progress?.Report(1);
    }

    /// <summary>Removes the program and its folder once the process has exited.</summary>
    public static void ScheduleRemoval(InstallPaths paths)
    {
        var executable = paths.Executable;
        var root = paths.Root;
        // cmd treats % specially even when quoted, so a folder containing one is left to remain rather
        // than risking a different path being deleted.
        if (executable.Contains('"') || root.Contains('"') || executable.Contains('%') || root.Contains('%')) return;
        // Each ping of three replies waits about two seconds, giving the process time to exit
        // before del runs; the second round covers a slow exit.
        var delay = "ping -n 3 127.0.0.1 >nul";
        // /d skips AutoRun commands and /s strips the outer quotes, so each inner quoted path
        // reaches del and rd unchanged.
        var start = new ProcessStartInfo("cmd.exe",
            $"/d /s /c \"{delay} & del /f /q \"{executable}\" & rd \"{root}\" & {delay} & del /f /q \"{executable}\" & rd \"{root}\"\"")
        { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetTempPath() };
        try { Process.Start(start)?.Dispose(); }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException) { }
    }

    public static string FriendlyPath(string path)
    {
        var appData = GetFolderPath(SpecialFolder.LocalApplicationData);
        // Local AppData paths are shortened for messages; for example,
        // C:\Users\x\AppData\Local\Eldritch\a.exe becomes AppData\Local\Eldritch\a.exe.
        return path.StartsWith(appData + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            ? Path.Combine("AppData", "Local", path[(appData.Length + 1)..]) : path;
    }

    public static bool SamePath(string a, string b)
    {
        // The paths are compared case-insensitively after normalisation, ignoring a trailing
        // separator. A path that cannot be resolved compares unequal to everything.
        try { return string.Equals(Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar), Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase); }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException) { return false; }
    }

    /// <summary>Length and content rather than write time, which a copy does not preserve.</summary>
    private static bool Identical(string a, string b)
    {
        try
        {
            var first = new FileInfo(a); var second = new FileInfo(b);
            if (!first.Exists || !second.Exists || first.Length != second.Length) return false;
            return Hash(a).AsSpan().SequenceEqual(Hash(b));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    private static byte[] Hash(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        return SHA256.HashData(stream);
    }

    private static long FileSize(string path)
    {
        try { return File.Exists(path) ? new FileInfo(path).Length : 0; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return 0; }
    }

    /// <summary>
    /// A file that is already absent counts as deleted.
    /// </summary>
    private static bool DeleteIfPresent(string path) => !File.Exists(path) || DeleteQuietly(path);

    private static bool DeleteQuietly(string path)
    {
        try { File.Delete(path); return true; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    private static void DeleteTree(string path)
    {
        try
        {
            // A directory link is deleted as a link, not recursed into, so files outside the data
            // folder are never removed.
            if (Directory.Exists(path))
                Directory.Delete(path, !File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint));
            else File.Delete(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Removes the folder only when it is empty.</summary>
    private static void RemoveIfEmpty(string folder)
    {
        try { if (Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any()) Directory.Delete(folder); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}

/// <summary>The wording shown during an install, kept apart from the window so it can be tested.</summary>
public static class InstallText
{
    public static InstallKind Kind(bool repair, bool update) =>
        repair ? InstallKind.Repair : update ? InstallKind.Update : InstallKind.Install;

    public static (string Title, string Detail) Starting(InstallKind kind, string version) => kind switch
    {
        InstallKind.Update => ("Updating to " + version, "Finding what changed..."),
        InstallKind.Repair => ("Repairing the game", "Checking every game file..."),
        _ => (("Installing ZenreLio " + version).TrimEnd(), "Preparing...")
    };

    public static (string Title, string Detail) Progress(InstallKind kind, string version, InstallProgress progress)
    {
        // A missing total gives a share of 0, and the share is clamped to 0..1 so an overshoot
        // never shows more than 100%.
        var portion = progress.Total > 0 ? Math.Clamp((double)progress.Done / progress.Total, 0, 1) : 0;
        var title = Starting(kind, version).Title;
        switch (progress.Stage)
        {
            case InstallStage.Checking:
                return (title, "Checking game files · " + Format.Bytes(progress.Done) + " of " + Format.Bytes(progress.Total));
            case InstallStage.Comparing:
                return (title, $"Finding what changed · {portion:P0}");
            case InstallStage.Downloading:
                // The remaining time is computed only when the speed is positive, which avoids
                // dividing by zero.
                var speed = progress.BytesPerSecond > 0 ? $" · {Format.Bytes(progress.BytesPerSecond)}/s" +
                    $" · {Format.Duration((progress.Total - progress.Done) / progress.BytesPerSecond)} left" : "";
                var bytes = Format.Bytes(progress.Done) + " of " + Format.Bytes(progress.Total);
                return kind switch
                {
                    InstallKind.Update => ($"{title} · {portion:P0}", "Changes " + bytes + speed),
                    InstallKind.Repair => ($"Repairing · {portion:P0}", bytes + speed),
                    _ => ($"Downloading · {portion:P0}", bytes + speed)
                };
            default:
                return kind == InstallKind.Repair ? (title, "Almost there...")
                    : kind == InstallKind.Update ? (title, "Applying the changes...")
                    : ("Installing", "Almost there...");
        }
    }

    /// <summary>Shown once a transfer is paused.</summary>
    public static (string Title, string Detail) Paused(InstallKind kind) => kind switch
    {
        InstallKind.Update => ("Update paused", "Your progress is kept. Resume any time."),
        InstallKind.Repair => ("Repair paused", "Your progress is kept. Resume any time."),
        _ => ("Download paused", "Your progress is kept. Resume any time.")
    };

    /// <summary>The notice for an available update.</summary>
    public static string Available(string version) =>
        "ZenreLio " + version + " is ready. Only the changed parts download.";

    public static string Finished(InstallKind kind, string version) => kind switch
    {
        InstallKind.Update => "Updated to " + version + '.',
        InstallKind.Repair => "All game files are intact.",
        _ => "ZenreLio " + version
    };
}

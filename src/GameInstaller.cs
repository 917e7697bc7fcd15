using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace ZenreLio.Launcher;

/// <summary>
/// The game on disk. A folder holds an install once its marker is there: the manifest text it was
/// installed from, written last, so a half-finished install never counts as one.
/// </summary>
public sealed class GameInstaller
{
    public const string MarkerName = "zenrelio-install.json";
    public const string StagingName = ".zenrelio-update";

    /// <summary>A marker larger than this is not read; 50,000 files fit well within it.</summary>
    private const int MaxMarkerBytes = 16 * 1024 * 1024;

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

    /// <summary>A manifest path under the folder; the manifest has already refused anything that could leave it.</summary>
    private static string PathOf(string folder, GameFile file) =>
        Path.Combine([folder, .. file.Path.Split('/')]);
}

using System.IO;

namespace ZenreLio.Launcher;

/// <summary>Where the game is installed, and when a folder must first be elevated.</summary>
public static partial class InstallFolder
{
    /// <summary>Created when the user picks a drive's root or a folder that is neither the game's nor an empty one, to keep the game out of a data folder.</summary>
    public const string SubfolderName = "ZenreLio";

    /// <summary>The folder to install into and a message when the pick cannot be used.</summary>
    /// <remarks><paramref name="current"/> lets the current installation folder be picked as it is.</remarks>
    public static (string? Target, string? Message) Resolve(string chosen, InstallPaths paths, string? current = null)
    {
        string? target = Target(chosen, current);
        string? problem = target is null
            ? "Choose a folder on this PC with a shorter path."
            : Problem(target, paths, current);
        // Exactly one of the pair is non-null.
        return problem is null ? (target, null) : (null, problem);
    }

    public static string? Target(string chosen, string? current)
    {
        string full;
        // A path that cannot be resolved gives null, which Resolve reports as a path to shorten.
        try { full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(chosen)); }
        catch (Exception error) when (error is ArgumentException or NotSupportedException or PathTooLongException) { return null; }

        // A drive's root always gets a subfolder.
        string? drive = Path.GetPathRoot(full);
        // A root is checked first. An existing install, an empty or missing folder, or the current
        // install folder is used as chosen. Any other folder gets the subfolder, e.g. "D:\Games"
        // holding other files becomes "D:\Games\ZenreLio".
        return drive is not null && Installation.SamePath(drive, full)
            ? Path.Combine(drive, SubfolderName)
            : GameInstaller.HasInstall(full) || !HasEntries(full) || Installation.SamePath(full, current ?? "")
                ? full
                : Path.Combine(full, SubfolderName);
    }

    /// <summary>Whether the folder is inside Program Files or the Windows folder, where writing needs elevation.</summary>
    public static bool NeedsAdministrator(string folder)
    {
        // ProgramW6432 names the 64-bit Program Files even from a 32-bit process, where
        // ProgramFiles gives the x86 folder.
        foreach (string? protectedFolder in new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.GetEnvironmentVariable("ProgramW6432"),
            Environment.GetFolderPath(Environment.SpecialFolder.Windows),
        })
        {
            // A folder Windows cannot name comes back empty and is skipped.
            if (!string.IsNullOrEmpty(protectedFolder) && (Installation.SamePath(protectedFolder, folder) || IsInside(folder, protectedFolder)))
                return true;
        }

        return false;
    }

    public static bool IsInside(string path, string folder)
    {
        // The separator keeps "C:\Program Files Extra" from counting as inside "C:\Program Files".
        string parent = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)) + Path.DirectorySeparatorChar;
        return Path.GetFullPath(path).StartsWith(parent, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Why the game cannot live in <paramref name="target"/>, or null when it can.</summary>
    private static string? Problem(string target, InstallPaths paths, string? current)
    {
        if (!LauncherSettings.IsUsableDirectory(target))
            return "Choose a folder on this PC with a shorter path.";
        // The game's executable is named like the launcher's, so the two never share a folder.
        if (Installation.SamePath(target, paths.Root) || Installation.SamePath(target, paths.DataDirectory) || IsInside(target, paths.DataDirectory))
            return "That folder belongs to the launcher. Choose another one.";
        if (current is not null && IsInside(target, current))
            return "Choose a folder outside the current game folder.";
        if (NeedsAdministrator(target))
            return "That folder needs administrator rights. Choose one in your user folder or on another drive.";
        return CanWrite(target) ? null : "ZenreLio cannot write to that folder. Choose another one.";
    }

    /// <summary>A folder that exists and holds anything. One that cannot be read counts as non-empty.</summary>
    private static bool HasEntries(string folder)
    {
        // Unreadable counts as non-empty, so Target adds the subfolder rather than install among
        // unknown contents.
        try { return Directory.Exists(folder) && Directory.EnumerateFileSystemEntries(folder).Any(); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return true; }
    }

    /// <remarks>Folders created for the probe are removed again when they are left empty.</remarks>
    private static bool CanWrite(string folder)
    {
        // Every missing folder is ours to remove too.
        string? oldest = null;
        for (string? missing = folder; missing is not null && !Directory.Exists(missing); missing = Path.GetDirectoryName(missing))
            oldest = missing;

        try
        {
            Directory.CreateDirectory(folder);
            string probe = Path.Combine(folder, ".zenrelio-write-test");
            File.WriteAllBytes(probe, [1]);
            File.Delete(probe);
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return false;
        }
        finally
        {
            if (oldest is not null)
            {
                try
                {
                    for (string? created = folder; created is not null && created.Length >= oldest.Length; created = Path.GetDirectoryName(created))
                    {
                        if (Directory.Exists(created) && !Directory.EnumerateFileSystemEntries(created).Any())
                            Directory.Delete(created);
                    }
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                {
                }
            }
        }
    }
}

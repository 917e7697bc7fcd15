/*
 * Checks how InstallFolder turns a chosen folder into an install target, or into a message
 * explaining the refusal, against launcher paths rooted in a temporary home. The "game" folder
 * holds a real install, so it can be passed as the current game folder.
 */
namespace ZenreLio.Launcher.Tests;

public class InstallFolderTests
{
    [Fact]
    public void ResolveKeepsUsableFoldersAndExplainsTheOthers()
    {
        using var home = new TempFolder();
        var paths = InstallPaths.ForTest(home["user"]);
        var full = Directory.CreateDirectory(home["full"]).FullName;
        File.WriteAllText(Path.Combine(full, "notes.txt"), "mine");
        var empty = Directory.CreateDirectory(home["empty"]).FullName;
        var current = home["game"];
        // This install makes "game" count as the current game folder in the cases below.
        Game.Install(current, "1.0", Game.Files());

        // A drive's root and a folder holding other files get a subfolder; an empty one is used as it is.
        var root = Path.GetPathRoot(home.Path)!;
        Assert.Equal(Path.Combine(root, InstallFolder.SubfolderName), InstallFolder.Target(root, null));
        Assert.Equal((Path.Combine(full, "ZenreLio"), null), InstallFolder.Resolve(full, paths));
        Assert.Equal((empty, null), InstallFolder.Resolve(empty, paths));
        // The current game folder itself resolves unchanged.
        Assert.Equal((current, null), InstallFolder.Resolve(current, paths, current));

        // The game's executable would meet the launcher's in its own folder.
        Assert.Equal((null, "That folder belongs to the launcher. Choose another one."), InstallFolder.Resolve(paths.Root, paths));
        Directory.CreateDirectory(paths.DataDirectory);
        File.WriteAllText(Path.Combine(paths.DataDirectory, "settings.json"), "{}");
        // Once it holds a settings file, the data folder is refused just like the launcher's root.
        Assert.Equal((null, "That folder belongs to the launcher. Choose another one."), InstallFolder.Resolve(paths.DataDirectory, paths));
        Assert.Equal((null, "Choose a folder outside the current game folder."), InstallFolder.Resolve(Path.Combine(current, "inside"), paths, current));
        // A 220-character folder name makes the path too long.
        Assert.Equal((null, "Choose a folder on this PC with a shorter path."), InstallFolder.Resolve(home[new string('x', 220)], paths));
    }
}

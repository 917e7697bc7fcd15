/*
 * Tests the static helpers of GameInstaller that read an install folder: whether its marker is
 * there, which version it names and how many bytes of its listed files exist; removing an install
 * with or without the user's own files; and reading the two names in the game's app.info that key
 * its player preferences, with a name that reaches outside its own registry key refused.
 */
namespace ZenreLio.Launcher.Tests;

public class GameInstallerTests
{
    [Fact]
    public void AFolderCountsAsAnInstallByItsMarker()
    {
        using var folder = new TempFolder();
        Assert.False(GameInstaller.HasInstall(folder.Path));
        Assert.Equal(0, GameInstaller.InstalledBytes(folder.Path));

        // Installs an executable and two data files, then deletes the second; the marker still
        // names all three.
        Game.Install(folder.Path, "1.0", Game.Files("abc", "defgh"));
        File.Delete(folder["data/part1.pak"]);

        Assert.True(GameInstaller.HasInstall(folder.Path));
        Assert.Equal("1.0", GameInstaller.Installed(folder.Path)!.Version);
        // Only the listed files that are there count.
        Assert.Equal("game".Length + "abc".Length, GameInstaller.InstalledBytes(folder.Path));
        Assert.False(GameInstaller.IsGameRunning(folder.Path));
    }

    [Fact]
    public void RemoveInstallTakesOnlyWhatTheInstallPutThereUnlessWhole()
    {
        using var home = new TempFolder();
        var game = home["game"];
        Game.Install(game, "1.0", Game.Files("abc"));
        Directory.CreateDirectory(Path.Combine(game, GameInstaller.StagingName));
        File.WriteAllText(Path.Combine(game, "screenshot.png"), "mine");

        // Without whole, the marker, the listed files and the staging folder go, and a file the
        // install did not put there stays.
        GameInstaller.RemoveInstall(game, false);
        Assert.Equal([Path.Combine(game, "screenshot.png")], Directory.EnumerateFileSystemEntries(game));

        GameInstaller.RemoveInstall(game, true);
        Assert.False(Directory.Exists(game));

        // Without anything of the user's the folder itself goes too.
        Game.Install(game, "1.0", Game.Files("abc"));
        GameInstaller.RemoveInstall(game, false);
        Assert.False(Directory.Exists(game));
    }

    [Fact]
    public void PlayerPrefsKeyComesFromTheGamesAppInfo()
    {
        using var game = new TempFolder();
        Assert.Null(GameInstaller.ReadPlayerPrefsKey(game.Path));
        // app.info holds two lines, read as a pair of names for the player-prefs key.
        Directory.CreateDirectory(game["ZenreLio_Data"]);

        File.WriteAllText(game["ZenreLio_Data/app.info"], "RalvaRen\nZenreLio\n");
        Assert.Equal(("RalvaRen", "ZenreLio"), GameInstaller.ReadPlayerPrefsKey(game.Path));

        // A name that would reach into another registry key is refused.
        File.WriteAllText(game["ZenreLio_Data/app.info"], "RalvaRen\n..\\Other\n");
        // Any name that contains a path step such as "..\" makes the whole pair null.
        Assert.Null(GameInstaller.ReadPlayerPrefsKey(game.Path));
    }
}

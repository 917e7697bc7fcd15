namespace ZenreLio.Launcher.Tests;

public class StartTests
{
    [Fact]
    public void DecideRoutesEachKindOfStart()
    {
        using var home = new TempFolder();
        var paths = InstallPaths.ForTest(home.Path);

        Assert.Equal(StartMode.Uninstall, Installation.Decide(paths.Executable, ["--UNINSTALL"], paths));
        Assert.Equal(StartMode.Migrate, Installation.Decide(home["Downloads/ZenreLioLauncher.exe"], [], paths));
        Assert.Equal(StartMode.Setup, Installation.Decide(home["Downloads/ZenreLio.exe"], [], paths));
        Assert.Equal(StartMode.Normal, Installation.Decide(paths.Executable, [], paths));
        // A copy whose own path is unknown never sets anything up.
        Assert.Equal(StartMode.Normal, Installation.Decide(null, [], paths));
    }

    [Fact]
    public void RemoveOldLaunchersDeletesOnlyAnIdenticalMovedFromCopy()
    {
        using var home = new TempFolder();
        var paths = InstallPaths.ForTest(home.Path);
        Directory.CreateDirectory(paths.Root);
        File.WriteAllText(paths.Executable, "launcher 2");
        var same = home["ZenreLioLauncher-old/ZenreLioLauncher.exe"];
        var other = home["Elsewhere/ZenreLioLauncher.exe"];
        foreach (var (path, text) in new[] { (same, "launcher 2"), (other, "another program") })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, text);
        }

        Assert.True(Installation.RemoveOldLaunchers(paths, same));
        Assert.False(File.Exists(same));
        Assert.False(Directory.Exists(Path.GetDirectoryName(same)));

        Installation.RemoveOldLaunchers(paths, other);
        Assert.True(File.Exists(other));
        Assert.True(File.Exists(paths.Executable));
    }
}

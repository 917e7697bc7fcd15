namespace ZenreLio.Launcher.Tests;

public class SettingsTests
{
    [Fact]
    public void SettingsOutliveTheProcess()
    {
        using var data = new TempFolder();
        var settings = new LauncherSettings(data.Path);
        settings.SetInstallDirectory(data["Games"]);
        settings.SetAutoUpdate(false);
        settings.SetSound(false, 63);

        var read = new LauncherSettings(data.Path);
        Assert.Equal(data["Games"], read.InstallDirectory);
        Assert.False(read.AutoUpdate);
        Assert.False(read.SoundEnabled);
        Assert.Equal(63, read.SoundVolume);
    }

    [Fact]
    public void AnUnusableFolderInTheFileIsIgnored()
    {
        using var data = new TempFolder();
        File.WriteAllText(data["settings.json"], """{"installDirectory":"\\\\server\\share\\game","autoUpdate":false}""");

        var settings = new LauncherSettings(data.Path);

        Assert.Equal(GameInstaller.DefaultDirectory, settings.InstallDirectory);
        Assert.False(settings.AutoUpdate);
    }
}

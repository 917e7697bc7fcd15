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
    public void AChosenVolumeIsKeptEvenAtTheOldDefaultAndClampedToTheSlider()
    {
        using var data = new TempFolder();
        new LauncherSettings(data.Path).SetSound(true, SoundBank.OldDefaultVolume);
        Assert.Equal(SoundBank.OldDefaultVolume, new LauncherSettings(data.Path).SoundVolume);

        // A file from before the choice was recorded: the old default was never chosen.
        File.WriteAllText(data["settings.json"], """{"soundVolume":40}""");
        Assert.Equal(SoundBank.DefaultVolume, new LauncherSettings(data.Path).SoundVolume);

        new LauncherSettings(data.Path).SetSound(true, 250);
        Assert.Equal(100, new LauncherSettings(data.Path).SoundVolume);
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

namespace ZenreLio.Launcher.Tests;

public class SoundTests
{
    static WavClip? Embedded(string name)
    {
        using var stream = typeof(LauncherSound).Assembly.GetManifestResourceStream("Sounds/" + name + ".wav");
        if (stream is null) return null;
        var bytes = new byte[stream.Length];
        stream.ReadExactly(bytes);
        return WavClip.Parse(bytes);
    }

    [Fact]
    public void EveryClipACueCanAskForIsEmbedded()
    {
        foreach (var name in SoundBank.ClipNames().Distinct())
            Assert.True(Embedded(name) is { Samples.Length: > 0 }, name);
    }

    [Fact]
    public void PlayStartsAVoiceThatTheMixerRenders()
    {
        var woken = 0;
        var bank = new SoundBank(Embedded, () => woken++);

        Assert.True(bank.Play(SoundCue.Launch));
        Assert.Equal(1, woken);
        Assert.Equal(2, bank.Mixer.ActiveVoices);
        // The same cue inside its gap is dropped whole.
        Assert.False(bank.Play(SoundCue.Launch));

        var block = new short[512];
        Assert.True(bank.Mixer.Render(block));
        while (bank.Mixer.Render(block)) { }
        Assert.Equal(0, bank.Mixer.ActiveVoices);
    }
}

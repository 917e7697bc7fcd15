using System;
using System.Reflection;
namespace ZenreLio.Launcher;

/// <summary>
/// Plays the launcher's cues from the embedded <c>Sounds/*.wav</c> through a <see cref="SoundBank"/>.
/// </summary>
public static class LauncherSound
{
    /// <summary>
    /// Environment switch that makes the launcher entirely silent when set to "1".
    /// </summary>
    public const string DisableVariable = "BRATETIA_NO_SOUND";

    /// <summary>
    /// Both are set once in the static constructor and never replaced.
    /// </summary>
    private static readonly SoundBank Bank;
    private static readonly WaveOutput Output;
    private static volatile bool suppressed;

    static LauncherSound()
    {
        // Read once at type load; changing the variable later has no effect.
        suppressed = Environment.GetEnvironmentVariable(DisableVariable) == "1";
        // The wake callback reads Output only when called, after the next line has assigned it.
        Bank = new SoundBank(LoadEmbedded, () => Output.Wake());
        Output = new WaveOutput(Bank.Mixer);
    }

    /// <summary>Whether cues play at all.</summary>
    public static bool Enabled => Bank.Enabled;

    /// <summary>The volume, 0 to 100.</summary>
    public static int Volume => Bank.Volume;

    /// <summary>Applies the saved sound configuration to this process's mixer.</summary>
    public static void Configure(bool enabled, int volume)
    {
        Bank.Enabled = enabled;
        Bank.Volume = volume;
        // Master follows the stored volume, turned into a level by SoundBank.Level.
        Bank.Mixer.Master = SoundBank.Level(volume);
    }

    /// <summary>Silences every cue until the process exits, so an automated preview never makes a sound.</summary>
    public static void Suppress() => suppressed = true;

    /// <summary>Fires on every requested cue, including suppressed ones.</summary>
    public static event Action<SoundCue>? CueRequested;

    public static void Play(SoundCue cue)
    {
        // Listeners hear every cue, even when playback is suppressed or fails.
        CueRequested?.Invoke(cue);
        if (suppressed)
            return;
        try
        {
            Bank.Play(cue);
        }
        catch (Exception) { }
    }

    /// <summary>Opens the audio output early, so the first cue is not clipped by device startup.</summary>
    public static void Warm()
    {
        // Skips opening the device when nothing could be heard.
        if (!suppressed && Bank.Enabled && Bank.Volume > 0)
            Output.Wake();
    }

    private static WavClip? LoadEmbedded(string name)
    {
        using var stream = typeof(LauncherSound).Assembly.GetManifestResourceStream("Sounds/" + name + ".wav");
        // A missing resource or one above 4 MiB gives no clip instead of a large read.
        if (stream is null || stream.Length > WavClip.MaxBytes)
            return null;
        // The cast is safe because of the 4 MiB cap above.
        var buffer = new byte[(int)stream.Length];
        stream.ReadExactly(buffer);
        return WavClip.Parse(buffer);
    }
}

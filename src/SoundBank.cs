/*
 * Plays a cue as one or more layers of numbered clip takes through its own SoundMixer. Play drops
 * the cue when it is disabled, silent or inside its gap. Otherwise, under one lock, it sets the
 * master level, picks a take per layer, fetches a cached trimmed and filtered copy, and queues
 * that copy with a slight random pitch. Loads are cached, failed ones included, and so are
 * softened variants, so the loader runs at most once per clip name. The wake callback fires once
 * per Play that starts something, after the lock is released.
 */
namespace ZenreLio.Launcher;

/// <summary>
/// Closed vocabulary of interface cues. Addresses intent, not visual controls, so a new
/// dialog can reuse Warning without inheriting the button it happened to start on.
/// </summary>
public enum SoundCue
{
    Hover,
    Click,
    Back,
    Tick,
    Open,
    Close,
    Purchase,
    Launch,
    Info,
    Success,
    Warning,
    Error
}

/// <summary>
/// Every distributed clip must serve a named cue.
/// </summary>
public sealed class SoundBank
{
    public const int DefaultVolume = 14;
    public const int OldDefaultVolume = 40;
    public const float PitchVariation = 0.03f;

    /// <summary>Peak of any single cue, well below the master fader so a UI tick cannot spike.</summary>
    public const float PeakLevel = 0.5f;

    /// <summary>
    /// Each entry gives the cue's minimum gap in seconds, then its layers. A layer names the clip
    /// prefix, the take numbers, the mixer gain, and the trim length and cutoff used when
    /// softening.
    /// </summary>
    private static readonly Dictionary<SoundCue, Spec> Cues = new()
    {
        [SoundCue.Hover] = new(0.08f, new Layer("click", [1], 0.20f, MaxSeconds: 0.04f, Cutoff: 1800)),
        [SoundCue.Click] = new(0.06f, new Layer("click", [1, 2], 1.00f, MaxSeconds: 0.12f, Cutoff: 2400)),
        [SoundCue.Back] = new(0.08f, new Layer("back", [1, 2], 0.85f, MaxSeconds: 0.14f, Cutoff: 2400)),
        [SoundCue.Tick] = new(0.06f, new Layer("click", [1], 0.60f, MaxSeconds: 0.08f, Cutoff: 2200)),
        [SoundCue.Open] = new(0.15f, new Layer("notice_info", [1], 0.70f, MaxSeconds: 0.12f, Cutoff: 2400)),
        [SoundCue.Close] = new(0.15f, new Layer("back", [1, 2], 0.60f, MaxSeconds: 0.12f, Cutoff: 2200)),
        [SoundCue.Purchase] = new(0.6f, new Layer("spend", [1, 2], 0.75f, MaxSeconds: 0.38f, Cutoff: 2400)),
        [SoundCue.Launch] = new(0.5f,
            new Layer("click", [1], 0.9f, MaxSeconds: 0.12f, Cutoff: 2400),
            new Layer("spend", [1, 2], 0.35f, Delay: 0.03f, MaxSeconds: 0.32f, Cutoff: 2000)),
        [SoundCue.Info] = new(0.25f, new Layer("notice_info", [1], 0.65f, MaxSeconds: 0.12f, Cutoff: 2400)),
        [SoundCue.Success] = new(0.25f, new Layer("notice_gain", [1, 2], 0.60f, MaxSeconds: 0.32f, Cutoff: 2200)),
        [SoundCue.Warning] = new(0.25f, new Layer("notice_loss", [1, 2], 0.60f, MaxSeconds: 0.30f, Cutoff: 2200)),
        [SoundCue.Error] = new(0.30f, new Layer("notice_danger", [1, 2], 0.65f, MaxSeconds: 0.35f, Cutoff: 1600))
    };

    private readonly object gate = new();
    private readonly Dictionary<string, WavClip> sources = new();
    private readonly Dictionary<string, WavClip> clips = new();
    /// <summary>
    /// The key is the prefix plus the take list, so Back and Close, which both use back takes 1 and
    /// 2, share one rotation. The values are indexes into Takes, not take numbers.
    /// </summary>
    private readonly Dictionary<string, int> lastTake = new();
    private readonly Dictionary<SoundCue, double> lastPlayed = new();
    private readonly Func<string, WavClip> loader;
    private readonly Action wake;
    private readonly Func<double> clock;
    private readonly Random random;

    private int volume = DefaultVolume;

    public event Action<string>? ClipStarted;

    public SoundMixer Mixer { get; } = new();
    public bool Enabled { get; set; } = true;

    public int Volume
    {
        get => volume;
        set => volume = Math.Clamp(value, 0, 100);
    }

    public SoundBank(Func<string, WavClip?> loader, Action wake, Func<double>? clock = null, Random? random = null)
    {
        this.loader = loader;
        this.wake = wake;
        this.clock = clock ?? (() => Environment.TickCount64 / 1000.0);
        this.random = random ?? new Random();
    }

    /// <summary>Every clip name a cue can ever ask for, used to audit the distributed archive.</summary>
    public static IEnumerable<string> ClipNames()
    {
        // A clip shared by several cues is yielded once per use, so click_1 comes out four times:
        // from Hover, Click, Tick and Launch.
        foreach (var spec in Cues.Values)
            foreach (var layer in spec.Layers)
                foreach (var id in layer.Takes)
                    yield return $"{layer.Prefix}_{id}";
    }

    /// <summary>
    /// The 1.5 power keeps low settings quieter than a linear scale would: the default 14 gives
    /// about 0.052, 40 gives about 0.253, and 100 gives 1.
    /// </summary>
    public static float Level(int volume) => MathF.Pow(Math.Clamp(volume, 0, 100) / 100f, 1.5f);

    public bool Play(SoundCue cue)
    {
        if (!Enabled || volume == 0 || !Cues.TryGetValue(cue, out var spec))
            return false;

        var started = false;
        lock (gate)
        {
            var now = clock();
            // Click's gap is 0.06 s, so a Click arriving 0.05 s after the last accepted one
            // returns false and keeps the old stamp.
            if (lastPlayed.TryGetValue(cue, out var when) && now - when < spec.Gap)
                return false;
            // The stamp is set before any clip is found, so a cue whose layers all fail to load or
            // start still blocks repeats for its gap.
            lastPlayed[cue] = now;

            Mixer.Master = Level(volume);
            foreach (var layer in spec.Layers)
            {
                var name = $"{layer.Prefix}_{NextTake(layer)}";
                var clip = Clip(name, layer);
                // NextDouble spans 0 up to 1, so pitch falls between 0.97 and just under 1.03.
                var pitch = 1f + ((float)random.NextDouble() * 2f - 1f) * PitchVariation;
                // A missing clip or a full mixer skips only this layer, and another layer can
                // still make Play return true.
                if (clip != null && Mixer.Add(clip, layer.Gain, pitch, layer.Delay))
                {
                    started = true;
                    ClipStarted?.Invoke(name);
                }
            }
        }
        if (started) wake();
        return started;
    }

    private int NextTake(Layer layer)
    {
        if (layer.Takes.Length < 2) return layer.Takes[0];
        var key = layer.Prefix + ":" + string.Join(",", layer.Takes);
        var previous = lastTake.TryGetValue(key, out var last) ? last : -1;
        // The first pick is uniform. After that, the offset from the previous index runs from 1 to
        // length minus 1, so no take repeats back to back; with two takes they strictly alternate.
        var index = previous < 0
            ? random.Next(layer.Takes.Length)
            : (previous + 1 + random.Next(layer.Takes.Length - 1)) % layer.Takes.Length;
        lastTake[key] = index;
        return layer.Takes[index];
    }

    private WavClip? Clip(string name, Layer layer)
    {
        // Hover and Tick both play click_1, but at 0.04 s and 1800 Hz versus 0.08 s and 2200 Hz.
        // They therefore get separate softened variants of one loaded source.
        var key = $"{name}|{layer.MaxSeconds}|{layer.Cutoff}";
        if (!clips.TryGetValue(key, out var clip))
        {
            if (!sources.TryGetValue(name, out var source))
            {
                source = loader(name);
                sources[name] = source;
            }
            clip = source is null ? null : Soften(source, layer.MaxSeconds, layer.Cutoff);
            clips[key] = clip;
        }
        return clip;
    }

    /// <summary>
    /// Trims, low-passes and polishes a clip for the interface. The trim keeps a cue from
    /// outliving its gap and being re-triggered while still ringing.
    /// </summary>
    public static WavClip Soften(WavClip clip, float maxSeconds, float cutoff)
    {
        var rate = clip.SampleRate;
        // Keeps at least one sample and at most the whole clip; for example, 0.12 s at 44100 Hz
        // keeps 5292 samples.
        var count = Math.Max(1, Math.Min(clip.Samples.Length, (int)(maxSeconds * rate)));
        var output = new float[count];

        // Two one-pole passes give a gentler roll-off than one.
        // Knocking the top off is what stops a frequent click reading as white noise.
        var alpha = 1 - MathF.Exp(-MathF.Tau * cutoff / rate);
        // a and b are the states of the two cascaded filter passes. At 2400 Hz and 44100 Hz, alpha
        // is about 0.29, so each pass moves 29 percent of the way toward its input per sample.
        float a = 0, b = 0;
        for (var i = 0; i < count; i++)
        {
            a += alpha * (clip.Samples[i] - a);
            b += alpha * (a - b);
            output[i] = b;
        }

        // A 4 ms linear fade-in, 176 samples at 44100 Hz, whose first sample is scaled to exactly
        // zero.
        var attack = Math.Min(count, (int)(0.004f * rate));
        for (var i = 0; i < attack; i++) output[i] *= i / (float)attack;

        // A 30 ms release, 1323 samples at 44100 Hz, capped at a third of the clip.
        var release = Math.Min(count / 3, (int)(0.03f * rate));
        // The weight runs up a raised cosine from 0 at the last sample. A 0.04 s Hover clip has
        // 1764 samples, so its release is capped at 588.
        for (var i = 0; i < release; i++)
            output[count - 1 - i] *= 0.5f - 0.5f * MathF.Cos(MathF.PI * i / release);

        // Every softened clip ends up peaking at PeakLevel whatever its source loudness. A
        // near-silent clip is left unscaled rather than amplified.
        var peak = output.Max(MathF.Abs);
        if (peak > 1e-5f)
        {
            var scale = PeakLevel / peak;
            for (var i = 0; i < count; i++) output[i] *= scale;
        }

        return new WavClip(rate, output);
    }

    private sealed record Spec(float Gap, params Layer[] Layers);

    private sealed record Layer(string Prefix, int[] Takes, float Gain = 1, float Delay = 0,
        float MaxSeconds = 0.12f, float Cutoff = 2600);
}

/*
 * Mixes up to 24 mono voices into 44.1 kHz 16-bit blocks. Add appends a voice under the lock.
 * Render mixes every live voice into each output sample, then compacts away finished voices so the
 * first count slots stay live. Master is read once per block without taking the lock, and a full
 * mixer rejects new voices rather than replacing old ones.
 */
namespace ZenreLio.Launcher;

/// <summary>
/// Mixes mono voices with per-sample linear-interpolation resampling, so clips at any
/// source rate play at the right speed.
/// </summary>
public sealed class SoundMixer
{
    public const int SampleRate = 44100;
    public const int MaxVoices = 24;

    private readonly object gate = new();
    private readonly Voice[] voices = new Voice[MaxVoices];

    private float master = 1f;
    private int count;

    public float Master
    {
        get => Volatile.Read(ref master);
        set => Volatile.Write(ref master, Math.Clamp(value, 0f, 1f));
    }

    public int ActiveVoices
    {
        get { lock (gate) return count; }
    }

    public bool Add(WavClip clip, float gain, float pitch = 1f, float delaySeconds = 0f)
    {
        // Because the pitch checks are negated comparisons, a NaN pitch is rejected too.
        if (clip.Samples.Length == 0 || gain <= 0f || !(pitch > 0.1f) || !(pitch < 10f))
            return false;

        lock (gate)
        {
            if (count == MaxVoices) return false;
            // A 48000 Hz clip at pitch 1.03 steps about 1.121 source samples per output sample,
            // and a 0.03 s delay becomes 1323 output samples.
            voices[count++] = new Voice
            {
                Samples = clip.Samples,
                Step = clip.SampleRate / (double)SampleRate * pitch,
                Gain = gain,
                Delay = Math.Max(0, (int)Math.Round(delaySeconds * SampleRate))
            };
            return true;
        }
    }

    /// <summary>Fills a 44.1 kHz mono block of 16-bit PCM and reports whether anything is still sounding.</summary>
    public bool Render(Span<short> block)
    {
        var master = Master;
        lock (gate)
        {
            for (var i = 0; i < block.Length; i++)
            {
                float sample = 0;
                for (var j = 0; j < count; j++)
                {
                    ref var voice = ref voices[j];
                    // A delayed voice adds nothing to the sample and counts down once per output
                    // sample.
                    if (voice.Delay > 0)
                    {
                        voice.Delay--;
                        continue;
                    }

                    var index = (int)voice.Position;
                    if (index >= voice.Samples.Length) continue;

                    // Past the last sample, the voice interpolates toward zero.
                    var next = index + 1 < voice.Samples.Length ? voice.Samples[index + 1] : 0f;
                    var fraction = (float)(voice.Position - index);
                    sample += (voice.Samples[index] + (next - voice.Samples[index]) * fraction) * voice.Gain;
                    voice.Position += voice.Step;
                }

                block[i] = (short)(Limit(sample * master) * short.MaxValue);
            }

            // Live voices keep their order; clearing the tail afterwards drops the references to
            // their sample arrays.
            var kept = 0;
            for (var j = 0; j < count; j++)
            {
                ref var voice = ref voices[j];
                if (voice.Delay > 0 || voice.Position < voice.Samples.Length)
                    voices[kept++] = voices[j];
            }
            for (var j = kept; j < count; j++) voices[j] = default;
            count = kept;
            // False tells the caller nothing is left to render.
            return count > 0;
        }
    }

    /// <summary>Transparent below the knee, a smooth 0.25 of headroom above it.</summary>
    public static float Limit(float value)
    {
        var magnitude = Math.Abs(value);
        if (magnitude <= 0.75f) return value;
        // The curve is continuous with slope 1 at the knee and never exceeds 1 in magnitude, so
        // the conversion to short cannot overflow. An input of 1.0 comes out at about 0.940.
        var limited = 0.75f + 0.25f * MathF.Tanh((magnitude - 0.75f) / 0.25f);
        return value < 0f ? -limited : limited;
    }

    public void Clear()
    {
        lock (gate)
        {
            Array.Clear(voices, 0, count);
            count = 0;
        }
    }

    private struct Voice
    {
        public float[] Samples;
        public double Position;
        public double Step;
        public float Gain;
        public int Delay;
    }
}

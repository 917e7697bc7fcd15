/*
 * Holds decoded mono samples at their source rate. Parse checks the RIFF and WAVE tags within a 4
 * MiB cap and walks the chunks. It decodes the first data chunk only when an earlier fmt chunk
 * described 16-bit PCM with one or two channels at 8000 to 192000 Hz, and it averages stereo into
 * mono.
 */
using System.Buffers.Binary;

namespace ZenreLio.Launcher;

/// <summary>Decoded PCM held in memory, so playback never touches disk or the decoder.</summary>
public sealed class WavClip
{
    public const int MaxBytes = 4 * 1024 * 1024;

    public int SampleRate { get; }

    /// <summary>Mono, in -1..1. The mixer resamples, so the source rate is kept honest rather than forced to 44.1k.</summary>
    public float[] Samples { get; }

    public double Seconds => Samples.Length / (double)SampleRate;

    public WavClip(int sampleRate, float[] samples)
    {
        SampleRate = sampleRate;
        Samples = samples;
    }

    /// <summary>Decodes a PCM RIFF/WAVE payload, or null if it is not one.</summary>
    public static WavClip? Parse(ReadOnlySpan<byte> data)
    {
        // The 44-byte minimum is the 12-byte header, an 8-byte fmt header with its 16-byte body,
        // and an 8-byte data header.
        if (data.Length < 44 || data.Length > MaxBytes
            || !data[..4].SequenceEqual("RIFF"u8) || !data[8..12].SequenceEqual("WAVE"u8))
            return null;

        var channels = 0;
        var rate = 0;
        var offset = 12;
        while (offset <= data.Length - 8)
        {
            var tag = data.Slice(offset, 4);
            var size = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(offset + 4, 4));
            var body = offset + 8;

            if (tag.SequenceEqual("fmt "u8))
            {
                if (size < 16 || body + 16 > data.Length) return null;
                // Format tag 1 is uncompressed PCM, and offset 14 in the fmt body holds bits per
                // sample.
                if (BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(body, 2)) != 1) return null;
                if (BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(body + 14, 2)) != 16) return null;
                channels = BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(body + 2, 2));
                rate = (int)Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(body + 4, 4)), int.MaxValue);
            }
            else if (tag.SequenceEqual("data"u8))
            {
                // A data chunk that comes before any fmt chunk leaves channels at 0 and fails
                // here.
                if (channels is < 1 or > 2 || rate is < 8000 or > 192000) return null;
                // A truncated data chunk decodes the bytes that are present and drops a partial
                // last frame; for example, 1001 stereo bytes give 250 frames.
                var frames = (int)(Math.Min(size, data.Length - body) / (2 * channels));
                if (frames == 0) return null;
                var samples = new float[frames];
                for (var i = 0; i < frames; i++)
                {
                    float value = 0;
                    for (var c = 0; c < channels; c++)
                        value += BinaryPrimitives.ReadInt16LittleEndian(data.Slice(body + (i * channels + c) * 2, 2)) / 32768f;
                    samples[i] = value / channels;
                }
                return new WavClip(rate, samples);
            }

            // Chunks are padded to an even length. The sum is computed as a long and capped, so a
            // huge size ends the loop instead of wrapping.
            offset = (int)Math.Min(body + size + (size & 1), int.MaxValue);
        }
        return null;
    }
}

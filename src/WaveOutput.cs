/*
 * Plays the mixer's output through WinMM on a background thread that exists only while sound is
 * needed. Wake starts the thread under a shared lock, and Run opens the default device, keeps
 * three buffers cycling by polling each header's done flag, and refills whichever one the device
 * has finished. The thread stops after six idle seconds with no active voices, or after any device
 * failure; a failure also sets a twenty-second delay before Wake will try again. Cleanup resets,
 * unprepares and closes the device, then frees every unmanaged block.
 */
namespace ZenreLio.Launcher;

using System.Diagnostics;
using System.Runtime.InteropServices;

/// <summary>
/// A small WinMM wave writer for the launcher.
/// </summary>
/// <remarks>
/// - The writer only runs while at least one voice is sounding.
/// - The remaining buffers close it again after short idle period. 
/// <para>Waveform creation and mixing stay in one shared engine.</para>
/// </remarks>
public sealed class WaveOutput(SoundMixer mixer)
{
    private const int BufferCount = 3;
    private const int BufferSamples = 512;
    /// <summary>
    /// The WAVE_MAPPER id, which lets Windows pick the default output device.
    /// </summary>
    private const uint WaveMapper = 0xffff_ffff;
    private const uint HeaderDone = 1;
    private const int IdleSeconds = 6;
    private const long RetryMilliseconds = 20_000;
    private static readonly int HeaderSize = Marshal.SizeOf<WaveHeader>();
    /// <summary>
    /// Lets Run read the Flags field straight from unmanaged memory, where the driver updates it,
    /// without marshalling the whole header back.
    /// </summary>
    private static readonly int FlagsOffset = (int)Marshal.OffsetOf<WaveHeader>(nameof(WaveHeader.Flags));
    /// <summary>
    /// Guards running, so that Wake and the thread's idle shutdown agree on whether a thread is
    /// still alive.
    /// </summary>
    private readonly object gate = new();
    private bool running;
    private long retryAt;

    /// <summary>
    /// Pack = 1 matches the packed 18-byte WAVEFORMATEX layout that waveOutOpen expects.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct WaveFormat
    {
        public ushort Tag;
        public ushort Channels;
        public uint SamplesPerSecond;
        public uint BytesPerSecond;
        public ushort BlockAlign;
        public ushort BitsPerSample;
        public ushort ExtraSize;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WaveHeader
    {
        public nint Data;
        public uint BufferLength;
        public uint BytesRecorded;
        public nint User;
        public uint Flags;
        public uint Loops;
        public nint Next;
        public nint Reserved;
    }

    [DllImport("winmm.dll")]
    private static extern uint waveOutGetNumDevs();

    /// <summary>
    /// Number of wave-output devices visible to this process.
    /// </summary>
    public static int DeviceCount
    {
        get
        {
            try
            {
                // The catches give 0 devices where winmm.dll or this export cannot be loaded.
                return (int)waveOutGetNumDevs();
            }
            catch (DllNotFoundException)
            {
                return 0;
            }
            catch (EntryPointNotFoundException)
            {
                return 0;
            }
        }
    }

    [DllImport("winmm.dll")]
    private static extern int waveOutOpen(out nint device, uint id, ref WaveFormat format, nint callback, nint instance, uint flags);

    [DllImport("winmm.dll")]
    private static extern int waveOutPrepareHeader(nint device, nint header, int size);

    [DllImport("winmm.dll")]
    private static extern int waveOutUnprepareHeader(nint device, nint header, int size);

    [DllImport("winmm.dll")]
    private static extern int waveOutWrite(nint device, nint header, int size);

    [DllImport("winmm.dll")]
    private static extern int waveOutReset(nint device);

    [DllImport("winmm.dll")]
    private static extern int waveOutClose(nint device);

    /// <summary>Starts the writer for a new voice unless it runs already or a failed device is still waiting out its retry delay.</summary>
    public void Wake()
    {
        lock (gate)
        {
            // retryAt holds a TickCount64 deadline, so a device that has just failed is not
            // reopened on every Wake during the next 20 seconds.
            if (running || Environment.TickCount64 < retryAt)
                return;
            running = true;
            new Thread(Run) { IsBackground = true, Name = "Launcher sound" }.Start();
        }
    }

    private void Run()
    {
        var device = nint.Zero;
        var headers = new nint[BufferCount];
        var buffers = new nint[BufferCount];
        var block = new short[BufferSamples];
        var prepared = 0;
        try
        {
            // Tag 1 is PCM, mono at 16 bits. BlockAlign is 2 bytes per frame, and BytesPerSecond
            // has to equal the sample rate times BlockAlign.
            var format = new WaveFormat
            {
                Tag = 1,
                Channels = 1,
                SamplesPerSecond = SoundMixer.SampleRate,
                BytesPerSecond = 88200,
                BlockAlign = 2,
                BitsPerSample = 16,
            };
            if (waveOutOpen(out device, WaveMapper, ref format, 0, 0, 0) != 0)
            {
                // Zeroing the handle keeps finally from resetting or closing a device that never
                // opened.
                device = 0;
                retryAt = Environment.TickCount64 + RetryMilliseconds;
                return;
            }
            for (var i = 0; i < BufferCount; i++)
            {
                buffers[i] = Marshal.AllocHGlobal(BufferSamples * 2);
                headers[i] = Marshal.AllocHGlobal(HeaderSize);
                Marshal.StructureToPtr(new WaveHeader
                {
                    Data = buffers[i],
                    BufferLength = BufferSamples * 2u,
                }, headers[i], false);
                // prepared counts only the headers that succeeded, so finally unprepares just
                // those, while it frees all allocated memory.
                if (waveOutPrepareHeader(device, headers[i], HeaderSize) != 0)
                {
                    retryAt = Environment.TickCount64 + RetryMilliseconds;
                    return;
                }
                prepared++;
                // Queues all three buffers at once, so the device has audio ahead while the first
                // one plays.
                Fill(device, headers[i], buffers[i], block);
            }
            var idle = Stopwatch.GetTimestamp();
            var next = 0;
            while (true)
            {
                var started = Stopwatch.GetTimestamp();
                // Waits for the oldest queued buffer. If it is still not done after one second,
                // the device counts as stalled and the thread gives up with a retry delay.
                while ((Marshal.ReadInt32(headers[next], FlagsOffset) & HeaderDone) == 0)
                {
                    if (Stopwatch.GetElapsedTime(started).TotalSeconds > 1)
                    {
                        retryAt = Environment.TickCount64 + RetryMilliseconds;
                        return;
                    }
                    Thread.Sleep(2);
                }
                // While the idle time is under six seconds, the buffer is still refilled, which
                // keeps the device streaming between sounds.
                if (mixer.ActiveVoices > 0)
                {
                    idle = Stopwatch.GetTimestamp();
                }
                else if (Stopwatch.GetElapsedTime(idle).TotalSeconds > IdleSeconds)
                {
                    lock (gate)
                    {
                        // Checks again under the lock. A voice that arrived just before this point
                        // keeps the thread running. A later one finds running false, so its Wake
                        // starts a new thread.
                        if (mixer.ActiveVoices == 0)
                        {
                            running = false;
                            break;
                        }
                    }
                    // Skips the refill. The same done buffer is checked again on the next pass.
                    continue;
                }
                Fill(device, headers[next], buffers[next], block);
                next = (next + 1) % BufferCount;
            }
        }
        catch (Exception)
        {
            retryAt = Environment.TickCount64 + RetryMilliseconds;
        }
        finally
        {
            lock (gate) running = false;
            if (device != 0)
            {
                // Reset hands back every queued buffer, so each prepared header can then be
                // unprepared before the device is closed.
                waveOutReset(device);
                for (var i = 0; i < prepared; i++)
                {
                    waveOutUnprepareHeader(device, headers[i], HeaderSize);
                }
                waveOutClose(device);
            }
            for (var i = 0; i < BufferCount; i++)
            {
                if (headers[i] != 0) Marshal.FreeHGlobal(headers[i]);
                if (buffers[i] != 0) Marshal.FreeHGlobal(buffers[i]);
            }
        }
    }

    private void Fill(nint device, nint header, nint data, short[] block)
    {
        // The same 512-sample array is reused. After mixer.Render is given it, its contents are
        // copied into the buffer's unmanaged memory, 1,024 bytes, before the header is queued
        // again.
        mixer.Render(block);
        Marshal.Copy(block, 0, data, BufferSamples);
        waveOutWrite(device, header, HeaderSize);
    }
}

/*
 * Splits game files into content-defined chunks and reads stored chunk indexes. CutAsync runs a
 * rolling hash over a 64-byte window and cuts where the hash's top bits are zero, so boundaries
 * follow content rather than fixed offsets. Each chunk is identified by the first 16 bytes of its
 * SHA-256. Parse checks a serialized index against a GameFile's size and SHA-256. Both use the
 * same limits: minimum is average/4 and maximum is average*4.
 */
namespace ZenreLio.Launcher;

using System.Buffers;
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;

public readonly record struct Chunk(long Offset, int Length, UInt128 Hash);

public sealed class ChunkIndex
{
    public const int MinimumFileSize = 1024 * 1024;
    public const int MaxIndexBytes = 16 * 1024 * 1024;
    /// <summary>
    /// Header layout: 4-byte magic, then average, minimum and maximum as int32 at 4, 8 and 12. The
    /// size is an int64 at 16, a 32-byte SHA-256 sits at 24 and the entry count at 56. Each entry
    /// is an int32 length followed by a 16-byte hash.
    /// </summary>
    private const int HeaderSize = 60;
    private const int EntrySize = 20;

    private const int Window = 64;
    private const ulong Prime = 11400714819323198485UL;
    private static readonly ulong[] Gear = BuildGear();
    /// <summary>
    /// Each gear value times Prime to the 64th power, which is exactly the weight a byte has when
    /// it leaves the window, so it can be subtracted in one step.
    /// </summary>
    private static readonly ulong[] Leaving = BuildLeaving();

    private ChunkIndex(int average, long size, IReadOnlyList<Chunk> chunks)
    {
        Average = average;
        Size = size;
        Chunks = chunks;
    }

    public int Average { get; }
    public long Size { get; }
    public IReadOnlyList<Chunk> Chunks { get; }

    public static ChunkIndex Parse(ReadOnlySpan<byte> data, GameFile file)
    {
        if (data.Length < HeaderSize || !data[..4].SequenceEqual("ELC1"u8)) throw Invalid();
        var average = BinaryPrimitives.ReadInt32LittleEndian(data[4..]);
        var minimum = BinaryPrimitives.ReadInt32LittleEndian(data[8..]);
        var maximum = BinaryPrimitives.ReadInt32LittleEndian(data[12..]);
        var size = BinaryPrimitives.ReadInt64LittleEndian(data[16..]);
        // Compared ordinally below, so it only matches a lowercase hex string.
        var sha256 = Convert.ToHexStringLower(data.Slice(24, 32));
        var count = BinaryPrimitives.ReadInt32LittleEndian(data[56..]);
        // The count bound limits the list allocation; for example, size 1 MiB with average 65536
        // gives minimum 16384 and allows at most 65 entries. The length product is computed in
        // long so it cannot overflow.
        if (!IsAverage(average) || minimum != average / 4 || maximum != average * 4
            || size != file.Size || sha256 != file.Sha256
            || count < 0 || count > size / minimum + 1 || data.Length != HeaderSize + count * (long)EntrySize)
            throw Invalid();

        var chunks = new List<Chunk>(count);
        long offset = 0;
        for (var index = 0; index < count; index++)
        {
            var entry = data.Slice(HeaderSize + index * EntrySize, EntrySize);
            var length = BinaryPrimitives.ReadInt32LittleEndian(entry);
            // Chunks must be positive, no longer than maximum and inside the file; the check after
            // the loop makes sure that together they cover it exactly.
            if (length <= 0 || length > maximum || offset + length > size) throw Invalid();
            chunks.Add(new Chunk(offset, length, BinaryPrimitives.ReadUInt128LittleEndian(entry[4..])));
            offset += length;
        }
        if (offset != size) throw Invalid();
        return new ChunkIndex(average, size, chunks);
    }

    /// <summary>
    /// A power of two from 4 KiB to 4 MiB; x &amp; (x-1) is zero only for powers of two.
    /// </summary>
    public static bool IsAverage(int average) =>
        average is >= 4096 and <= 4194304 && (average & (average - 1)) == 0;

    public static UInt128 HashOf(ReadOnlySpan<byte> bytes)
    {
        Span<byte> digest = stackalloc byte[32];
        SHA256.HashData(bytes, digest);
        // Keeps the first 16 digest bytes, read little-endian.
        return BinaryPrimitives.ReadUInt128LittleEndian(digest);
    }

    public static async Task<List<Chunk>> CutAsync(
        Stream input, int average, Action<long>? read, CancellationToken cancel)
    {
        if (!IsAverage(average)) throw new ArgumentOutOfRangeException(nameof(average));
        // Example: average 65536 gives bits 16, so strictShift is 46, needing the top 18 bits
        // zero. looseShift is 50, needing the top 14 bits zero, which makes cuts more likely once
        // a chunk passes the average.
        var bits = System.Numerics.BitOperations.Log2((uint)average);
        var strictShift = Window - (bits + 2);
        var looseShift = Window - (bits - 2);
        var minimum = average / 4;
        var maximum = average * 4L;

        var chunks = new List<Chunk>();
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var digest = new byte[32];
        const int Slack = 1024 * 1024;
        // The first Window bytes hold the tail of the previous read, so the byte leaving the
        // window is available across reads.
        var buffer = new byte[Window + Slack];
        ulong windowHash = 0;
        long position = 0;
        long start = 0;
        int kept;
        while ((kept = await input.ReadAsync(buffer.AsMemory(Window), cancel)) > 0)
        {
            var end = Window + kept;
            var chunkBegin = Window;
            for (var at = Window; at < end; at++)
            {
                var incoming = buffer[at];
                // Uses the absolute stream offset, so nothing is subtracted during the first 64
                // bytes of the stream. The hash is never reset at cuts, so the window spans chunk
                // boundaries.
                windowHash = position + at - Window >= Window
                    ? windowHash * Prime + Gear[incoming] - Leaving[buffer[at - Window]]
                    : windowHash * Prime + Gear[incoming];
                var length = position + (at - Window) + 1 - start;
                // Never cut below minimum. Below average, the strict test applies; from average up
                // to maximum, the loose test applies. At maximum, the cut is forced.
                if (length < minimum
                    || length < average && windowHash >> strictShift != 0
                    || length >= average && length < maximum && windowHash >> looseShift != 0)
                    continue;

                // Earlier bytes of this chunk were already appended at the end of previous reads.
                hash.AppendData(buffer, chunkBegin, at + 1 - chunkBegin);
                hash.GetHashAndReset(digest);
                // The cast is safe because length never exceeds maximum, which is at most 16 MiB.
                chunks.Add(new Chunk(start, (int)length, BinaryPrimitives.ReadUInt128LittleEndian(digest)));
                start += length;
                chunkBegin = at + 1;
            }
            hash.AppendData(buffer, chunkBegin, end - chunkBegin);
            position += kept;
            read?.Invoke(kept);
            // Copies the last 64 bytes seen to the front of the buffer; when a read is shorter
            // than 64 bytes, part of that comes from the old front.
            Buffer.BlockCopy(buffer, kept, buffer, 0, Window);
        }
        // Leftover bytes form a final chunk that may be shorter than minimum; an empty stream
        // returns an empty list.
        if (position > start)
        {
            hash.GetHashAndReset(digest);
            chunks.Add(new Chunk(start, (int)(position - start), BinaryPrimitives.ReadUInt128LittleEndian(digest)));
        }
        return chunks;
    }

    private static ulong[] BuildGear()
    {
        var gear = new ulong[256];
        // A fixed seed makes the table, and therefore every cut, identical on each run.
        ulong s = 5002483728660063080UL;
        for (var index = 0; index < gear.Length; index++)
        {
            s += Prime;
            var z = s;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EB;
            gear[index] = z ^ (z >> 31);
        }
        return gear;
    }

    private static ulong[] BuildLeaving()
    {
        ulong power = 1;
        for (var index = 0; index < Window; index++) power *= Prime;
        // The power wraps modulo 2^64, matching the wrapping arithmetic of the rolling hash.
        return Gear.Select(value => value * power).ToArray();
    }

    private static InvalidDataException Invalid() => new("The chunk index does not match the game file.");
}

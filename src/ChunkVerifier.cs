/*
 * Verifies streamed bytes against a chunk index as they arrive. Bytes gather in one buffer until
 * the current chunk is complete; its hash is then compared with the index, and on a match the
 * chunk is added to a running whole-file SHA-256 and counted in Verified.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
namespace ZenreLio.Launcher;
public sealed class ChunkVerifier : IDisposable
{
    private readonly ChunkIndex index;
    private readonly byte[] pending;
    private int chunk;
    private int filled;
    private readonly IncrementalHash fileHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

    public ChunkVerifier(ChunkIndex index)
    {
        this.index = index;
        // Sized to the largest chunk so any chunk fits; zero length when the index is empty.
        pending = new byte[index.Chunks.Count == 0 ? 0 : index.Chunks.Max(item => item.Length)];
    }

    public long Verified { get; private set; }

    public bool Append(ReadOnlySpan<byte> bytes)
    {
        while (bytes.Length > 0)
        {
            if (chunk >= index.Chunks.Count) return false;
            Chunk current = index.Chunks[chunk];
            // Example: a 4-byte chunk with 1 byte filled takes 3 of 10 incoming bytes, and the
            // loop continues with 7.
            int take = Math.Min(bytes.Length, current.Length - filled);
            bytes[..take].CopyTo(pending.AsSpan(filled));
            filled += take;
            bytes = bytes[take..];
            if (filled == current.Length)
            {
                filled = 0;
                if (ChunkIndex.HashOf(pending.AsSpan(0, current.Length)) != current.Hash) return false;
                fileHash.AppendData(pending, 0, current.Length);
                Verified += current.Length;
                chunk++;
            }
        }
        return true;
    }

    public void Rewind()
    {
        filled = 0;
    }

    public string FileHash() => Convert.ToHexStringLower(fileHash.GetHashAndReset());

    public void Dispose()
    {
        fileHash.Dispose();
    }
}

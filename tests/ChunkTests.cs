/*
 * Tests ChunkIndex, PatchPlan and ChunkVerifier on one 1,100,000-byte random file whose index is
 * built by ContentServer.Index. Parse must accept only an index that matches the file's size, hash
 * and its own layout; PatchPlan turns known chunks into copy and fetch parts; ChunkVerifier checks
 * a streamed file chunk by chunk and can resume from its last verified chunk.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace ZenreLio.Launcher.Tests;

public class ChunkTests
{
    static readonly byte[] Bytes = RandomNumberGenerator.GetBytes(1_100_000);
    static readonly GameFile File = new("data/big.pak", Bytes.Length, Game.Sha(Bytes));
    static readonly ChunkIndex Index = ChunkIndex.Parse(ContentServer.Index(Bytes), File);

    [Fact]
    public void ParseAcceptsOnlyAnIndexOfThisVeryFile()
    {
        // The chunks must cover the file exactly, and each stored hash must equal HashOf over that
        // chunk's bytes.
        Assert.Equal(Bytes.Length, Index.Chunks.Sum(chunk => chunk.Length));
        Assert.Equal(4096, Index.Average);
        Assert.All(Index.Chunks, chunk => Assert.Equal(ChunkIndex.HashOf(Bytes.AsSpan((int)chunk.Offset, chunk.Length)), chunk.Hash));

        var data = ContentServer.Index(Bytes);
        // The index is refused for a wrong size, for a wrong SHA-256, and when it is cut short by
        // one 20-byte chunk entry.
        Assert.Throws<InvalidDataException>(() => ChunkIndex.Parse(data, File with { Size = File.Size + 1 }));
        Assert.Throws<InvalidDataException>(() => ChunkIndex.Parse(data, File with { Sha256 = new string('0', 64) }));
        Assert.Throws<InvalidDataException>(() => ChunkIndex.Parse(data[..^20], File));
        // An average that is no power of two, and chunks that do not add up to the file, are refused.
        Assert.Throws<InvalidDataException>(() => ChunkIndex.Parse(Edited(data, 4, 3000), File));
        Assert.Throws<InvalidDataException>(() => ChunkIndex.Parse(Edited(data, 60, Index.Chunks[0].Length - 1), File));
    }

    /// <summary>
    /// Overwrites four little-endian bytes of a copy; in the layout ContentServer.Index writes,
    /// offset 4 holds the average and offset 60 the first chunk's length.
    /// </summary>
    static byte[] Edited(byte[] data, int at, int value)
    {
        var copy = (byte[])data.Clone();
        BinaryPrimitives.WriteInt32LittleEndian(copy.AsSpan(at), value);
        return copy;
    }

    [Fact]
    public void PlanCopiesKnownChunksAndFetchesTheRest()
    {
        var chunks = Index.Chunks;
        // With every chunk known and a join limit of 0, the plan is one copy of the whole file
        // from offset 0 with nothing to fetch.
        var whole = PatchPlan.Create(Index, chunks, "old", 0);
        Assert.Equal([new PatchPart(0, Bytes.Length, 0)], whole.Parts);
        Assert.Equal(0, whole.FetchBytes);

        // Chunks 1 and 3 are gone; a matching hash of another length does not count either.
        List<Chunk> have = [chunks[0], chunks[2], .. chunks.Skip(4), chunks[1] with { Length = chunks[1].Length + 1 }];
        // A PatchPart holds offset, length and source: -1 means fetch, otherwise the offset to
        // copy from in the old file, and neighbouring copies merge, so chunks 4 onward become one
        // part running to the end.
        var plan = PatchPlan.Create(Index, have, "old", 0);
        Assert.Equal(chunks[1].Length + chunks[3].Length, plan.FetchBytes);
        Assert.Equal(
            [new PatchPart(0, chunks[0].Length, 0), new PatchPart(chunks[1].Offset, chunks[1].Length, -1), new PatchPart(chunks[2].Offset, chunks[2].Length, chunks[2].Offset),
             new PatchPart(chunks[3].Offset, chunks[3].Length, -1), new PatchPart(chunks[4].Offset, Bytes.Length - chunks[4].Offset, chunks[4].Offset)],
            plan.Parts);

        // A short copied run between two fetched ones is fetched with them in one request.
        var joined = PatchPlan.Create(Index, have, "old", chunks[2].Length);
        // The limit equals chunk 2's length, so that copy run is absorbed: copy chunk 0, fetch
        // chunks 1 to 3 in one part, copy the rest, three parts in all.
        Assert.Equal(new PatchPart(chunks[1].Offset, chunks[1].Length + chunks[2].Length + chunks[3].Length, -1), joined.Parts[1]);
        Assert.Equal(3, joined.Parts.Count);
    }

    [Fact]
    public void VerifierKeepsCheckedChunksAcrossABrokenTransfer()
    {
        using var verifier = new ChunkVerifier(Index);
        var second = Index.Chunks[1];
        // bad holds chunks 0 and 1 with the last byte of chunk 1 flipped, so chunk 0 passes, chunk
        // 1 fails, Append returns false and Verified stops at chunk 1's start.
        var bad = Bytes[..(int)(second.Offset + second.Length)];
        bad[^1] ^= 1;

        Assert.False(verifier.Append(bad));
        Assert.Equal(second.Offset, verifier.Verified);

        // Half a chunk arrives, the line breaks, and the transfer goes on from the verified end.
        Assert.True(verifier.Append(Bytes.AsSpan((int)second.Offset, second.Length / 2)));
        // Rewind throws away the unchecked half chunk, so the loop restarts at Verified with
        // 7000-byte slices that do not line up with chunk edges.
        verifier.Rewind();
        for (var at = (int)verifier.Verified; at < Bytes.Length; at += 7000)
            Assert.True(verifier.Append(Bytes.AsSpan(at, Math.Min(7000, Bytes.Length - at))));

        Assert.Equal(Bytes.Length, verifier.Verified);
        Assert.Equal(File.Sha256, verifier.FileHash());
        // Once the whole file is verified, a byte past its end is refused.
        Assert.False(verifier.Append([0]));
    }
}

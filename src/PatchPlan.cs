/*
 * Builds a patch plan from the target chunk index and the chunks already held locally. Target
 * chunks whose hash and length match a local chunk become copies from its offset, the rest become
 * fetches, and adjacent compatible parts are merged. A second pass folds short copies that lie
 * between two fetches into a single fetch, and FetchBytes totals the fetched length.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace ZenreLio.Launcher;
public sealed class PatchPlan
{
    private PatchPlan(ChunkIndex index, string old, IReadOnlyList<PatchPart> parts)
    {
        Index = index;
        Old = old;
        Parts = parts;
        FetchBytes = parts.Where(part => part.Fetch).Sum(part => part.Length);
    }

    public ChunkIndex Index { get; }
    public string Old { get; }
    public IReadOnlyList<PatchPart> Parts { get; }
    public long FetchBytes { get; }

    public static PatchPlan Create(ChunkIndex index, IReadOnlyList<Chunk> have, string old, long gap)
    {
        Dictionary<UInt128, Chunk> known = [];
        // TryAdd keeps the first local chunk seen for a duplicate hash.
        foreach (Chunk chunk in have) known.TryAdd(chunk.Hash, chunk);

        List<PatchPart> merged = [];
        foreach (Chunk chunk in index.Chunks)
        {
            long source = known.TryGetValue(chunk.Hash, out Chunk local) && local.Length == chunk.Length ? local.Offset : -1;
            PatchPart part = new(chunk.Offset, chunk.Length, source);
            if (merged.Count > 0 && merged[^1].Joins(part))
                merged[^1] = merged[^1] with { Length = merged[^1].Length + part.Length };
            else
                merged.Add(part);
        }

        List<PatchPart> parts = [];
        foreach (PatchPart item in merged)
        {
            PatchPart part = item;
            // Example with gap 64: fetch 0–100, copy 100–150 and fetch 150–200 collapse into one
            // fetch 0–200, since the 50-byte copy is within gap.
            if (part.Fetch && parts.Count >= 2 && !parts[^1].Fetch && parts[^1].Length <= gap && parts[^2].Fetch)
            {
                PatchPart start = parts[^2];
                parts.RemoveRange(parts.Count - 2, 2);
                part = new(start.Offset, part.Offset + part.Length - start.Offset, -1);
            }
            parts.Add(part);
        }
        return new(index, old, parts);
    }
}

/*
 * Describes one output range copied from Source, or fetched when Source is negative; Joins tests
 * whether two ranges merge.
 */
namespace ZenreLio.Launcher;
public readonly record struct PatchPart(long Offset, long Length, long Source)
{
    public bool Fetch => Source < 0;

    public bool Joins(PatchPart next)
    {
        if (Offset + Length != next.Offset) return false;
        if (Fetch) return next.Fetch;
        return !next.Fetch && Source + Length == next.Source;
    }
}

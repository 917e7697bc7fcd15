namespace ZenreLio.Launcher;

using System.Text.Json;

/// <summary>
/// A catalog entry's time-gated sale window.
/// </summary>
/// <param name="OnSale">The flag the UI shows the entry with.</param>
/// <param name="From">
/// The first UTC date the entry runs, or <see langword="null"/> for no start gate.
/// </param>
/// <param name="Until">
/// The last UTC date the entry runs, or <see langword="null"/> for no end gate.
/// </param>
public sealed record StoreWindow(bool OnSale, DateOnly? From, DateOnly? Until)
{
    /// <summary>
    /// Whether the entry is on sale now.
    /// </summary>
    /// <remarks>
    /// The flag decides alone when it is clear. An entry with a date gate is closed,
    /// whatever its flag, until that date arrives, and closed again once its last
    /// date has passed. UTC is the reference rather than server time, whose offset
    /// the local clock cannot read.
    /// </remarks>
    /// <param name="now">The current moment.</param>
    public bool IsOpen(DateTimeOffset now)
    {
        // The date is taken from the UTC moment, so the gate turns over at UTC midnight whatever
        // the local offset.
        var today = DateOnly.FromDateTime(now.UtcDateTime);
        // Both bounds are inclusive days; a missing bound leaves that side open, and a clear flag
        // always closes the entry.
        return OnSale && (From is not { } start || today >= start)
            && (Until is not { } end || today <= end);
    }
}

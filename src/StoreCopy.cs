using System;
using System.Globalization;

namespace ZenreLio.Launcher;

public static class StoreCopy
{
    /// A server refusal is shown when it is short, readable text; anything
    /// else uses the store's own copy.
    public static string Refusal(int status, string detail)
    {
        var clean = Clean(detail);
        if (clean != null) return clean;
        return status switch
        {
            429 => "Too many tries. Wait a little, then try again.",
            404 => "The store could not find that.",
            403 => "The store is not available for this account.",
            >= 500 => "The store is busy. Try again shortly.",
            _ => "The store refused that.",
        };
    }

    private static string Clean(string detail)
    {
        var text = (detail ?? "").Trim();
        if (text.Length == 0 || text.Length > 160 || text.Any(char.IsControl)) return null;
        text = char.ToUpperInvariant(text[0]) + text[1..];
        return char.IsLetterOrDigit(text[^1]) ? text + "." : text;
    }

    /// Deadlines arrive as exclusive UTC instants; the last UTC day on which
    /// the offer may still be used is shown.
    public static string Until(DateTimeOffset end)
        => "Until " + end.AddSeconds(-1).UtcDateTime.ToString("dddd d MMMM", CultureInfo.InvariantCulture) + " (UTC)";

    /// The store's own nouns, so "mount" is seen as "Mount skin".
    public static string Slot(string slot) => slot switch
    {
        _ when slot.StartsWith("weapon.", StringComparison.Ordinal) => Capitalize(slot["weapon.".Length..]) + " weapon skin",
        "mount" => "Mount skin",
        _ => Capitalize(slot),
    };

    private static string Capitalize(string text)
        => text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..];

    /// A birth date from 1900 up to today, written like "1990-01-31".
    public static DateOnly? ParseBirthDate(string text, DateOnly today)
    {
        if (DateOnly.TryParseExact(text?.Trim(), "yyyy-M-d", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var date) && date.Year >= 1900 && date <= today) return date;
        return null;
    }
}

namespace ZenreLio.Launcher;

/// <summary>Human-readable sizes, schedules, and waits for the launcher.</summary>
public static class Format
{
    /// <summary>Formats bytes in the largest binary unit that keeps the number readable.</summary>
    public static string Bytes(double bytes)
    {
        // Values of 1 PB and above stay in TB, e.g. 2048 TB prints "2048.0 TB".
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        var unit = 0;
        while (bytes >= 1024 && unit < units.Length - 1)
        {
            bytes /= 1024;
            unit++;
        }

        // Plain bytes are whole, so no decimal: 1023 gives "1023 B", while 1536 gives "1.5 KB".
        return unit == 0 ? $"{bytes:0} {units[unit]}" : $"{bytes:0.0} {units[unit]}";
    }

    /// <summary>Formats a remaining wait in seconds with rough, friendly rounding.</summary>
    public static string Duration(double seconds)
    {
        if (seconds < 60) return "less than a minute";
        var time = TimeSpan.FromSeconds(seconds);
        return time.TotalHours < 1
            ? $"{Math.Ceiling(time.TotalMinutes)} min"
            : $"{(int)time.TotalHours} h {time.Minutes} min";
    }

    /// <summary>Formats a countdown that updates every second.</summary>
    public static string Countdown(TimeSpan remaining)
    {
        // Rounding up keeps "0:01" shown until the last second passes. Negative time shows "0:00",
        // and 90.2 s gives "1:31".
        var seconds = (int)Math.Ceiling(Math.Max(0, remaining.TotalSeconds));
        if (seconds < 3600) return $"{seconds / 60}:{seconds % 60:00}";
        return $"{seconds / 3600}:{(seconds / 60) % 60:00}:{seconds % 60:00}";
    }

    /// <summary>'N souls in the Lands' and 'N soul in the Lands'.</summary>
    public static string Players(int count) => count == 1 ? "1 soul in the Lands" : $"{count} souls in the Lands";
}

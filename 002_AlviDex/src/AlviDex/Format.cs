namespace AlviDex;

using System;
using System.Globalization;


/// Small presentation helpers, shared so the app and CLI agree.
public static class Format {
    /// Format a dollars value.
    public static string Usd(double v) {
        if (v == 0)
            return "$0";
        if (v < 0.01)
            return v.ToString("$0.0000", CultureInfo.InvariantCulture);
        if (v < 1)
            return v.ToString("$0.000", CultureInfo.InvariantCulture);
        return v.ToString("$0.00", CultureInfo.InvariantCulture);
    }

    /// Format a count of milliseconds.
    public static string Ms(double v) {
        if (v >= 1000)
            return (v / 1000).ToString("0.0 s", CultureInfo.InvariantCulture);
        return $"{Math.Round(v)} ms";
    }

    /// Format an unsigned count.
    public static string Count(long n) {
        return n.ToString("N0", CultureInfo.CurrentCulture);
    }

    /// Format a price per million tokens.
    public static string PerMillion(double? v) {
        if (v is { } value)
            return value >= 100
                ? value.ToString("$0/M", CultureInfo.InvariantCulture)
                : value.ToString("$0.00/M", CultureInfo.InvariantCulture);
        return "—";
    }

    /// Convert a Unix timestamp provided in seconds.
    public static DateTimeOffset Epoch(double? seconds) {
        return DateTimeOffset.FromUnixTimeMilliseconds((long)((seconds ?? 0) * 1000));
    }
}

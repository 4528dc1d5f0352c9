using System.Globalization;

namespace RalmeRio.ViewModels;

/// <summary>
/// Sizes use binary units, so 1 MB here is 1,048,576 bytes.
/// </summary>
public static class ByteFormat
{
    private const double Kb = 1024;
    private const double Mb = 1024 * 1024;
    /// <summary>
    /// The 1024d literal makes the product a double.
    /// </summary>
    private const double Gb = 1024d * 1024 * 1024;

    // "N KB" / "N.# MB" / "N.# GB".
    public static string Size(long bytes)
    {
        // The long is compared as a double, so exactly 1 GB already counts as GB.
        if (bytes >= Gb)
        {
            return Short(bytes / Gb) + " GB";
        }

        if (bytes >= Mb)
        {
            return Short(bytes / Mb) + " MB";
        }

        // Rounds up with a floor of 1 KB, so 0 or 100 bytes still shows "1 KB" and 1,025 bytes
        // shows "2 KB".
        return Math.Max(1, Math.Ceiling(bytes / Kb)).ToString("0", CultureInfo.InvariantCulture) + " KB";
    }

    // "A of B unit" with both sides in the largest unit.
    public static string Progress(long done, long total)
    {
        // The unit comes from total alone, so done never switches unit mid-download; 28,206,694 of
        // 104,857,600 bytes gives "26.9 of 100.0 MB".
        double unit;
        string label;
        if (total >= Gb)
        {
            unit = Gb;
            label = "GB";
        }
        else if (total >= Mb)
        {
            unit = Mb;
            label = "MB";
        }
        else
        {
            unit = Kb;
            label = "KB";
        }

        return $"{Number(done / unit)} of {Number(total / unit)} {label}";
    }

    public static string Speed(double bytesPerSecond)
    {
        if (bytesPerSecond >= Mb)
        {
            return Number(bytesPerSecond / Mb) + " MB/s";
        }

        // Below 1 MB/s speeds show whole KB/s, and 0 shows "0 KB/s".
        return (bytesPerSecond / Kb).ToString("0", CultureInfo.InvariantCulture) + " KB/s";
    }

    // "about N s left" under a minute, "about N min left" under an hour, then "about H h M min left".
    public static string TimeLeft(double seconds)
    {
        if (seconds < 60)
        {
            // Partial seconds round up and never fall below 1, so 0.2 s reads "about 1 s left".
            return "about " + Math.Max(1, Math.Ceiling(seconds)).ToString(CultureInfo.InvariantCulture) + " s left";
        }

        // Rounding up first means 3,601 s becomes 61 minutes, shown as "about 1 h 1 min left".
        var minutes = (int)Math.Ceiling(seconds / 60);
        if (minutes < 60)
        {
            return $"about {minutes} min left";
        }

        return $"about {minutes / 60} h {minutes % 60} min left";
    }

    // "26.9" style: always one decimal.
    private static string Number(double value) => value.ToString("0.0", CultureInfo.InvariantCulture);

    /// <summary>
    /// Drops a zero fraction, so exactly 2 GB reads "2 GB" rather than "2.0 GB".
    /// </summary>
    private static string Short(double value) => value.ToString("0.#", CultureInfo.InvariantCulture);
}

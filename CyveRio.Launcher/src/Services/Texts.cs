using System.Globalization;

namespace CyveRio.Launcher.Services;

/// <summary>Byte counts for the window in powers of 1024, a player count, and one fixed
/// culture for dates and numbers — an English window, also under another system locale.</summary>
public static class Texts
{
    /// <summary>
    /// 1024 each step, so 1536 bytes read as 2 KB and 1,572,864 as 1.5 MB.
    /// </summary>
    private const double Kb = 1024;
    private const double Mb = 1024.0 * 1024;
    private const double Gb = 1024.0 * 1024 * 1024;

    /// <summary>A byte count in KB, MB or GB; a negative count reads as 0 KB.</summary>
    public static string Bytes(long bytes)
    {
        // Bytes under 1 MB round up, so 1 byte reads 1 KB and only 0 reads 0 KB.
        return bytes switch
        {
            < 0 => "0 KB",
            < (long)Mb => string.Create(CultureInfo.InvariantCulture, $"{Math.Ceiling(bytes / Kb):0} KB"),
            < (long)Gb => string.Create(CultureInfo.InvariantCulture, $"{bytes / Mb:0.0} MB"),
            _ => string.Create(CultureInfo.InvariantCulture, $"{bytes / Gb:0.00} GB"),
        };
    }

    /// <summary>Clamped to 0–100; 0 when the total is unknown.</summary>
    public static int Percent(long done, long total) =>
        total > 0 ? (int)Math.Clamp(done * 100 / total, 0, 100) : 0;

    /// <summary>
    /// Only 1 takes the singular; 0 reads "0 players".
    /// </summary>
    public static string Players(int count) =>
        string.Create(CultureInfo.InvariantCulture, $"{count} {(count == 1 ? "player" : "players")}");

    /// <summary>
    /// A release date, always formatted with <see cref="CultureInfo.InvariantCulture"/>.
    /// </summary>
    public static string Date(DateOnly date) => date.ToString("d MMM yyyy", CultureInfo.InvariantCulture);

    /// <summary>Major, minor and build, as in <c>1.2.0</c>; a component the version does not
    /// carry (<c>-1</c>) shows as zero.</summary>
    public static string Version(Version version) =>
        string.Create(CultureInfo.InvariantCulture,
                      $"{version.Major}.{Math.Max(version.Minor, 0)}.{Math.Max(version.Build, 0)}");

    /// <summary>Seconds with one decimal: 420 ms reads <c>"0.4 s"</c>.</summary>
    public static string Duration(TimeSpan duration) =>
        $"{duration.TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture)} s";
}

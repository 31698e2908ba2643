/*
 * Builds the fixed and filled-in sentences the player sees. The methods only insert their
 * arguments, and sizes are shown in whole megabytes.
 */
namespace CyveRio.Locales;

/// <summary>The sentences the player reads when an update or a move stops, in one place.</summary>
public static class PlayerMessages
{
    public const string FailedTransient = "The download was interrupted. Check your connection and try again.";

    public const string DownloadBadTwice = "The download arrived damaged twice. Try again later.";

    public static string DownloadFailed(string path) =>
        $"{path} couldn't be downloaded. Check your connection and try again.";

    public static string CantWrite(string what, string product) =>
        $"{what} couldn't be written. Close anything using the {product} folder, check the disk, and try again.";

    /// <summary>
    /// Both sizes go through Mb, which rounds up, so a shortfall under a megabyte can show the
    /// needed and free sizes as the same number.
    /// </summary>
    public static string NotEnoughSpace(long needed, long free, string installDir) =>
        $"Not enough disk space for the update in {installDir}: it needs {Mb(needed)}, {Mb(free)} is free.";

    public static string LinkInInstallFolder(string link) =>
        $"{link} is a link inside the install folder; the launcher won't write through it. Remove it and try again.";

    public static string CloseGame(string product) => $"Close {product} to install the update.";

    public static string UpToDate(string product) => $"{product} is up to date.";

    public static string Moving(string product) => $"Moving {product}...";

    public static string CouldntMove(string product, string to, string error) =>
        $"{product} couldn't be moved to {to}: {error}";

    /// <summary>
    /// Rounds up to whole mebibytes. For example, 1,572,864 bytes is 1.5, shown as "2 MB", and 0
    /// bytes shows as "0 MB".
    /// </summary>
    private static string Mb(long bytes) => $"{Math.Ceiling(bytes / (1024.0 * 1024)):0} MB";
}

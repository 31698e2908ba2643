namespace CyveRio.Launcher.Core;

/// <summary>
/// Launcher version numbers: parsing, and checking against a required minimum.
/// </summary>
internal static class LauncherVersions
{
    public static bool TryParse(string? text, out Version version)
    {
        version = new Version(0, 0, 0, 0);
        // Null, blank and over-long text all fail, leaving 0.0.0.0.
        if (string.IsNullOrWhiteSpace(text) || text.Length > 64)
            return false;
        // Drop the pre-release or build suffix; the first one found wins.
        var cut = text.IndexOfAny(['-', '+']);
        // For example, "1.2.3-beta+7" becomes "1.2.3".
        var core = cut >= 0 ? text[..cut] : text;
        // Version.TryParse also takes one field bare ("5"); here a version needs at least two.
        if (!core.Contains('.'))
            return false;
        if (!Version.TryParse(core, out var parsed))
            return false;
        version = Normalize(parsed);
        return true;
    }

    /// <remarks>Missing fields count as 0, so 1.2 and 1.2.0 compare equal.</remarks>
    public static Version Normalize(Version v)
        => new(v.Major, Math.Max(v.Minor, 0), Math.Max(v.Build, 0), Math.Max(v.Revision, 0));

    /// <summary>
    /// A minimum that doesn't parse makes this false, so the launcher never counts as new enough.
    /// </summary>
    public static bool IsAtLeast(Version launcher, string minLauncher)
        => TryParse(minLauncher, out var min) && Normalize(launcher) >= min;
}

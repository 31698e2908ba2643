namespace CyveRio.Launcher.Services;

/// <summary>Where the game installs when someone picks a folder themselves.</summary>
public static class InstallFolders
{
    /// <summary>The folder to install into for a picked folder: the folder itself when it is
    /// already named <paramref name="folderName"/>, does not exist yet, holds an install, or is
    /// empty; otherwise a folder named <paramref name="folderName"/> inside it. A drive root
    /// always gets that inner folder.</summary>
    public static string Resolve(string picked, string folderName)
    {
        // Full path without a trailing separator, so name and root comparisons below see one form.
        var folder = Normalize(picked);

        // Already the install folder, so nesting another of the same name inside it would only
        // repeat it.
        if (string.Equals(Path.GetFileName(folder), folderName, StringComparison.OrdinalIgnoreCase))
            return folder;
        // Nothing there yet.
        if (!Directory.Exists(folder))
            return folder;
        // An install that is already there.
        if (File.Exists(Path.Combine(folder, "installed.json")))
            return folder;

        // A drive root is not a place to own.
        var root = Path.GetPathRoot(folder);
        // GetPathRoot keeps the separator, as in C:\, while folder has none; trimming lets the two
        // compare equal.
        if (root is not null && Path.TrimEndingDirectorySeparator(root) == folder)
            return Path.Combine(folder, folderName);

        // Anything else that exists and is not empty is somebody's folder. An empty one is a
        // folder someone made to install into, and the install goes there.
        if (Directory.EnumerateFileSystemEntries(folder).Any())
            return Path.Combine(folder, folderName);
        // Reached only for an existing, empty folder that is not a root.
        return folder;
    }

    /// <summary>
    /// Windows and macOS paths are usually case-insensitive, so only there are C:\Games and
    /// c:\games the same.
    /// </summary>
    public static bool Same(string a, string b) =>
        string.Equals(Normalize(a), Normalize(b),
                      OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
                          ? StringComparison.OrdinalIgnoreCase
                          : StringComparison.Ordinal);

    /// <summary>Whether <paramref name="inner"/> is <paramref name="outer"/> or a folder inside
    /// it. A whole-path prefix test would also say that a game in
    /// <c>C:\Games\CyveRio</c> is inside <c>C:\Games\The</c>.</summary>
    public static bool IsInside(string inner, string outer)
    {
        // The added separator makes the prefix test stop at a folder boundary; equal paths still
        // match. A root already ends in one, so it gets no second.
        var inside = Normalize(inner).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var within = Normalize(outer).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return inside.StartsWith(within,
                                 OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
                                     ? StringComparison.OrdinalIgnoreCase
                                     : StringComparison.Ordinal);
    }

    private static string Normalize(string path) =>
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
}

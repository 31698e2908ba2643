namespace CyveRio.Launcher.Core;

/// <summary>
/// Paths inside the install folder, and the file operations that must never follow a link out of it.
/// </summary>
internal static class InstallPaths
{
    /// <summary>How file names compare on this system: case-insensitively on Windows and macOS.</summary>
    public static StringComparison FileNameComparison =>
        OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    /// <summary>Full path without a trailing separator.</summary>
    public static string NormalizeInstallDir(string dir) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(dir));

    /// <summary>Whether <paramref name="inner"/> lies below <paramref name="outer"/>.</summary>
    public static bool IsInside(string inner, string outer) =>
        NormalizeInstallDir(inner).StartsWith(NormalizeInstallDir(outer) + Path.DirectorySeparatorChar, FileNameComparison);

    /// <summary>The full path of a manifest path inside the install folder.</summary>
    public static string Resolve(string installDir, string path) =>
        Path.GetFullPath(Path.Combine(installDir, path.Replace('/', Path.DirectorySeparatorChar)));

    public static string StagingDir(string installDir) => Path.Combine(installDir, ".staging");

    /// <summary>The first link among the folders between the install folder and
    /// <paramref name="fullPath"/> (neither counted), or null.</summary>
    public static string? LinkOnTheWay(string installDir, string fullPath)
    {
        var root = NormalizeInstallDir(installDir);
        var folders = new Stack<string>();
        for (var dir = Path.GetDirectoryName(fullPath); dir is not null && IsInside(dir, root); dir = Path.GetDirectoryName(dir))
            folders.Push(dir);
        return folders.FirstOrDefault(IsLink);
    }

    /// <summary>The file's info when it is a regular file (not a link, not a folder), else null.</summary>
    public static FileInfo? RegularFile(string path)
    {
        var info = new FileInfo(path);
        return info.Exists && info.LinkTarget is null ? info : null;
    }

    public static bool IsLink(string path) => new FileInfo(path).LinkTarget is not null;

    /// <summary>Removes the link itself, never what it points at.</summary>
    public static void DeleteLink(string path)
    {
        try { File.Delete(path); }
        catch (UnauthorizedAccessException) when (OperatingSystem.IsWindows()) { }
        if (IsLink(path))
            Directory.Delete(path);
    }

    /// <summary>Deletes the folders above <paramref name="fullPath"/> that are left empty, up to
    /// the install folder itself (kept).</summary>
    public static void DeleteEmptyParents(string installDir, string fullPath)
    {
        for (var dir = Path.GetDirectoryName(fullPath); dir is not null && IsInside(dir, installDir); dir = Path.GetDirectoryName(dir))
        {
            try
            {
                if (IsLink(dir) || Directory.EnumerateFileSystemEntries(dir).Any())
                    return;
                Directory.Delete(dir);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                return;
            }
        }
    }

    public static void ClearReadOnly(string path)
    {
        if (RegularFile(path) is { IsReadOnly: true } info)
            info.IsReadOnly = false;
    }

    /// <summary>Deletes a folder of the launcher's own with everything in it; a link in its place
    /// or inside it is removed, not followed.</summary>
    public static void DeleteOwnFolder(string path)
    {
        if (IsLink(path))
            DeleteLink(path);
        else if (Directory.Exists(path))
            Directory.Delete(path, recursive: true);
    }
}

namespace CyveRio.Launcher.Core;

/// <summary>
/// What a path in a manifest or an install record may be: relative, '/'-separated, with no empty,
/// '.' or '..' part, so it can never reach outside the install folder.
/// </summary>
internal static class ManifestPathRules
{
    /// <summary>Null when the path is fine, else why not.</summary>
    public static string? Problem(string path)
    {
        if (path.Length is 0 or > 260)
            return $"\"{path}\" is empty or too long.";
        if (path.Any(c => char.IsControl(c) || c is '\\' or ':' or '*' or '?' or '"' or '<' or '>' or '|'))
            return $"\"{path}\" has a character a path can't have.";
        if (path.Split('/').Any(part => part is "" or "." or ".." || part.EndsWith(' ') || part.EndsWith('.')))
            return $"\"{path}\" is not a relative path of plain names.";
        return null;
    }

    /// <summary>Each path's own problem, then a path listed twice (in any case) or a file that
    /// would have to be a folder for another path.</summary>
    public static string? ProblemInList(IEnumerable<string> paths)
    {
        var files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var path in paths)
        {
            if (Problem(path) is { } problem)
                return problem;
            if (!files.Add(path))
                return $"\"{path}\" is listed twice.";
            for (var slash = path.IndexOf('/'); slash >= 0; slash = path.IndexOf('/', slash + 1))
                folders.Add(path[..slash]);
        }
        return files.FirstOrDefault(folders.Contains) is { } clash ? $"\"{clash}\" is both a file and a folder." : null;
    }
}

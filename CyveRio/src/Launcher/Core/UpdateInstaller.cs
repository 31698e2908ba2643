using CyveRio.Locales;

namespace CyveRio.Launcher.Core;

/// Makes the install folder follow a manifest, taking from the staging folder what it can and deleting what fell away.
internal static class UpdateInstaller
{
    public static void Install(UpdatePlan plan, string stagingDir, ProgressTracker progress, string product)
    {
        var installDir = plan.InstallDir;
        // The marker is set before anything in the install folder changes, and cleared only after
        // installed.json is written, so a crash between them leaves it behind.
        Guard(".staging", product, () => InstallMarker.Set(installDir, plan.Manifest.Version));

        // Removals that clash with a placement, a file where a folder must go or the other way round, go first.
        var removals = plan.ToDelete.Where(old => plan.ToPlace.Any(f => IsFolderOf(old, f.Path) || IsFolderOf(f.Path, old))).ToList();
        foreach (var old in removals) Delete(installDir, old, product);

        // One staged file may end up in several install locations: all but the last keep their copy, the last one is moved.
        foreach (var group in plan.ToPlace.GroupBy(f => f.Sha256))
        {
            var staged = Path.Combine(stagingDir, group.Key);
            var destinations = group.ToList();
            // Each copy happens before the final move takes the staged file away.
            for (var i = 0; i < destinations.Count; i++)
            {
                Place(installDir, staged, destinations[i].Path, copy: i < destinations.Count - 1, product);
                // Progress counts unpacked file sizes, once for each destination.
                progress.Add(destinations[i].Size, destinations[i].Path);
            }
        }

        // The remaining deletions run only after every file is placed, so a failed placement
        // leaves the old files there.
        foreach (var old in plan.ToDelete.Except(removals)) Delete(installDir, old, product);

        Guard("installed.json", product, () => InstalledState.WriteFor(installDir, plan.Manifest));
        // Cleared only after the new state is written; a crash before this leaves the marker set.
        InstallMarker.TryClear(installDir);
        TryDeleteStaging(stagingDir);
    }

    /// The staged blobs are only needed until the install is done.
    public static void TryDeleteStaging(string stagingDir)
    {
        try { InstallPaths.DeleteOwnFolder(stagingDir); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Leftovers in staging only matter because of the space they hold; a later update deletes them again.
        }
    }

    /// Puts a staged file at its install path, replacing whatever file (read-only included) or link is there.
    private static void Place(string installDir, string staged, string path, bool copy, string product)
    {
        var full = InstallPaths.Resolve(installDir, path);
        // Refuses to write through a link anywhere on the path below the install folder.
        if (InstallPaths.LinkOnTheWay(installDir, full) is { } link)
            throw new UpdateException(PlayerMessages.LinkInInstallFolder(link));
        Guard(path, product, () =>
        {
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            if (InstallPaths.IsLink(full)) InstallPaths.DeleteLink(full);
            else InstallPaths.ClearReadOnly(full);
            if (copy) CopyToDisk(staged, full);
            else File.Move(staged, full, overwrite: true);
        });
    }

    private static void CopyToDisk(string source, string target)
    {
        using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read,
            bufferSize: 65536, FileOptions.SequentialScan);
        using var output = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize: 65536);
        input.CopyTo(output);
        output.Flush(flushToDisk: true); // close() succeeds with delayed-allocation blocks still unwritten
    }

    private static void Delete(string installDir, string path, string product)
    {
        var full = InstallPaths.Resolve(installDir, path);
        // Nothing behind a link is the updater's to delete.
        if (InstallPaths.LinkOnTheWay(installDir, full) is not null) return;
        Guard(path, product, () =>
        {
            if (InstallPaths.IsLink(full)) InstallPaths.DeleteLink(full);
            else if (File.Exists(full)) { InstallPaths.ClearReadOnly(full); File.Delete(full); }
        });
        // Leaves no empty folders behind once their last file is gone.
        InstallPaths.DeleteEmptyParents(installDir, full);
    }

    /// Whether <paramref name="folder"/> is an ancestor of <paramref name="path"/>: "unit/a" isn't one of "unit/ab"'s.
    private static bool IsFolderOf(string folder, string path) =>
        path.Length > folder.Length && path[folder.Length] == '/'
        && path.StartsWith(folder, StringComparison.OrdinalIgnoreCase);

    private static void Guard(string what, string product, Action action)
    {
        try { action(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new UpdateException(PlayerMessages.CantWrite(what, product), ex);
        }
    }
}

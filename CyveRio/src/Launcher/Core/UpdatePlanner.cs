using CyveRio.Locales;

namespace CyveRio.Launcher.Core;

/// <summary>Self-healing and record-rebuilding are decided here.</summary>
internal sealed class UpdatePlanner(UpdateOptions options)
{
    private readonly UpdateOptions _options = options;

    /// <summary>
    /// Plans only and changes nothing on disk; the second value of the result says whether the
    /// installed record should be rewritten.
    /// </summary>
    public async Task<Result> PlanAsync(
        ReleaseManifest manifest,
        string installDir,
        bool repair,
        Version launcherVersion,
        CancellationToken ct)
    {
        var installed = InstalledState.Read(installDir);

        // A manifest this launcher can't read: say so without reading a
        // file, and don't touch the install – the launcher has to update first.
        if (manifest.Schema != 2
            || !LauncherVersions.IsAtLeast(launcherVersion, manifest.MinLauncher))
        {
            // An empty plan flagged as needing a newer launcher, keeping the installed version so
            // it can still be shown.
            return new Result(new UpdatePlan(
                manifest, installDir, [], [], [], [], [], 0, true, installed?.Version), false);
        }

        // Case-insensitive and first-wins, so a duplicate path in the record can never replace the
        // entry the reuse index compares against.
        var records = new Dictionary<string, InstalledFile>(StringComparer.OrdinalIgnoreCase);
        foreach (var record in installed?.Files ?? [])
        {
            records.TryAdd(record.Path, record);
        }

        var reuseIndex = BuildReuseIndex(installDir, installed, records);

        var toPlace = new List<ManifestFile>();
        var blobs = new Dictionary<string, ManifestBlob>();
        var reuse = new Dictionary<string, ChunkReuse>();
        var assemblies = new List<FileAssembly>();
        int hashed = 0;

        foreach (var file in manifest.Files)
        {
            ct.ThrowIfCancellationRequested();
            // Hashes run in manifest order, and every file that actually gets hashed adds one to
            // the count that later marks the record stale.
            if (!await ChangedAsync(file, installDir, repair, records, n => hashed += n, ct).ConfigureAwait(false))
            {
                continue;
            }

            toPlace.Add(file);
            if (!file.IsChunked)
            {
                // A blob is keyed by its content hash, so two files with identical bytes are only
                // fetched once.
                blobs.TryAdd(file.Sha256, file.AsBlob());
                continue;
            }

            // The file is rebuilt from its chunks, each of which is either
            // reused from an installed file or fetched.
            assemblies.Add(new FileAssembly(file.Path, file.Size, file.Sha256, file.Chunks));

            foreach (var chunk in file.Chunks)
            {
                // A chunk already planned, as a fetch or as a reuse, is never planned twice.
                if (blobs.ContainsKey(chunk.Sha256) || reuse.ContainsKey(chunk.Sha256))
                {
                    continue;
                }

                // Size is checked as well, so a lie about the length in the
                // record degrades to a fetch instead of corrupting the game.
                if (reuseIndex.TryGetValue(chunk.Sha256, out var source) && source.Size == chunk.Size)
                {
                    reuse[chunk.Sha256] = new ChunkReuse(
                        chunk.Sha256, chunk.Size, chunk.PackedSize, source.Path, source.Offset);
                    continue;
                }

                // A chunk is fetched only when no trusted installed file holds it at a matching
                // size.
                blobs[chunk.Sha256] = chunk.AsBlob(file.Path);
            }
        }

        var toDelete = FilesToDelete(manifest, installDir, installed);

        // Deletions are worked out before the space check, so a failing check never leaves a
        // half-made plan behind.
        var (downloadBytes, freeSpaceBytes) = Measure(installDir, blobs.Values, reuse.Values, assemblies);
        CheckFreeSpace(installDir, freeSpaceBytes);

        // Rebuild the record wherever the old one is missing or wrong, so the
        // next launch is one metadata read rather than a full proof.
        bool recordStale =
            installed is null
            || installed.Version != manifest.Version
            || hashed > 0
            || installed.Files.Count != manifest.Files.Count;

        var plan = new UpdatePlan(
            manifest,
            installDir,
            toPlace,
            [.. blobs.Values],
            [.. reuse.Values],
            assemblies,
            toDelete,
            downloadBytes,
            false,
            installed?.Version);

        return new Result(plan, recordStale);
    }

    /// <summary>The record is only a memory of an earlier proof, so every
    /// shortcut taken on its word has to agree with the file on disk first.</summary>
    private static async Task<bool> ChangedAsync(
        ManifestFile file,
        string installDir,
        bool repair,
        IReadOnlyDictionary<string, InstalledFile> records,
        Action<int> hashed,
        CancellationToken ct)
    {
        var path = InstallPaths.Resolve(installDir, file.Path);
        // A path that passes through a link, or that is not a regular file, counts as changed and
        // is replaced.
        var info = InstallPaths.LinkOnTheWay(installDir, path) is null
            ? InstallPaths.RegularFile(path) : null;
        if (info is null || info.Length != file.Size)
        {
            return true;
        }

        string? hash;
        if (!repair
            && records.TryGetValue(file.Path, out var record)
            && record.Size == info.Length
            && record.ModifiedUtc == info.LastWriteTimeUtc)
        {
            hash = record.Sha256;
        }
        else
        {
            hash = await TryHashAsync(path, ct).ConfigureAwait(false);
            hashed(1);
        }

        // A null hash, from a file that couldn't be read, never equals the manifest hash, so that
        // file is fetched again.
        return hash != file.Sha256;
    }

    /// <summary>Which of our own installed files still hold bytes the new
    /// release wants, and where those bytes sit.</summary>
    private static Dictionary<string, (string Path, long Offset, long Size)> BuildReuseIndex(
        string installDir,
        InstalledState? installed,
        IReadOnlyDictionary<string, InstalledFile> records)
    {
        var index = new Dictionary<string, (string, long, long)>();
        foreach (var record in installed?.Files ?? [])
        {
            // Only records that have chunks are used here, and only the one the first-wins
            // dictionary kept for that path.
            if (record.Chunks is not { Count: > 0 }
                || !records.TryGetValue(record.Path, out var same)
                || same != record)
            {
                continue;
            }

            var path = InstallPaths.Resolve(installDir, record.Path);
            if (InstallPaths.LinkOnTheWay(installDir, path) is not null)
            {
                continue;
            }

            // Only files that still match their record are trusted.
            var info = InstallPaths.RegularFile(path);
            if (info is null || info.Length != record.Size || info.LastWriteTimeUtc != record.ModifiedUtc)
            {
                continue;
            }

            // Chunks sit back to back in the file, so each offset is the sum of the sizes before
            // it. Sizes 4, 6 and 2 give offsets 0, 4 and 10.
            long offset = 0;
            foreach (var chunk in record.Chunks)
            {
                index.TryAdd(chunk.Sha256, (record.Path, offset, chunk.Size));
                offset += chunk.Size;
            }
        }

        return index;
    }

    /// <summary>Bytes still to fetch and the extra disk space the update
    /// needs on the way.</summary>
    private (long DownloadBytes, long FreeSpaceBytes) Measure(
        string installDir,
        IEnumerable<ManifestBlob> blobs,
        IEnumerable<ChunkReuse> reuse,
        IEnumerable<FileAssembly> assemblies)
    {
        long downloadBytes = 0;
        long freeSpaceBytes = 0;
        var staging = InstallPaths.StagingDir(installDir);
        var stagingUsable = !InstallPaths.IsLink(staging);

        foreach (var blob in blobs)
        {
            // A staged blob at its full size already costs nothing further in download or disk
            // space.
            var info = stagingUsable ? InstallPaths.RegularFile(Path.Combine(staging, blob.Sha256)) : null;
            if (info is not null && info.Length == blob.Size)
            {
                continue;
            }

            // Credited the same way a resumed fetch is credited, so the number
            // the player reads is the number actually left to download.
            long fetch = blob.PackedSize - (stagingUsable ? StagingDownloader.PackedBytesHad(staging, blob) : 0);
            downloadBytes += fetch;
            // The worst case on disk is the packed download plus the unpacked blob, both held at
            // once.
            freeSpaceBytes += fetch + blob.Size;
        }

        foreach (var reuseItem in reuse)
        {
            // Reused chunks are copied into staging, and assembled files are written out whole, so
            // both add to the space needed.
            freeSpaceBytes += reuseItem.Size;
        }

        foreach (var assembly in assemblies)
        {
            freeSpaceBytes += assembly.Size;
        }

        return (downloadBytes, freeSpaceBytes);
    }

    private static List<string> FilesToDelete(
        ReleaseManifest manifest, string installDir, InstalledState? installed)
    {
        var listed = new HashSet<string>(manifest.Files.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var toDelete = new List<string>();

        foreach (var record in installed?.Files ?? [])
        {
            // Files the manifest lists, paths that break the path rules, and repeated records are
            // never deleted.
            if (listed.Contains(record.Path)
                || ManifestPathRules.Problem(record.Path) is not null
                || !seen.Add(record.Path))
            {
                continue;
            }

            // Past a link a path could reach outside the install folder,
            // which is one bad record away from being deleted for real.
            var path = InstallPaths.Resolve(installDir, record.Path);
            if (InstallPaths.LinkOnTheWay(installDir, path) is null
                && (File.Exists(path) || InstallPaths.IsLink(path)))
            {
                toDelete.Add(record.Path);
            }
        }

        return toDelete;
    }

    private void CheckFreeSpace(string installDir, long bytes)
    {
        // With nothing to write there is no disk-space check at all, even on a full disk.
        if (bytes == 0)
        {
            return;
        }

        long needed = bytes + _options.FreeSpaceMargin;
        // A disk whose free space can't be read (null) is not blocked.
        if (_options.FreeSpace.AvailableBytes(installDir) is { } free && free < needed)
        {
            throw new UpdateException(PlayerMessages.NotEnoughSpace(needed, free, installDir), null);
        }
    }

    private static async Task<string?> TryHashAsync(string path, CancellationToken ct)
    {
        try
        {
            return await FileHashing.Sha256HexAsync(path, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Can't be hashed means it can't be told apart from a changed file.
            return null;
        }
    }

    /// <summary>The plan, and whether the installed record should be
    /// rewritten (<paramref name="RecordStale"/>).</summary>
    public sealed record Result(UpdatePlan Plan, bool RecordStale);
}

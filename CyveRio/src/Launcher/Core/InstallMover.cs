using System.IO;
using System.Security.Cryptography;
using CyveRio.Locales;

namespace CyveRio.Launcher.Core;

/// <summary>
/// Moving the install to another folder: the files the install record lists. Renames when both
/// folders are on the same drive, copies when they are not.
/// </summary>
public sealed class InstallMover : IInstallMover
{
    /// <summary>The product's display name; the default is the English name.</summary>
    private readonly string productName;

    public InstallMover(string productName)
    {
        this.productName = productName;
    }

    public InstallMover()
        : this(ProductNames.DisplayName) { }

    /// <summary>
    /// Runs on the thread pool, so the synchronous file calls inside never block the caller's
    /// thread.
    /// </summary>
    public Task MoveAsync(string fromDir, string toDir, IProgress<UpdateProgress>? progress, CancellationToken ct)
        => Task.Run(() => MoveCoreAsync(fromDir, toDir, progress, ct));

    const int BufferSize = 1 << 20;

    private async Task MoveCoreAsync(string fromDir, string toDir, IProgress<UpdateProgress>? progress, CancellationToken ct)
    {
        var from = InstallPaths.NormalizeInstallDir(fromDir);
        var to = InstallPaths.NormalizeInstallDir(toDir);
        // Both folders normalize to the same path, so there is nothing to move and no marker is
        // touched.
        if (string.Equals(from, to, InstallPaths.FileNameComparison))
            return;
        // With one folder inside the other, the move would write into, or later delete from, the
        // folder it is reading.
        if (InstallPaths.IsInside(from, to) || InstallPaths.IsInside(to, from))
            throw new UpdateException(
                "The new install folder can't be inside the current one, or the other way round.");

        var installed = InstalledState.Read(from);
        // With no install record there is no file list, so both folders are left as they are.
        if (installed is null) return;

        // The record is not trusted: its paths come from a file. Only paths that pass the rules and
        // resolve to regular files inside the install take part.
        var files = installed.Files
            .Where(f => ManifestPathRules.Problem(f.Path) is null)
            .DistinctBy(f => f.Path, StringComparer.OrdinalIgnoreCase)
            .Select(f => (File: f, Source: InstallPaths.Resolve(from, f.Path)))
            .Where(f => InstallPaths.LinkOnTheWay(from, f.Source) is null
                     && InstallPaths.RegularFile(f.Source) is not null)
            .ToList();

        // An install that was already marked incomplete stays marked after the move.
        var wasIncomplete = InstallMarker.IsSet(from);
        var tracker = new ProgressTracker(progress, TimeSpan.FromMilliseconds(100));
        tracker.Start(UpdatePhase.Installing,
            files.Sum(f => new FileInfo(f.Source).Length), PlayerMessages.Moving(productName));
        try
        {
            // Same volume: a rename, nothing to copy. A file that still matches its record keeps
            // the record's hash.
            var sameVolume = SameVolume(from, to);
            Directory.CreateDirectory(to);
            // The destination is marked incomplete before any byte arrives, so a move that dies
            // anywhere still repairs.
            InstallMarker.Set(to, installed.Version);
            // The source too: a moved copy of an incomplete install must not pass as complete if
            // the move dies before its own marker can be cleared.
            InstallMarker.Set(from, installed.Version);

            var records = new List<InstalledFile>();
            foreach (var (record, source) in files)
            {
                ct.ThrowIfCancellationRequested();
                var target = PrepareTarget(to, record.Path);
                var sourceInfo = new FileInfo(source);
                // A file counts as known good only when both its size and its write time still
                // match the record.
                var knownGood = sourceInfo.Length == record.Size
                              && sourceInfo.LastWriteTimeUtc == record.ModifiedUtc;
                var length = sourceInfo.Length;
                string? hash;
                if (sameVolume)
                {
                    File.Move(source, target, overwrite: true);
                    // A rename never reads the bytes, so only a known-good file keeps its hash.
                    // Any other file gets null and is left out of the new record.
                    hash = knownGood ? record.Sha256 : null;
                }
                else
                    hash = await CopyCheckedAsync(source, target, ct).ConfigureAwait(false);

                // A file without a hash is still moved, but the written record does not list it.
                if (hash is not null)
                {
                    var targetInfo = new FileInfo(target);
                    records.Add(new InstalledFile(record.Path, targetInfo.Length, hash,
                                                  targetInfo.LastWriteTimeUtc, Chunks: null));
                }
                // The length was taken before the move, because after a rename the source path no
                // longer exists.
                tracker.Add(length, record.Path);
            }
            // The record is written before the destination marker is cleared, so a marked folder
            // never has a finished record with no marker.
            InstalledState.Write(to, new InstalledState(installed.Version, records));
            // An install that was incomplete before the move keeps the marker that was set above.
            if (!wasIncomplete)
                InstallMarker.TryClear(to);

            // The old folder goes only once the new one is complete and marked as the install.
            foreach (var (_, source) in files)
            {
                // On the same volume the sources were already renamed away, so only their empty
                // parent folders remain to remove.
                if (!sameVolume)
                    File.Delete(source);
                InstallPaths.DeleteEmptyParents(from, source);
            }
            InstalledState.Delete(from);
            // Staging holds whatever this install downloaded; left alone, it would stay behind in
            // the old folder.
            UpdateInstaller.TryDeleteStaging(InstallPaths.StagingDir(from));
            tracker.Start(UpdatePhase.Done, 0);
        }
        catch (UpdateException e)
        {
            tracker.Fail(e.Message);
            throw;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Only IO and access errors become a player message. Any other exception passes
            // through unwrapped and the tracker is not failed.
            var wrapped = new UpdateException(PlayerMessages.CouldntMove(productName, to, e.Message), e);
            tracker.Fail(wrapped.Message);
            throw wrapped;
        }
    }

    private static string PrepareTarget(string to, string path)
    {
        var target = InstallPaths.Resolve(to, path);
        // A link anywhere on the path would send the write outside the new folder.
        var link = InstallPaths.LinkOnTheWay(to, target);
        if (link is not null)
            throw new UpdateException(PlayerMessages.LinkInInstallFolder(link));

        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // A link sitting at the target itself is removed, so the file replaces it instead of being
        // written through it.
        if (InstallPaths.IsLink(target))
            InstallPaths.DeleteLink(target);
        return target;
    }

    /// <summary>Copies and re-reads what was written: a bad copy must never become the record.</summary>
    private static async Task<string> CopyCheckedAsync(string source, string target, CancellationToken ct)
    {
        // The hash is taken in the same pass as the write, from the bytes that were read.
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        await using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read,
                                                BufferSize, FileOptions.SequentialScan | FileOptions.Asynchronous))
        await using (var output = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None,
                                                 BufferSize, FileOptions.Asynchronous))
        {
            var buffer = new byte[BufferSize];
            int read;
            while ((read = await input.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
            {
                hash.AppendData(buffer, 0, read);
                await output.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
            }
            await output.FlushAsync(ct).ConfigureAwait(false);
            // The bytes are forced to the disk before the copy is re-read and named in the record.
            output.Flush(flushToDisk: true);
        }
        // What is on disk must be what was read off the source.
        var expected = Convert.ToHexStringLower(hash.GetHashAndReset());
        // This is a second full read of the copy. A mismatch is an IOException, which
        // MoveCoreAsync turns into the "couldn't move" message.
        if (await FileHashing.Sha256HexAsync(target, ct).ConfigureAwait(false) != expected)
            throw new IOException($"the copy of {Path.GetFileName(source)} doesn't match the original");
        // The copy keeps the source's write time rather than the time it was copied.
        File.SetLastWriteTimeUtc(target, File.GetLastWriteTimeUtc(source));
        return expected;
    }

    /// <summary>
    /// Only on Windows does a shared path root count as one volume. Everywhere else, every move
    /// copies.
    /// </summary>
    private static bool SameVolume(string a, string b)
        => OperatingSystem.IsWindows()
           && string.Equals(Path.GetPathRoot(a), Path.GetPathRoot(b), StringComparison.OrdinalIgnoreCase);
}

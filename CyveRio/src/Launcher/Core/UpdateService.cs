using System.Net.Http;
using CyveRio.Locales;

namespace CyveRio.Launcher.Core;

/// <summary>Check, apply and report. Nothing in here knows about any page or
/// widget, only values and events.</summary>
public sealed class UpdateService : IUpdateService
{
    private readonly Version _launcherVersion;
    private readonly UpdateOptions _options;
    private readonly SignedDocuments _documents;
    private readonly UpdatePlanner _planner;
    private readonly StagingDownloader _downloader;
    private readonly string _product;

    public UpdateService(HttpClient http, LauncherConfig config, Version launcherVersion)
        : this(http, config, launcherVersion, new UpdateOptions()) { }

    /// <summary>
    /// Delays, free-space reading, game detection and the safety margin all come from the options,
    /// so they can be swapped in.
    /// </summary>
    internal UpdateService(HttpClient http, LauncherConfig config, Version launcherVersion, UpdateOptions options)
    {
        _launcherVersion = launcherVersion;
        _options = options;
        _product = config.ProductName;

        var keys = ReleaseSignature.ImportPublicKeys(config.PublicKeys);
        _documents = new SignedDocuments(http, config.CdnBaseUrl, keys, options.Delay);
        _planner = new UpdatePlanner(options);
        _downloader = new StagingDownloader(http, config.CdnBaseUrl, options, config.ProductName);
    }

    public async Task<UpdatePlan> CheckAsync(string installDir, bool repair, CancellationToken ct)
    {
        var dir = InstallPaths.NormalizeInstallDir(installDir);
        var manifest = await FetchManifestAsync(ct).ConfigureAwait(false);
        var (plan, recordStale) = await _planner.PlanAsync(manifest, dir, repair, _launcherVersion, ct).ConfigureAwait(false);

        // "Checked and confirmed in place" is recorded here, because only the
        // pass that has proved it really has. A later launch that finds
        // nothing to do then reads this file instead of every byte. A repair
        // or a stale record rewrites it as well.
        if (plan.UpToDate)
        {
            // Every file is the manifest's, so the folder holds that version, whatever the old record said.
            plan = plan with { InstalledVersion = manifest.Version };
            if (recordStale)
            {
                // Writing the record also clears the incomplete-install marker, so both branches
                // end with the marker cleared.
                TryRecord(dir, manifest);
            }
            else
            {
                // Ready by the only evidence that counts, so a leftover half
                // of an earlier failed attempt stops blocking a start that is
                // in fact fine.
                InstallMarker.TryClear(dir);
            }
        }

        return plan;
    }

    public async Task ApplyAsync(UpdatePlan plan, IProgress<UpdateProgress>? progress, CancellationToken ct)
    {
        // Every failure that is reported to the player goes through the tracker before it is
        // rethrown.
        var tracker = new ProgressTracker(progress, _options.ProgressInterval);
        try
        {
            await ApplyCoreAsync(plan, tracker, ct).ConfigureAwait(false);
        }
        catch (UpdateException ex)
        {
            tracker.Fail(ex.Message);
            throw;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Raw I/O and access errors become one message the player can act on; the original
            // error is kept as the inner exception.
            var failure = new UpdateException(PlayerMessages.CantWrite(plan.InstallDir, _product), ex);
            tracker.Fail(failure.Message);
            throw failure;
        }
    }

    /// <summary>True when an earlier launch ran out partway through writing
    /// <paramref name="installDir"/>: the last thing that launch wrote, which
    /// is only ever removed once everything it changed has arrived intact.</summary>
    public bool InstallIncomplete(string installDir)
    {
        return InstallMarker.IsSet(installDir);
    }

    public string? InstalledVersion(string installDir)
    {
        try
        {
            return InstalledState.Read(InstallPaths.NormalizeInstallDir(installDir))?.Version;
        }
        catch (UpdateException)
        {
            // A record that can't be read just means no version is known.
            return null;
        }
    }

    // ---- Manifest ------------------------------------------------------

    private async Task<ReleaseManifest> FetchManifestAsync(CancellationToken ct)
    {
        byte[] bytes;
        try
        {
            // Only a signed, verified document is parsed, and anything over 4 MiB is refused.
            bytes = await _documents.GetVerifiedAsync("client/manifest.json", 4 * 1024 * 1024, ct).ConfigureAwait(false);
        }
        catch (HttpFetchException ex)
        {
            throw new UpdateException("The update server can't be reached. Check your connection and try again.", ex);
        }
        catch (SignatureException ex)
        {
            throw new UpdateException("The update couldn't be verified. Try again later.", ex);
        }

        try
        {
            return ManifestReader.Parse(bytes);
        }
        catch (InvalidDataException ex)
        {
            throw new UpdateException("The update couldn't be read. Try again later.", ex);
        }
    }

    // ---- Apply ---------------------------------------------------------

    private async Task ApplyCoreAsync(UpdatePlan plan, ProgressTracker tracker, CancellationToken ct)
    {
        if (plan.LauncherUpdateRequired)
        {
            throw new UpdateException("The launcher needs to update first.", null);
        }

        var dir = InstallPaths.NormalizeInstallDir(plan.InstallDir);
        // The plan is checked before any folder is created, so a plan that doesn't fit its
        // manifest never changes anything on disk.
        CheckPlan(plan);
        // Nothing past this point goes through the raw string again.
        plan = plan with { InstallDir = dir };

        Directory.CreateDirectory(dir);

        // The staging folder is a real folder, not a link pointing somewhere else.
        var staging = InstallPaths.StagingDir(dir);
        // A staging path that is a link is removed rather than followed, so staging can never
        // write outside the install.
        if (InstallPaths.IsLink(staging))
        {
            InstallPaths.DeleteLink(staging);
        }

        Directory.CreateDirectory(staging);

        // Bytes this release wants that a file an earlier release left behind
        // already has, cut out before anything is fetched.
        var stillNeeded = await ChunkReuseStager.StageAsync(dir, staging, plan.ToReuse, _product, ct).ConfigureAwait(false);

        // The Downloading phase starts before the total grows, so the grown amount lands in the
        // same bar.
        tracker.Start(UpdatePhase.Downloading, plan.DownloadBytes, "Downloading...", 0);

        // Pieces that could not be reused after all are fetched instead, and
        // counted in the bar and the estimate.
        if (stillNeeded.Count > 0)
        {
            tracker.GrowTotal(stillNeeded.Sum(b => b.PackedSize));
        }

        var toDownload = stillNeeded.Count == 0
            ? plan.ToDownload : [.. plan.ToDownload, .. stillNeeded];

        await _downloader.StageAllAsync(staging, toDownload, tracker, ct).ConfigureAwait(false);
        await FileAssembler.AssembleAllAsync(staging, plan.ToAssemble, _product, ct).ConfigureAwait(false);

        // The game is only waited for after everything is downloaded and assembled, so it stays
        // playable for as long as possible.
        await WaitForGameToCloseAsync(dir, plan.Manifest.Exe, tracker, ct).ConfigureAwait(false);

        tracker.Start(UpdatePhase.Installing, plan.ToPlace.Sum(f => f.Size), "Installing...", 0);
        UpdateInstaller.Install(plan, staging, tracker, _product);

        // The Done phase shows the planned download size as both done and total, which makes a
        // full bar; a plan with nothing to download counts as one byte, so its bar is full too.
        var shown = Math.Max(plan.DownloadBytes, 1);
        tracker.Start(UpdatePhase.Done, shown, PlayerMessages.UpToDate(_product), shown);
    }

    /// <summary>Everything the installing phase will reach for, proven to
    /// belong to the manifest before the first file is changed.</summary>
    private static void CheckPlan(UpdatePlan plan)
    {
        var manifestFiles = plan.Manifest.Files;
        // The path list is checked as a whole, which catches problems no single path shows on its
        // own.
        if (ManifestPathRules.ProblemInList(manifestFiles.Select(f => f.Path)) is not null)
        {
            throw new UpdateException("The update couldn't be read. Try again later.", null);
        }

        var blobHashes = new HashSet<string>(StringComparer.Ordinal);
        var chunkedByPath = new Dictionary<string, ManifestFile>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in manifestFiles)
        {
            if (file.IsChunked)
            {
                chunkedByPath[file.Path] = file;
                foreach (var chunk in file.Chunks)
                {
                    blobHashes.Add(chunk.Sha256);
                }
            }
            else
            {
                blobHashes.Add(file.Sha256);
            }
        }

        // Files to place are matched by record equality, so every field must match an entry in the
        // manifest.
        var placing = new HashSet<ManifestFile>(manifestFiles);
        var listed = new HashSet<string>(manifestFiles.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);

        if (plan.ToPlace.Any(f => !placing.Contains(f))
            || plan.ToDownload.Any(b => !ManifestReader.IsSha256Hex(b.Sha256) || !blobHashes.Contains(b.Sha256))
            || plan.ToReuse.Any(r => !ManifestReader.IsSha256Hex(r.Sha256)
                                     || !blobHashes.Contains(r.Sha256)
                                     || r.Size < 0 || r.SourceOffset < 0
                                     || ManifestPathRules.Problem(r.SourcePath) is not null)
            || plan.ToAssemble.Any(a => !chunkedByPath.TryGetValue(a.Path, out var file) || file.Sha256 != a.Sha256)
            || plan.ToDelete.Any(p => ManifestPathRules.Problem(p) is not null || listed.Contains(p)))
        {
            throw new UpdateException("The update couldn't be read. Try again later.", null);
        }
    }

    private async Task WaitForGameToCloseAsync(
        string dir, string exe, ProgressTracker tracker, CancellationToken ct)
    {
        bool told = false;
        while (_options.Game.IsRunning(dir, exe))
        {
            // The close-the-game message is only sent once, however long the wait lasts.
            if (!told)
            {
                tracker.Start(UpdatePhase.WaitingForGameToClose, 0, PlayerMessages.CloseGame(_product), 0);
                told = true;
            }

            await _options.Delay(_options.GamePollInterval, ct).ConfigureAwait(false);
        }
    }

    private static void TryRecord(string dir, ReleaseManifest manifest)
    {
        try
        {
            // Itemised per file, so the next launch can prove most of the
            // game in one metadata read instead of over again.
            InstalledState.WriteFor(dir, manifest);
            // Once the record says the install belongs to this version, there
            // is no in-between left over for the next launch to finish.
            InstallMarker.TryClear(dir);
            UpdateInstaller.TryDeleteStaging(InstallPaths.StagingDir(dir));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The record only saves work next time; not worth failing over.
        }
    }
}

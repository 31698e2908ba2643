using System.Text;
using CyveRio.Launcher.Core;
using Velopack;
using Velopack.Logging;
using Velopack.Sources;

namespace CyveRio.Launcher.Services;

/// <summary>
/// Velopack's update source for the launcher's own signed feed. The feed is fetched and
/// verified by <see cref="ILauncherFeed"/>; Velopack's reading of it has to describe exactly
/// the same packages, and only a package listed there with the same size and SHA-256 is
/// downloaded.
/// </summary>
public sealed class SignedLauncherFeedSource : IUpdateSource
{
    private readonly ILauncherFeed _feed;
    private readonly Lock _lock = new();
    /// <summary>
    /// Replaced as a whole under the lock, never changed in place, so a reader sees one feed or the
    /// other.
    /// </summary>
    private Dictionary<string, LauncherPackage> _packages = new();

    public SignedLauncherFeedSource(ILauncherFeed feed)
    {
        _feed = feed;
    }

    public async Task<VelopackAssetFeed> GetReleaseFeed(IVelopackLogger logger, string appId, string channel,
                                                        Guid? stagingId = null,
                                                        VelopackAsset? latestLocalRelease = null)
    {
        var verified = await _feed.GetAsync(channel, CancellationToken.None);
        // Velopack is handed the same verified bytes, not a second fetch that could differ.
        var feed = VelopackAssetFeed.FromJson(Encoding.UTF8.GetString(verified.Json));

        // The two readings must describe the same packages, or the update would download one
        // package while counting another.
        var packages = verified.Packages.ToDictionary(p => p.FileName, StringComparer.Ordinal);
        var assets = feed.Assets ?? [];
        // The counts must match too, so Velopack cannot see a package the verified list lacks.
        if (assets.Length != packages.Count || !assets.All(a => Matches(a, packages)))
            throw new InvalidDataException(
                $"Velopack reads the launcher feed differently from the launcher ({assets.Length} assets, {packages.Count} packages).");

        using (_lock.EnterScope())
            _packages = packages;

        logger.Info($"The launcher feed {_feed.FeedUrl} is verified: {packages.Count} packages");
        return feed;
    }

    public Task DownloadReleaseEntry(IVelopackLogger logger, VelopackAsset releaseEntry, string localFile,
                                     Action<int> progress, CancellationToken cancelToken = default)
    {
        LauncherPackage? package;
        using (_lock.EnterScope())
            package = Matches(releaseEntry, _packages) ? _packages[releaseEntry.FileName!] : null;

        if (package is null)
            throw new InvalidOperationException(
                $"{releaseEntry.FileName} isn't in the verified launcher feed with that size and SHA-256; it isn't downloaded.");

        logger.Info($"Downloading {package.FileName} ({package.Size} bytes) from {_feed.FeedUrl}");
        // The listed package is what gets fetched, not the entry Velopack passed in.
        return _feed.DownloadAsync(package, localFile, progress, cancelToken);
    }

    private static bool Matches(VelopackAsset asset, Dictionary<string, LauncherPackage> packages) =>
        asset.FileName is { } fileName && packages.TryGetValue(fileName, out var package) &&
        asset.Size == package.Size &&
        string.Equals(asset.SHA256, package.Sha256, StringComparison.OrdinalIgnoreCase);
}

namespace CyveRio.Launcher.Core;

/// <summary>Reads the release feed and fetches new launcher builds.</summary>
public interface ILauncherFeed
{
    /// <summary>The address of the feed, for sending the player to by hand.</summary>
    Uri FeedUrl { get; }

    /// <summary>The signed feed for <paramref name="channel"/>. Throws
    /// <see cref="UpdateException"/> when the feed can't be fetched or
    /// doesn't verify.</summary>
    Task<LauncherFeedDocument> GetAsync(string channel, CancellationToken ct);

    /// <summary>Downloads one package to <paramref name="localFile"/>.
    /// <paramref name="progress"/> is the percentage over the whole file.</summary>
    Task DownloadAsync(
        LauncherPackage package,
        string localFile,
        Action<int> progress,
        CancellationToken ct);
}

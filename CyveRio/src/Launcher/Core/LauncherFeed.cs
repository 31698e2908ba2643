/*
 * Fetches a channel's signed launcher feed and downloads the packages it lists, checking each
 * download's size and SHA-256 against that feed. GetAsync checks the channel name and fetches the
 * feed through SignedDocuments under FeedUrl. It parses the package list and adds those packages
 * to the shared _verified set. DownloadAsync wraps DownloadOnceAsync and retries a bad download
 * once. Failures leave as UpdateException with a player-facing message and the original error
 * inside.
 */
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using CyveRio.Locales;

namespace CyveRio.Launcher.Core;

/// <summary>
/// The launcher's side of the feed: packages instead of files, every failure about the update
/// instead of about a file.
/// </summary>
public sealed class LauncherFeed : ILauncherFeed
{
    private readonly HttpClient _http;
    private readonly SignedDocuments _documents;
    /// <summary>
    /// The stall timeout is passed to the GuardedReadStream of every download. The public
    /// constructor uses 30 seconds; the internal one lets a caller choose it and the delay handed
    /// to SignedDocuments.
    /// </summary>
    private readonly TimeSpan _stallTimeout;

    public LauncherFeed(HttpClient http, LauncherConfig config)
        : this(http, config, stallTimeout: TimeSpan.FromSeconds(30), delay: null) { }

    /// <summary>Every package the channel's feeds have named so far.</summary>
    private readonly HashSet<LauncherPackage> _verified = [];

    internal LauncherFeed(HttpClient http, LauncherConfig config, TimeSpan stallTimeout, Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _http = http;
        _stallTimeout = stallTimeout;
        // The feed file and every package file are resolved against this "launcher/" folder under
        // the CDN base URL.
        FeedUrl = UrlRules.Combine(config.CdnBaseUrl, "launcher/");
        // The public keys are imported once here and kept by SignedDocuments for every feed fetch.
        _documents = new SignedDocuments(http, FeedUrl, ReleaseSignature.ImportPublicKeys(config.PublicKeys), delay);
    }

    public Uri FeedUrl { get; }

    public async Task<LauncherFeedDocument> GetAsync(string channel, CancellationToken ct)
    {
        // An invalid channel name never reaches a file name or the network; it fails as an
        // unreadable update.
        if (!LauncherFeedReader.IsChannel(channel))
            throw new UpdateException("The update couldn't be read. Try again later.", new InvalidDataException($"\"{channel}\" is not a channel name."));

        byte[] json;
        IReadOnlyList<LauncherPackage> packages;
        try
        {
            // The feed is limited to 4 * 1024 * 1024 = 4,194,304 bytes.
            json = await _documents.GetVerifiedAsync(LauncherFeedReader.FeedFileName(channel), 4 * 1024 * 1024, ct).ConfigureAwait(false);
        }
        catch (HttpFetchException e)
        {
            throw new UpdateException("The update server can't be reached. Check your connection and try again.", e);
        }
        catch (SignatureException e)
        {
            throw new UpdateException("The update couldn't be verified. Try again later.", e);
        }

        try
        {
            packages = LauncherFeedReader.Parse(json);
        }
        catch (InvalidDataException e)
        {
            throw new UpdateException("The update couldn't be read. Try again later.", e);
        }
        // The lock serializes changes to the shared set. UnionWith keeps packages named by earlier
        // feeds, so the set only grows.
        lock (_verified)
            _verified.UnionWith(packages);
        return new LauncherFeedDocument(json, packages);
    }

    const int BufferSize = 1 << 18;

    /// <summary>
    /// A first BadDownloadException leads to one more attempt. An IO or HTTP error fails at once
    /// with FailedTransient. A second bad download fails with DownloadBadTwice. A cancellation
    /// exception is not caught here and passes out unwrapped.
    /// </summary>
    public async Task DownloadAsync(LauncherPackage package, string localFile, Action<int>? progress, CancellationToken ct)
    {
        // A file left by a killed earlier run goes first.
        TryDelete(localFile);

        try
        {
            await DownloadOnceAsync(package, localFile, progress, ct).ConfigureAwait(false);
            return;
        }
        catch (BadDownloadException)
        {
            TryDelete(localFile);
        }
        catch (Exception e) when (e is IOException or HttpRequestException)
        {
            // An IO or connection error on the first attempt is not retried.
            TryDelete(localFile);
            throw new UpdateException(PlayerMessages.FailedTransient, e);
        }

        // One retry for a file that was corrupted on the way or doesn't match its own feed:
        // another copy from the CDN is the cheap fix. Beyond that it's a broken server.
        try
        {
            await DownloadOnceAsync(package, localFile, progress, ct).ConfigureAwait(false);
        }
        catch (BadDownloadException e)
        {
            TryDelete(localFile);
            throw new UpdateException(PlayerMessages.DownloadBadTwice, e);
        }
        catch (Exception e) when (e is IOException or HttpRequestException)
        {
            TryDelete(localFile);
            throw new UpdateException(PlayerMessages.FailedTransient, e);
        }
    }

    private async Task DownloadOnceAsync(LauncherPackage package, string localFile, Action<int>? progress, CancellationToken ct)
    {
        var uri = UrlRules.Combine(FeedUrl, package.FileName);
        if (!UrlRules.IsAllowed(uri))
            throw new BadDownloadException($"{uri} is not https (plain http is allowed only to this machine)");

        // Reading headers first streams the body instead of buffering it, and lets a wrong
        // Content-Length reject the file before any byte is read.
        using var response = await _http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct)
                                        .ConfigureAwait(false);
        if (response.StatusCode != HttpStatusCode.OK)
            throw new BadDownloadException($"{uri} answered {(int)response.StatusCode}");
        // Content-Length is optional. When it is absent this check is skipped, and the size is
        // still enforced after the read.
        if (response.Content.Headers.ContentLength is { } advertised && advertised != package.Size)
            throw new BadDownloadException($"{uri} is {advertised} bytes, the signed feed says {package.Size}");

        var received = 0L;
        var lastPercent = -1;
        var body = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        await using var guarded = new GuardedReadStream(body, package.Size, _stallTimeout,
                                                        read =>
                                                        {
                                                            received += read;
                                                            // Integer percent: with a Size of 200, 150 bytes
                                                            // received gives 75. A repeated value is skipped, so
                                                            // progress reports at most once per whole percent.
                                                            var percent = (int)(received * 100 / package.Size);
                                                            if (percent == lastPercent)
                                                                return;
                                                            lastPercent = percent;
                                                            progress?.Invoke(percent);
                                                        });

        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // A pooled array can be larger than requested, so each read is sliced to BufferSize, 256
        // KiB. The finally block returns it even when a read or write throws.
        var buffer = System.Buffers.ArrayPool<byte>.Shared.Rent(BufferSize);
        try
        {
            await using var output = new FileStream(localFile, FileMode.Create, FileAccess.Write, FileShare.None,
                                                    BufferSize, FileOptions.Asynchronous);
            int read;
            while ((read = await guarded.ReadAsync(buffer.AsMemory(0, BufferSize), ct).ConfigureAwait(false)) > 0)
            {
                // The hash is taken from the bytes as they pass through, so the written file is
                // not read a second time.
                hash.AppendData(buffer, 0, read);
                await output.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
            }
        }
        finally
        {
            System.Buffers.ArrayPool<byte>.Shared.Return(buffer);
        }

        // received counts every byte the read callback saw. A short or long body fails here as a
        // bad download, which DownloadAsync retries once.
        if (received != package.Size)
            throw new BadDownloadException($"{package.FileName} is {received} bytes, the signed feed says {package.Size}");

        var digest = Convert.ToHexStringLower(hash.GetHashAndReset());
        // The digest is lowercase hex and compared ordinally, so it matches only a feed value
        // written in the same form.
        if (digest != package.Sha256)
            throw new BadDownloadException($"the SHA-256 of {package.FileName} doesn't match the signed feed");
    }

    /// <summary>
    /// Deletion failures are swallowed so that cleanup never replaces the exception being thrown,
    /// and never stops the retry.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}

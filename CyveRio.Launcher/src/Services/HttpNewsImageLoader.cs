using System.Collections.Concurrent;
using System.IO;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CyveRio.Launcher.Core;

namespace CyveRio.Launcher.Services;

/// <summary>
/// The panel's news pictures loaded over HTTP. Only pictures on the
/// auth service are requested; others are left out, and the post
/// carries on as text.
///
/// Each picture is vetted before its bitmap exists: PNG or JPEG, at
/// most 2 MB, with no side past 4096 pixels or 16 megapixels. Bitmaps
/// are scaled down at decode time to fit 1200 by 1600 pixels. A picture
/// that decoded is kept in the cache, when there is one.
/// </summary>
public sealed class HttpNewsImageLoader(HttpClient http, ILauncherLog log,
    Uri authUrl, NewsPictureCache? cache = null) : INewsImageLoader
{
    public const int MaxBytes = 2 * 1024 * 1024;

    public const int MaxWidth = 1200;

    public const int MaxHeight = 1600;

    public const int MaxSide = 4096;

    public const long MaxPixels = 16_000_000;

    /// <summary>
    /// Shared across all loaders, so at most two bitmaps decode at once in the whole process.
    /// </summary>
    static readonly SemaphoreSlim DecodeGate = new(2);

    /// <summary>
    /// Keyed by the address as written, so two spellings of one address are each logged once.
    /// </summary>
    readonly ConcurrentDictionary<string, bool> _refused = new(StringComparer.Ordinal);

    public async Task<IImage?> LoadAsync(Uri url, CancellationToken ct)
    {
        byte[]? bytes = null;
        if (!NewsImages.IsOnAuthService(url, authUrl))
        {
            // The view asks for each post's pictures when the panel
            // rebinds them, so the note is written once per address.
            if (_refused.TryAdd(url.OriginalString, true))
            {
                log.Warn($"News image {url} is not on the auth service ({authUrl.GetLeftPart(UriPartial.Authority)}): left out", null);
            }
            return null;
        }
        try
        {
            // Without a cache, or for an address with no id, every load goes to the network.
            var id = cache is null ? null : NewsPictureCache.IdOf(url);
            // A stored copy that no longer checks out is dropped, and the
            // picture is fetched again rather than leave this launch with
            // nothing.
            if (id != null && await Task.Run(() => cache!.Read(id, MaxBytes), ct) is { } stored)
            {
                if (await CheckAndDecodeAsync(url, stored, "kept", ct) is { } kept)
                {
                    return kept;
                }
                await Task.Run(() => cache!.Forget(id), ct);
            }
            using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
            // A declared length over the limit is refused before any body is read; an undeclared
            // one is bounded by ReadAtMostAsync.
            if (!response.IsSuccessStatusCode ||
                response.Content.Headers.ContentLength > MaxBytes)
            {
                log.Warn($"News image {url}: HTTP {(int)response.StatusCode}, " +
                    $"{response.Content.Headers.ContentLength} bytes", null);
                return null;
            }
            // A feed that declares no size still can't make this read more
            // than the limit plus one chunk.
            if (await ReadAtMostAsync(
                await response.Content.ReadAsStreamAsync(ct), MaxBytes, ct) is not { } fetched)
            {
                log.Warn($"News image {url} is not a PNG or JPEG of at most 2 MB", null);
                return null;
            }
            bytes = fetched;
            if (await CheckAndDecodeAsync(url, bytes, "", ct) is not { } image)
            {
                return null;
            }
            // Kept only once it has proved itself — a body that doesn't
            // check out would otherwise sit on disk.
            if (id != null)
            {
                await Task.Run(() => cache!.Store(id, bytes), ct);
            }
            return image;
        }
        catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            log.Warn($"News image {url} couldn't be loaded", e);
            return null;
        }
    }

    public void Retain(IReadOnlyCollection<Uri> urls)
    {
        // Only cacheable auth-service addresses are passed on, so the cache keeps exactly the
        // pictures still in the feed.
        cache?.Retain(urls
            .Where(url => NewsImages.IsOnAuthService(url, authUrl))
            .Select(NewsPictureCache.IdOf)
            .OfType<string>()
            .ToList());
    }

    /// <summary>
    /// Vets a picture's bytes — format, size, pixel dimensions — and
    /// decodes it scaled to fit 1200 by 1600 pixels, through the gate
    /// every decode passes. The source, when given, labels the notes;
    /// null when the picture doesn't pass, or won't decode.
    /// </summary>
    async Task<Bitmap?> CheckAndDecodeAsync(Uri url, byte[] bytes, string source,
        CancellationToken ct)
    {
        var what = source.Length > 0
            ? $"News image {url} ({source})"
            : $"News image {url}";
        // Bytes from the cache pass the same checks as fresh ones.
        if (bytes.Length > MaxBytes || !IsPngOrJpeg(bytes))
        {
            log.Warn(what + " is not a PNG or JPEG of at most 2 MB", null);
            return null;
        }
        if (!ImageHeader.TryReadSize(bytes, out var width, out var height))
        {
            log.Warn(what + " has no readable size in its header", null);
            return null;
        }
        if (!IsAllowedSize(width, height))
        {
            log.Warn($"{what} is {width}×{height} pixels; at most {MaxSide} on a side and " +
                $"{MaxPixels / 1_000_000} megapixels", null);
            return null;
        }
        // For example 2400×1600 gives ratio min(1200/2400, 1600/1600) = 0.5, so 1200×800.
        var target = DecodeSize(width, height);
        // At most two decodes run at once.
        await DecodeGate.WaitAsync(ct);
        try
        {
            try
            {
                var image = await Task.Run(() => Decode(bytes, new(width, height), target), ct);
                // One pixel of slack allows for rounding in the decoder's scaled size.
                if (image.PixelSize.Width > MaxWidth + 1 || image.PixelSize.Height > MaxHeight + 1)
                {
                    // The decoder failed to honour the requested size;
                    // don't hand back an image that breaks the bound.
                    log.Warn($"{what} decoded to {image.PixelSize}, not what its header said", null);
                    image.Dispose();
                    return null;
                }
                return image;
            }
            catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                // Content the host's decoders fault on is refused up front;
                // this only covers what slips through.
                log.Warn(what + " couldn't be loaded", e);
                return null;
            }
        }
        finally
        {
            DecodeGate.Release();
        }
    }

    public static bool IsPngOrJpeg(ReadOnlySpan<byte> data) =>
        data.StartsWith(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }) ||
        data.StartsWith(new byte[] { 0xFF, 0xD8, 0xFF });

    public static bool IsAllowedSize(int width, int height) =>
        width > 0 && width <= MaxSide && height > 0 && height <= MaxSide &&
        (long)width * height <= MaxPixels;

    public static PixelSize DecodeSize(int width, int height)
    {
        // Capped at 1 so small pictures are never scaled up.
        var ratio = Math.Min(1.0, Math.Min((double)MaxWidth / width, (double)MaxHeight / height));
        return ratio >= 1
            ? new(width, height)
            : new(Math.Max(1, (int)Math.Round(width * ratio)),
                Math.Max(1, (int)Math.Round(height * ratio)));
    }

    static Bitmap Decode(byte[] bytes, PixelSize declared, PixelSize target)
    {
        using var stream = new MemoryStream(bytes);
        if (target == declared)
        {
            return new(stream);
        }
        // The side that binds the fit is the one passed to the decoder; the other follows the
        // picture's aspect.
        return (double)MaxWidth / declared.Width <= (double)MaxHeight / declared.Height
            ? Bitmap.DecodeToWidth(stream, target.Width, BitmapInterpolationMode.HighQuality)
            : Bitmap.DecodeToHeight(stream, target.Height, BitmapInterpolationMode.HighQuality);
    }

    static async Task<byte[]?> ReadAtMostAsync(Stream stream, int limit, CancellationToken ct)
    {
        await using (stream)
        {
            var buffer = new MemoryStream();
            var chunk = new byte[81_920];
            int read;
            while ((read = await stream.ReadAsync(chunk, ct)) > 0)
            {
                // The check comes before the write, so the buffer never grows past the limit;
                // exactly the limit is allowed.
                if (buffer.Length + read > limit)
                {
                    return null;
                }
                buffer.Write(chunk, 0, read);
            }
            return buffer.ToArray();
        }
    }
}

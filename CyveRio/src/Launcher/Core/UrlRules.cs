using System.Net;

namespace CyveRio.Launcher.Core;

/// <summary>Which addresses the launcher fetches from: https, and plain http only to this machine.</summary>
public static class UrlRules
{
    public static bool IsAllowed(Uri url) =>
        url.IsAbsoluteUri
        && (url.Scheme == Uri.UriSchemeHttps
            || (url.Scheme == Uri.UriSchemeHttp
                && (url.IsLoopback || (IPAddress.TryParse(url.DnsSafeHost, out var ip) && IPAddress.IsLoopback(ip)))));

    /// <summary><paramref name="relative"/> below <paramref name="baseUrl"/>, which ends in '/'.</summary>
    public static Uri Combine(Uri baseUrl, string relative) => new(baseUrl, relative);
}

/// <summary>Follows a redirect only when it stays on the same host, scheme and port; any other
/// redirect is handed back as it came, and the caller refuses it.</summary>
public sealed class SameHostRedirectHandler(HttpMessageHandler inner) : DelegatingHandler(inner)
{
    const int MaxRedirects = 5;

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var response = await base.SendAsync(request, ct).ConfigureAwait(false);
        for (var i = 0; i < MaxRedirects && (int)response.StatusCode is 301 or 302 or 303 or 307 or 308
                        && request.Method == HttpMethod.Get && response.Headers.Location is { } location; i++)
        {
            var target = new Uri(request.RequestUri!, location);
            if (Uri.Compare(target, request.RequestUri, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) != 0)
                break;
            response.Dispose();
            var next = new HttpRequestMessage(HttpMethod.Get, target);
            foreach (var header in request.Headers)
                next.Headers.TryAddWithoutValidation(header.Key, header.Value);
            request = next;
            response = await base.SendAsync(request, ct).ConfigureAwait(false);
        }
        return response;
    }
}

/// <summary>
/// Reads at most <c>length</c> bytes of a response body, reports each read, and gives up on a
/// body that stays silent for the stall timeout.
/// </summary>
public sealed class GuardedReadStream(Stream inner, long length, TimeSpan stallTimeout, Action<int> onRead) : Stream
{
    private long _left = length;

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
    {
        if (_left <= 0 || buffer.Length == 0)
            return 0;
        using var stall = CancellationTokenSource.CreateLinkedTokenSource(ct);
        stall.CancelAfter(stallTimeout);
        int read;
        try
        {
            read = await inner.ReadAsync(buffer[..(int)Math.Min(buffer.Length, _left)], stall.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException e) when (!ct.IsCancellationRequested)
        {
            throw new IOException($"no data for {stallTimeout.TotalSeconds:0} s", e);
        }
        _left -= read;
        if (read > 0)
            onRead(read);
        return read;
    }

    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct) =>
        ReadAsync(buffer.AsMemory(offset, count), ct).AsTask();

    public override int Read(byte[] buffer, int offset, int count) => ReadAsync(buffer, offset, count, default).GetAwaiter().GetResult();

    protected override void Dispose(bool disposing)
    {
        if (disposing) inner.Dispose();
        base.Dispose(disposing);
    }

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override void Flush() { }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
}

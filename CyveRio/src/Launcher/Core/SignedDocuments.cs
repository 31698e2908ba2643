using System.Net;
using System.Security.Cryptography;

namespace CyveRio.Launcher.Core;

/// <summary>
/// Fetches a document and its signature (<c>{path}.sig</c>) below one address, and hands the
/// document back only when one of the keys verifies its exact bytes.
/// </summary>
internal sealed class SignedDocuments(HttpClient http, Uri baseUrl, IReadOnlyList<ECDsa> keys,
    Func<TimeSpan, CancellationToken, Task>? delay)
{
    /// <summary>Pauses before the second and third try of a fetch that failed on the way.</summary>
    private static readonly TimeSpan[] RetryDelays = [TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(4)];

    public async Task<byte[]> GetVerifiedAsync(string path, int maxBytes, CancellationToken ct)
    {
        var document = await FetchAsync(path, maxBytes, ct).ConfigureAwait(false);
        var signature = await FetchAsync(path + ".sig", 4096, ct).ConfigureAwait(false);
        if (!ReleaseSignature.Verify(keys, document, signature))
            throw new SignatureException($"{path} is not signed by any of the launcher's {keys.Count} keys.");
        return document;
    }

    private async Task<byte[]> FetchAsync(string path, int maxBytes, CancellationToken ct)
    {
        var url = UrlRules.Combine(baseUrl, path);
        if (!UrlRules.IsAllowed(url))
            throw new HttpFetchException($"{url} is not https (plain http is allowed only to this machine).");
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    if (response.Content.Headers.ContentLength > maxBytes)
                        throw new HttpFetchException($"{url} is larger than {maxBytes} bytes.");
                    using var body = new MemoryStream();
                    await using (var guarded = new GuardedReadStream(await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false),
                                     maxBytes + 1L, LauncherHttp.HeadersTimeout, _ => { }))
                        await guarded.CopyToAsync(body, ct).ConfigureAwait(false);
                    return body.Length <= maxBytes ? body.ToArray() : throw new HttpFetchException($"{url} is larger than {maxBytes} bytes.");
                }
                // A server error or too many requests may pass; any other answer won't.
                if ((int)response.StatusCode < 500 && response.StatusCode != HttpStatusCode.TooManyRequests || attempt >= RetryDelays.Length)
                    throw new HttpFetchException($"{url} answered {(int)response.StatusCode}.");
            }
            catch (Exception e) when (e is HttpRequestException or IOException
                                      || (e is OperationCanceledException && !ct.IsCancellationRequested))
            {
                if (attempt >= RetryDelays.Length)
                    throw new HttpFetchException($"{url} couldn't be fetched: {e.Message}", e);
            }
            await (delay ?? Task.Delay)(RetryDelays[attempt], ct).ConfigureAwait(false);
        }
    }
}

/// <summary>
/// The release signature: ECDSA P-256 over SHA-256 of the document's exact bytes, the signature
/// written as base64 of its 64 raw bytes; each public key is base64 of its SubjectPublicKeyInfo.
/// </summary>
public static class ReleaseSignature
{
    /// <summary>Throws <see cref="FormatException"/> for a key that doesn't parse.</summary>
    public static IReadOnlyList<ECDsa> ImportPublicKeys(IEnumerable<string> keys) =>
        keys.Select((text, index) =>
        {
            var key = ECDsa.Create();
            try
            {
                key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(text), out _);
                return key;
            }
            catch (Exception e) when (e is FormatException or CryptographicException)
            {
                key.Dispose();
                throw new FormatException($"key {index + 1} is not a base64 ECDSA public key.", e);
            }
        }).ToList();

    public static bool Verify(IEnumerable<ECDsa> keys, byte[] document, byte[] signatureFile)
    {
        byte[] signature;
        try { signature = Convert.FromBase64String(System.Text.Encoding.ASCII.GetString(signatureFile).Trim()); }
        catch (FormatException) { return false; }
        return keys.Any(key => key.VerifyData(document, signature, HashAlgorithmName.SHA256));
    }
}

/// <summary>The document or its signature couldn't be fetched.</summary>
public sealed class HttpFetchException(string message, Exception? inner = null) : Exception(message, inner);

/// <summary>The document was fetched, and no key verifies it.</summary>
public sealed class SignatureException(string message) : Exception(message);

/// <summary>A download that came in wrong; <see cref="EarlierBytesRejected"/> when the bytes
/// kept from an earlier try were part of what failed.</summary>
public sealed class BadDownloadException(string message, Exception? inner = null) : Exception(message, inner)
{
    public bool EarlierBytesRejected { get; init; }
}

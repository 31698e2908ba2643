namespace CyveRio.Launcher.Services;

/// <summary>
/// Which links the launcher is willing to hand to the system's URL handler.
/// </summary>
public static class LinkRules
{
    /// <summary>
    /// HTTPS, and plain HTTP only for a loopback host.
    /// </summary>
    public static bool IsOpenable(Uri url) =>
        url.IsAbsoluteUri &&
        (url.Scheme == Uri.UriSchemeHttps ||
         (url.Scheme == Uri.UriSchemeHttp && IsLoopback(url)));

    /// <summary>
    /// Uri.IsLoopback covers names such as localhost; the IP parse also catches a loopback address
    /// written out.
    /// </summary>
    private static bool IsLoopback(Uri url) =>
        url.IsLoopback || (System.Net.IPAddress.TryParse(url.DnsSafeHost, out var address)
                           && System.Net.IPAddress.IsLoopback(address));
}

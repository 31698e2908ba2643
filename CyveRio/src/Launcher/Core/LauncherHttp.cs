using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;

namespace CyveRio.Launcher.Core;

/// <summary>
/// The HttpClient the launcher talks to its servers through. One instance, one timeout.
/// </summary>
public static class LauncherHttp
{
    public static readonly TimeSpan HeadersTimeout = TimeSpan.FromSeconds(60);

    public static HttpClient Create()
    {
        // The socket handler never follows redirects itself; SameHostRedirectHandler decides which
        // ones are followed.
        var client = new HttpClient(new SameHostRedirectHandler(new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            AutomaticDecompression = DecompressionMethods.None,
            ConnectTimeout = TimeSpan.FromSeconds(15),
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
            UseCookies = false,
            // The system's proxy settings.
            UseProxy = true,
        }));
        // With ResponseHeadersRead this limit covers the wait for headers. Body stalls fall to the
        // feed's own stall timeout.
        client.Timeout = HeadersTimeout;
        client.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("CyveRio-Launcher", LauncherVersionText()));
        return client;
    }

    /// <remarks>
    /// The build metadata after '+' is dropped; a version the header can't take becomes "0".
    /// </remarks>
    private static string LauncherVersionText()
    {
        var assembly = Assembly.GetEntryAssembly() ?? typeof(LauncherHttp).Assembly;
        var text = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                   ?? assembly.GetName().Version?.ToString() ?? "0";
        // For example, "1.4.0+abc" becomes "1.4.0".
        var build = text.IndexOf('+');
        if (build >= 0)
            text = text[..build];
        try
        {
            // Built once as a test: a value the header rejects throws FormatException here, not on
            // every request.
            _ = new ProductInfoHeaderValue("CyveRio-Launcher", text);
            return text;
        }
        catch (FormatException)
        {
            return "0";
        }
    }
}

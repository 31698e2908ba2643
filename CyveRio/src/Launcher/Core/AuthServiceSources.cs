using System.Globalization;
using System.Net;
using System.Text.Json;

namespace CyveRio.Launcher.Core;

/// <summary>The news feed: <c>v1/news</c> on the auth service.</summary>
public sealed class NewsSource(HttpClient http, LauncherConfig config) : INewsSource
{
    public async Task<IReadOnlyList<NewsItem>> GetAsync(CancellationToken ct)
    {
        using var doc = await ServiceJson.GetAsync(http, UrlRules.Combine(config.AuthUrl, "v1/news"), "The news", ct).ConfigureAwait(false);
        try
        {
            var items = new List<NewsItem>();
            foreach (var item in JsonFields.RequiredArray(doc.RootElement, "items").EnumerateArray())
            {
                var date = JsonFields.RequiredString(item, "date");
                var pictures = new List<NewsItemPicture>();
                foreach (var picture in JsonFields.OptionalArray(item, "pictures")?.EnumerateArray() ?? default)
                    pictures.Add(new NewsItemPicture(JsonFields.RequiredString(picture, "id"),
                        Address(JsonFields.RequiredString(picture, "url"))!, Size(picture, "width"), Size(picture, "height")));
                items.Add(new NewsItem(
                    JsonFields.Text(JsonFields.RequiredString(item, "id"), "id", 100, allowEmpty: false),
                    JsonFields.RequiredString(item, "title"),
                    JsonFields.OptionalString(item, "body") ?? "",
                    DateOnly.TryParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day)
                        ? day : throw new InvalidDataException($"\"date\" \"{date}\" is not yyyy-MM-dd."),
                    Address(JsonFields.OptionalString(item, "link")),
                    Address(JsonFields.OptionalString(item, "imageUrl")),
                    JsonFields.OptionalString(item, "content"),
                    pictures));
            }
            return items;
        }
        catch (Exception e) when (e is InvalidDataException or InvalidOperationException or UriFormatException)
        {
            throw new UpdateException("The news couldn't be read.", e);
        }
    }

    /// <summary>An address as written, or relative to the auth service.</summary>
    private Uri? Address(string? text) => text is null ? null : new Uri(config.AuthUrl, text);

    private static int? Size(JsonElement picture, string name) =>
        JsonFields.TryGet(picture, name, out _) ? (int)JsonFields.RequiredInt64(picture, name, 1, 100_000) : null;
}

/// <summary>The status of the login service and the game servers: <c>v1/status</c> on the auth service.</summary>
public sealed class StatusSource(HttpClient http, LauncherConfig config) : IStatusSource
{
    public async Task<StatusSnapshot> GetAsync(CancellationToken ct)
    {
        using var doc = await ServiceJson.GetAsync(http, UrlRules.Combine(config.AuthUrl, "v1/status"), "The server status", ct).ConfigureAwait(false);
        try
        {
            var login = JsonFields.RequiredString(doc.RootElement, "login") switch
            {
                "online" => ServiceState.Online,
                "offline" => ServiceState.Offline,
                _ => ServiceState.Unknown,
            };
            var servers = new List<ServerStatus>();
            foreach (var server in JsonFields.OptionalArray(doc.RootElement, "servers")?.EnumerateArray() ?? default)
            {
                var online = JsonFields.TryGet(server, "online", out var flag) && flag.ValueKind == JsonValueKind.True;
                servers.Add(new ServerStatus(JsonFields.Text(JsonFields.RequiredString(server, "name"), "name", 64, allowEmpty: false), online,
                    online ? (int)JsonFields.RequiredInt64(server, "players", 0, int.MaxValue) : 0));
            }
            return new StatusSnapshot(login, servers);
        }
        catch (Exception e) when (e is InvalidDataException or InvalidOperationException)
        {
            throw new UpdateException("The server status couldn't be read.", e);
        }
    }
}

/// <summary>A release's patch notes in Markdown: <c>client/notes/{version}.md</c> on the CDN.</summary>
public sealed class PatchNotesSource(HttpClient http, LauncherConfig config) : IPatchNotesSource
{
    const int MaxBytes = 1024 * 1024;

    public async Task<string?> GetAsync(string version, CancellationToken ct)
    {
        if (!LauncherVersions.TryParse(version, out _) || version.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not ('.' or '-' or '+')))
            return null;
        var url = UrlRules.Combine(config.CdnBaseUrl, "client/notes/" + version + ".md");
        try
        {
            using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.NotFound)
                return null;
            if (!response.IsSuccessStatusCode || response.Content.Headers.ContentLength > MaxBytes)
                throw new UpdateException($"The patch notes couldn't be fetched: {url} answered {(int)response.StatusCode}.");
            return await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        }
        catch (HttpRequestException e)
        {
            throw new UpdateException("The patch notes couldn't be fetched.", e);
        }
    }
}

/// <summary>Where the launcher's news pictures may come from.</summary>
public static class NewsImages
{
    /// <summary>Only <c>v1/news/images/</c> on the auth service itself, under its scheme, host and port.</summary>
    public static bool IsOnAuthService(Uri url, Uri authUrl) =>
        url.IsAbsoluteUri && UrlRules.IsAllowed(url) && url.UserInfo.Length == 0
        && Uri.Compare(url, authUrl, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0
        && url.AbsolutePath.StartsWith(authUrl.AbsolutePath + "v1/news/images/", StringComparison.Ordinal);
}

/// <summary>A small JSON answer from one of the game's services.</summary>
internal static class ServiceJson
{
    const int MaxBytes = 1024 * 1024;

    public static async Task<JsonDocument> GetAsync(HttpClient http, Uri url, string what, CancellationToken ct)
    {
        try
        {
            using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode || response.Content.Headers.ContentLength > MaxBytes)
                throw new UpdateException($"{what} couldn't be fetched: {url} answered {(int)response.StatusCode}.");
            var bytes = await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
            return JsonFields.ParseObject(bytes, url.AbsolutePath);
        }
        catch (Exception e) when (e is HttpRequestException or InvalidDataException)
        {
            throw new UpdateException($"{what} couldn't be fetched.", e);
        }
    }
}

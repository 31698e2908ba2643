using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace CyveRio.Launcher.Core;

/// <summary>
/// Turns launcher.config.json into a <see cref="LauncherConfig"/>.
/// </summary>
/// <remarks>
/// Empty string means "not overridden" for the environment variables: unset and empty read the same.
/// </remarks>
public static class LauncherConfigLoader
{
    /// <summary>At most this many keys in <c>publicKeys</c>.</summary>
    public const int MaxPublicKeys = 2;

    /// <summary>Points the feed somewhere else, for testing against a local build.</summary>
    public const string CdnOverride = "TLF_LAUNCHER_CDN";
    public const string AuthOverride = "TLF_LAUNCHER_AUTH";
    /// <summary>Comma-separated keys, in place of the settings JSON's array.</summary>
    public const string PublicKeysOverride = "TLF_LAUNCHER_PUBLIC_KEYS";

    /// <summary>The file is a few hundred bytes; this is where "too big" stops being a config.</summary>
    const int MaxBytes = 64 * 1024;

    /// <param name="allowEnvironmentOverrides">
    /// Whether the environment variables may replace the file's values; the caller decides.
    /// </param>
    public static LauncherConfig Load(Stream json, bool allowEnvironmentOverrides)
    {
        // The whole stream is buffered first, so the size limit is checked after reading, not
        // while reading.
        using var buffer = new MemoryStream();
        json.CopyTo(buffer);
        if (buffer.Length > MaxBytes)
            throw new InvalidDataException("launcher.config.json is too large.");

        using var doc = JsonFields.ParseObject(buffer.ToArray(), "launcher.config.json");
        var root = doc.RootElement;

        var cdn = JsonFields.RequiredString(root, "cdnBaseUrl");
        var auth = JsonFields.RequiredString(root, "authUrl");
        // A missing, null or empty productName falls back to the English name. A non-string value
        // throws.
        var productName = JsonFields.OptionalString(root, "productName") is { Length: > 0 } n
            ? JsonFields.Text(n, "productName", maxLength: 64, allowEmpty: false)
            : ProductNames.DisplayName;
        var keys = new List<string>();
        foreach (var key in JsonFields.RequiredArray(root, "publicKeys").EnumerateArray())
        {
            if (key.ValueKind != JsonValueKind.String)
                throw new InvalidDataException("\"publicKeys\" holds something other than strings.");
            // Never null here, because the value kind was checked to be a string.
            keys.Add(key.GetString()!);
        }

        if (allowEnvironmentOverrides)
        {
            cdn = Override(CdnOverride) ?? cdn;
            auth = Override(AuthOverride) ?? auth;
            // The override replaces the whole list. "a, ,b" gives two keys, and a value of only
            // commas gives an empty list.
            if (Override(PublicKeysOverride) is { } overridden)
                keys = overridden.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        }

        return new LauncherConfig(ServiceUrl(cdn, "cdnBaseUrl"),
                                  ServiceUrl(auth, "authUrl"),
                                  CheckKeys(keys),
                                  productName);
    }

    /// <summary>Unset and empty read the same.</summary>
    private static string? Override(string name)
    {
        var value = Environment.GetEnvironmentVariable(name);
        return value is { Length: > 0 } ? value.Trim() : null;
    }

    private static Uri ServiceUrl(string text, string name)
    {
        if (!Uri.TryCreate(text, UriKind.Absolute, out var url))
            throw new InvalidDataException($"\"{name}\" \"{text}\" is not an absolute URL.");
        if (!UrlRules.IsAllowed(url))
            throw new InvalidDataException($"\"{name}\" \"{text}\" must be https (plain http only to this machine).");
        if (url.Query.Length > 0 || url.Fragment.Length > 0 || url.UserInfo.Length > 0)
            throw new InvalidDataException($"\"{name}\" \"{text}\" must not have a query, fragment or user name.");
        return url.AbsoluteUri.EndsWith('/') ? url : new Uri(url.AbsoluteUri + '/');
    }

    private static IReadOnlyList<string> CheckKeys(List<string> keys)
    {
        // The count is checked before any key is imported.
        if (keys.Count > MaxPublicKeys)
            throw new InvalidDataException($"\"publicKeys\" has {keys.Count} keys; at most {MaxPublicKeys}.");
        try
        {
            // Keys are imported only to prove they parse. The imported objects are disposed and
            // the strings are returned.
            foreach (var key in ReleaseSignature.ImportPublicKeys(keys))
                key.Dispose();
        }
        catch (FormatException e)
        {
            throw new InvalidDataException($"\"publicKeys\": {e.Message}");
        }
        return keys;
    }
}

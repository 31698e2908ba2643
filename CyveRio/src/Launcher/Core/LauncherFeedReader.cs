using System.Text.Json;
using System.Text.RegularExpressions;

namespace CyveRio.Launcher.Core;

/// <summary>One launcher package the signed feed lists, with its size and SHA-256 (lowercase hex).</summary>
public sealed record LauncherPackage(string FileName, long Size, string Sha256);

/// <summary>The signed feed's exact bytes, and the packages read from them.</summary>
public sealed record LauncherFeedDocument(byte[] Json, IReadOnlyList<LauncherPackage> Packages);

/// <summary>
/// The launcher feed is Velopack's release feed, <c>releases.{channel}.json</c>: an <c>Assets</c>
/// list whose entries name a <c>FileName</c>, its <c>Size</c> and its <c>SHA256</c>.
/// </summary>
public static partial class LauncherFeedReader
{
    [GeneratedRegex(@"\A[a-z0-9][a-z0-9_-]{0,31}\z", RegexOptions.CultureInvariant)]
    private static partial Regex ChannelName();

    [GeneratedRegex(@"\A[A-Za-z0-9][A-Za-z0-9._-]{0,199}\z", RegexOptions.CultureInvariant)]
    private static partial Regex PackageName();

    public static bool IsChannel(string channel) => ChannelName().IsMatch(channel);

    public static string FeedFileName(string channel) => $"releases.{channel}.json";

    public static IReadOnlyList<LauncherPackage> Parse(byte[] json)
    {
        using var doc = JsonFields.ParseObject(json, "the launcher feed");
        var packages = new List<LauncherPackage>();
        foreach (var asset in JsonFields.RequiredArray(doc.RootElement, "Assets").EnumerateArray())
        {
            if (asset.ValueKind != JsonValueKind.Object)
                throw new InvalidDataException("\"Assets\" holds something other than objects.");
            var name = JsonFields.RequiredString(asset, "FileName");
            if (!PackageName().IsMatch(name) || name.Contains(".."))
                throw new InvalidDataException($"\"FileName\" \"{name}\" is not a plain file name.");
            var sha256 = JsonFields.RequiredString(asset, "SHA256").ToLowerInvariant();
            if (!ManifestReader.IsSha256Hex(sha256))
                throw new InvalidDataException($"\"SHA256\" of {name} is not 64 hex characters.");
            packages.Add(new LauncherPackage(name, JsonFields.RequiredInt64(asset, "Size", 0, 1L << 36), sha256));
        }
        if (packages.DistinctBy(p => p.FileName).Count() != packages.Count)
            throw new InvalidDataException("\"Assets\" lists a file twice.");
        return packages;
    }
}

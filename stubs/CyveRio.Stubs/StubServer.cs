// Stand-in for the game's CDN and auth service (see Program.cs). The CDN side builds the signed
// release manifest from a release folder each time it is asked, packs files with Brotli (large
// ones as chunks) and serves them with Range; the launcher side lists a folder of packages as a
// signed Velopack release feed. The auth side serves news, pictures and status from files.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace CyveRio.Stubs;

public sealed partial class StubServer
{
    /// <summary>Files larger than this travel as chunks of this size.</summary>
    public const int ChunkSize = 64 * 1024;

    private readonly string _data;
    private readonly ECDsa _key;
    private readonly Dictionary<string, byte[]> _packed = new();

    private StubServer(string data, WebApplication app, ECDsa key)
    {
        _data = data;
        App = app;
        _key = key;
    }

    public WebApplication App { get; }

    public Uri BaseUrl => new(App.Urls.First() + "/");

    public string PublicKey => Convert.ToBase64String(_key.ExportSubjectPublicKeyInfo());

    /// <summary>What the launcher is started with to use this stand-in.</summary>
    public IEnumerable<string> EnvironmentLines =>
        [$"TLF_LAUNCHER_CDN={BaseUrl}cdn/", $"TLF_LAUNCHER_AUTH={BaseUrl}auth/", $"TLF_LAUNCHER_PUBLIC_KEYS={PublicKey}"];

    /// <summary>Serves <paramref name="data"/> on 127.0.0.1 (port 0: any free one). The signing key is
    /// made once and kept in the data folder as signing.key.</summary>
    public static async Task<StubServer> StartAsync(string data, int port)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = builder.Build();
        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var keyFile = Path.Combine(data, "signing.key");
        if (File.Exists(keyFile)) key.ImportFromPem(File.ReadAllText(keyFile));
        else File.WriteAllText(keyFile, key.ExportECPrivateKeyPem());
        var server = new StubServer(data, app, key);
        server.Map(app);
        await app.StartAsync();
        return server;
    }

    private void Map(WebApplication app)
    {
        app.MapGet("/cdn/client/manifest.json", () => Results.Bytes(Manifest(), "application/json"));
        app.MapGet("/cdn/client/manifest.json.sig", () => Results.Text(Sign(Manifest())));
        app.MapGet("/cdn/client/files/{sha256}", (string sha256) =>
        {
            lock (_packed)
                return _packed.TryGetValue(sha256, out var bytes)
                    ? Results.Bytes(bytes, "application/octet-stream", enableRangeProcessing: true) : Results.NotFound();
        });
        app.MapGet("/cdn/client/notes/{file}", (string file) => FromFolder("notes", file, "text/markdown"));
        app.MapGet("/cdn/launcher/{file}", (string file) => FeedName().Match(file) is { Success: true } feed
            ? (feed.Groups[2].Success ? Results.Text(Sign(LauncherFeed())) : Results.Bytes(LauncherFeed(), "application/json"))
            : FromFolder("launcher", file, "application/octet-stream"));
        app.MapGet("/auth/v1/news", () => FromFolder("news", "news.json", "application/json"));
        app.MapGet("/auth/v1/news/images/{id}", (string id) => FromFolder("news/images", id + ".png", "image/png"));
        app.MapGet("/auth/v1/status", () => FromFolder(".", "status.json", "application/json"));
    }

    [GeneratedRegex(@"\Areleases\.([a-z0-9_-]+)\.json(\.sig)?\z")]
    private static partial Regex FeedName();

    private IResult FromFolder(string folder, string file, string type)
    {
        var path = Path.Combine(_data, folder, file);
        return Path.GetFileName(file) == file && File.Exists(path) ? Results.File(path, type) : Results.NotFound();
    }

    private string Sign(byte[] document) => Convert.ToBase64String(_key.SignData(document, HashAlgorithmName.SHA256));

    /// <summary>release.json (version, minLauncher, exe, args) with the release folder's files listed.</summary>
    private byte[] Manifest()
    {
        var manifest = JsonNode.Parse(File.ReadAllText(Path.Combine(_data, "release.json")))!.AsObject();
        var release = Path.Combine(_data, "release");
        var files = new JsonArray();
        foreach (var path in Directory.EnumerateFiles(release, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
        {
            var bytes = File.ReadAllBytes(path);
            JsonObject entry;
            if (bytes.Length > ChunkSize)
            {
                var chunks = new JsonArray();
                for (var at = 0; at < bytes.Length; at += ChunkSize)
                    chunks.Add(Blob(bytes[at..Math.Min(bytes.Length, at + ChunkSize)]));
                entry = new JsonObject
                {
                    ["sha256"] = Convert.ToHexStringLower(SHA256.HashData(bytes)), ["size"] = bytes.Length,
                    ["packedSize"] = chunks.Sum(c => (int)c!["packedSize"]!), ["chunks"] = chunks,
                };
            }
            else
                entry = Blob(bytes);
            entry["path"] = Path.GetRelativePath(release, path).Replace('\\', '/');
            files.Add(entry);
        }
        manifest["schema"] ??= 2;
        manifest["protocol"] ??= 1;
        manifest["files"] = files;
        return System.Text.Encoding.UTF8.GetBytes(manifest.ToJsonString());
    }

    /// <summary>Packs the bytes, keeps the packed copy to serve, and describes it.</summary>
    private JsonObject Blob(byte[] bytes)
    {
        var sha256 = Convert.ToHexStringLower(SHA256.HashData(bytes));
        byte[] packed;
        lock (_packed)
            if (!_packed.TryGetValue(sha256, out packed!))
            {
                using var output = new MemoryStream();
                using (var brotli = new BrotliStream(output, CompressionLevel.Optimal))
                    brotli.Write(bytes);
                _packed[sha256] = packed = output.ToArray();
            }
        return new JsonObject { ["sha256"] = sha256, ["size"] = bytes.Length, ["packedSize"] = packed.Length };
    }

    /// <summary>The packages in the launcher folder (name-version-full.nupkg) as a Velopack release feed.</summary>
    private byte[] LauncherFeed()
    {
        var assets = new JsonArray();
        var folder = Path.Combine(_data, "launcher");
        foreach (var path in Directory.Exists(folder) ? Directory.EnumerateFiles(folder, "*.nupkg").Order(StringComparer.Ordinal) : Enumerable.Empty<string>())
        {
            var name = Path.GetFileName(path);
            var parts = Regex.Match(name, @"\A(.+?)-(\d+\.\d+\.\d+[^-]*)-(full|delta)\.nupkg\z");
            var bytes = File.ReadAllBytes(path);
            assets.Add(new JsonObject
            {
                ["PackageId"] = parts.Groups[1].Value,
                ["Version"] = parts.Groups[2].Value,
                ["Type"] = parts.Groups[3].Value == "delta" ? "Delta" : "Full",
                ["FileName"] = name,
                ["SHA1"] = Convert.ToHexString(SHA1.HashData(bytes)),
                ["SHA256"] = Convert.ToHexString(SHA256.HashData(bytes)),
                ["Size"] = bytes.Length,
            });
        }
        return System.Text.Encoding.UTF8.GetBytes(new JsonObject { ["Assets"] = assets }.ToJsonString());
    }
}

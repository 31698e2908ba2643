/*
 * Starts a StubServer on a free loopback port over a temp data folder. The folder is seeded with
 * the sample content except anything under release. SetRelease writes release.json and Write
 * places released files under release, either before or after the server starts. Config builds a
 * LauncherConfig pointing at the server's cdn/ and auth/ paths, trusting the server's own public
 * key unless other keys are given.
 */
using CyveRio.Launcher.Core;
using CyveRio.Stubs;

namespace CyveRio.Tests;

/// <summary>The stand-in servers on a free loopback port, over a data folder of the test's own.</summary>
public sealed class StandIn : IAsyncDisposable
{
    public string Data { get; } = Directory.CreateTempSubdirectory("cyverio-standin-").FullName;
    public StubServer Server { get; private set; } = null!;

    public string Release => Path.Combine(Data, "release");

    public static async Task<StandIn> StartAsync(string version = "1.0.0", string minLauncher = "1.0.0")
    {
        var standIn = new StandIn();
        Directory.CreateDirectory(standIn.Release);
        // The news, pictures, status and notes of the stand-in's own sample.
        var sample = Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/sample");
        foreach (var file in Directory.EnumerateFiles(sample, "*", SearchOption.AllDirectories)
                     .Where(f => !Path.GetRelativePath(sample, f).StartsWith("release")))
        {
            var copy = Path.Combine(standIn.Data, Path.GetRelativePath(sample, file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            File.Copy(file, copy);
        }
        standIn.SetRelease(version, minLauncher);
        // Port 0 lets the system pick a free port. Server.BaseUrl then carries the real one.
        standIn.Server = await StubServer.StartAsync(standIn.Data, 0);
        return standIn;
    }

    /// <summary>
    /// Overwrites release.json each time. The "30" in args is passed to the game executable.
    /// </summary>
    public void SetRelease(string version, string minLauncher = "1.0.0") =>
        File.WriteAllText(Path.Combine(Data, "release.json"),
            $$"""{ "version": "{{version}}", "minLauncher": "{{minLauncher}}", "exe": "CyveRio.exe", "args": ["30"] }""");

    public void Write(string path, byte[] bytes)
    {
        var full = Path.Combine(Release, path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.WriteAllBytes(full, bytes);
    }

    /// <summary>
    /// With no keys given, only the server's own key is trusted.
    /// </summary>
    public LauncherConfig Config(params string[] keys) =>
        new(new Uri(Server.BaseUrl, "cdn/"), new Uri(Server.BaseUrl, "auth/"), keys.Length > 0 ? keys : [Server.PublicKey], "CyveRio");

    public async ValueTask DisposeAsync()
    {
        // The server stops before the folder it serves is deleted.
        await Server.App.StopAsync();
        Directory.Delete(Data, recursive: true);
    }
}

/*
 * Runs the launcher's self-update through Velopack against the StandIn launcher feed. Package
 * drops .nupkg files into the served launcher folder. UpdateAsync then builds a FileLog, a
 * TestVelopackLocator that reports version 1.0.0 over a temp folder, a LauncherFeed and a
 * VelopackLauncherUpdater. The updater's restart callback only records the target version, so a
 * test can see whether a restart was asked for without one happening. Two delegating handlers
 * break package downloads, either by altering the bytes or by refusing the connection, to check
 * which player message the resulting UpdateException carries.
 */
using CyveRio.Launcher.Core;
using CyveRio.Launcher.Logging;
using CyveRio.Launcher.Services;
using Velopack;
using Velopack.Locators;

namespace CyveRio.Tests;

/// <summary>The launcher's own update through Velopack, from the stand-in's signed launcher feed,
/// with Velopack's TestVelopackLocator as the installed launcher.</summary>
public sealed class LauncherSelfUpdateTests : IAsyncLifetime
{
    /// <summary>
    /// Set in InitializeAsync, so it is null only during construction.
    /// </summary>
    private StandIn _cdn = null!;
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder for logs and
    /// packages, and DisposeAsync deletes it.
    /// </summary>
    private readonly string _installed = Directory.CreateTempSubdirectory("cyverio-velopack-").FullName;
    /// <summary>
    /// The versions handed to the restart callback. When it stays empty, no restart was requested.
    /// </summary>
    private readonly List<string> _restartedInto = [];

    public async Task InitializeAsync() => _cdn = await StandIn.StartAsync();

    public async Task DisposeAsync()
    {
        await _cdn.DisposeAsync();
        Directory.Delete(_installed, recursive: true);
    }

    /// <summary>
    /// The bytes are 5,000 random picks from 1 to 4. Only the file name pattern matters to the
    /// feed, and the random content lets the 1.1.0 test compare the bytes actually downloaded.
    /// </summary>
    private void Package(string version) =>
        File.WriteAllBytes(Path.Combine(_cdn.Data, "launcher", $"CyveRio.Launcher-{version}-full.nupkg"), Random.Shared.GetItems<byte>([1, 2, 3, 4], 5000));

    /// <summary>
    /// With no handler the launcher's own client is used. With a handler, every feed and package
    /// request passes through it.
    /// </summary>
    private Task<LauncherUpdateOutcome> UpdateAsync(HttpMessageHandler? handler = null)
    {
        var log = new FileLog(Path.Combine(_installed, "logs"));
        // LogBridge sends Velopack's logging into the FileLog, which is why the log file later
        // contains "Velopack: " lines.
        var locator = new TestVelopackLocator("CyveRio.Launcher", "1.0.0", Path.Combine(_installed, "packages"), new VelopackLauncherUpdater.LogBridge(log));
        var feed = new LauncherFeed(handler is null ? LauncherHttp.Create() : new HttpClient(handler), _cdn.Config());
        // This callback stands in for the restart and receives the package that would have been
        // started.
        var updater = new VelopackLauncherUpdater(feed, log, locator, (_, target) => _restartedInto.Add(target.Version.ToString()));
        // An empty Progress<int> throws away progress reports, and the default token never
        // cancels.
        return updater.UpdateAsync(new Progress<int>(), default);
    }

    [Fact]
    public async Task A_feed_whose_newest_package_is_this_launcher_is_up_to_date()
    {
        Package("1.0.0");

        // The newest package in the feed equals the locator's 1.0.0, so nothing is downloaded or
        // restarted.
        Assert.Equal(LauncherUpdateOutcome.UpToDate, await UpdateAsync());
        Assert.Empty(_restartedInto);
    }

    [Fact]
    public async Task A_newer_package_is_downloaded_checked_and_restarted_into()
    {
        Package("1.0.0");
        Package("1.1.0");

        Assert.Equal(LauncherUpdateOutcome.Restarting, await UpdateAsync());
        Assert.Equal(["1.1.0"], _restartedInto);
        // Velopack's own lines reach the launcher's log.
        var logged = File.ReadAllText(Directory.EnumerateFiles(Path.Combine(_installed, "logs")).Single());
        Assert.True(logged.Contains("Velopack: "), logged);
        // The package saved under packages must be byte-identical to the served 1.1.0 file.
        Assert.Equal(File.ReadAllBytes(Path.Combine(_cdn.Data, "launcher", "CyveRio.Launcher-1.1.0-full.nupkg")),
            File.ReadAllBytes(Directory.EnumerateFiles(Path.Combine(_installed, "packages"), "*1.1.0*").Single()));
    }

    [Fact]
    public async Task A_package_that_does_not_match_the_signed_feed_is_refused()
    {
        Package("1.1.0");

        // The feed still lists the true package, but every downloaded copy has its first byte
        // flipped.
        var e = await Assert.ThrowsAsync<UpdateException>(() => UpdateAsync(new AlteringHandler()));

        Assert.Equal(Locales.PlayerMessages.DownloadBadTwice, e.Message);
        Assert.Empty(_restartedInto);
    }

    [Fact]
    public async Task A_package_whose_server_cannot_be_reached_fails_as_an_update_error()
    {
        Package("1.1.0");

        var e = await Assert.ThrowsAsync<UpdateException>(() => UpdateAsync(new UnreachableHandler()));

        Assert.Equal(Locales.PlayerMessages.FailedTransient, e.Message);
        Assert.Empty(_restartedInto);
    }

    /// <summary>Answers every package request as a server that can't be reached.</summary>
    private sealed class UnreachableHandler() : DelegatingHandler(new SocketsHttpHandler())
    {
        /// <summary>
        /// Only .nupkg requests fail. Feed requests still go through, so the updater reaches the
        /// download step before it errs.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            request.RequestUri!.AbsolutePath.EndsWith(".nupkg")
                ? throw new HttpRequestException("Connection refused")
                : base.SendAsync(request, ct);
    }

    /// <summary>Changes one byte of every package on the way.</summary>
    private sealed class AlteringHandler() : DelegatingHandler(new SocketsHttpHandler())
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // The real response is fetched first, so its status code can be carried over.
            var response = await base.SendAsync(request, ct);
            if (!request.RequestUri!.AbsolutePath.EndsWith(".nupkg"))
                return response;
            var bytes = await response.Content.ReadAsByteArrayAsync(ct);
            // XOR with 0xFF flips all eight bits, so the byte always changes (0x01 becomes 0xFE)
            // while the length stays the same.
            bytes[0] ^= 0xFF;
            // The new response keeps only the status code and the altered body.
            return new HttpResponseMessage(response.StatusCode) { Content = new ByteArrayContent(bytes) };
        }
    }
}

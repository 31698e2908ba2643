/*
 * Runs install, update, repair and move through UpdateService and InstallMover against the StandIn
 * CDN, with no window involved. CheckAsync turns the install folder and the release into an
 * UpdatePlan of entries to download, reuse, place, assemble or delete, and ApplyAsync carries that
 * plan out. InitializeAsync releases a shell script, a 200 KiB random file and a text file, which
 * later tests change to make a new version. Delegating handlers sit between HttpClient and the
 * server, where they record Range headers or corrupt packed files under /client/files/.
 * AssertInstalledAsReleased then checks that the installed tree matches the release file for file
 * and byte for byte.
 */
using CyveRio.Launcher.Core;
using CyveRio.Locales;

namespace CyveRio.Tests;

/// <summary>Install, update, repair and move through the core, against the stand-in CDN.</summary>
public sealed class UpdateJobTests : IAsyncLifetime
{
    private StandIn _cdn = null!;
    /// <summary>
    /// The "game" folder itself isn't created here. DisposeAsync deletes its parent, which holds
    /// the "moved" folder too.
    /// </summary>
    private readonly string _install = Path.Combine(Directory.CreateTempSubdirectory("cyverio-install-").FullName, "game");
    /// <summary>
    /// 200 × 1024 = 204,800 random bytes drawn from all 256 values, so the file is unlikely to
    /// compress or repeat.
    /// </summary>
    private readonly byte[] _big = Random.Shared.GetItems<byte>(Enumerable.Range(0, 256).Select(i => (byte)i).ToArray(), 200 * 1024);

    public async Task InitializeAsync()
    {
        _cdn = await StandIn.StartAsync();
        _cdn.Write("CyveRio.exe", "#!/bin/sh\nsleep 30\n"u8.ToArray());
        _cdn.Write("data/world.pak", _big);
        _cdn.Write("data/old.txt", "dropped in 1.1.0"u8.ToArray());
    }

    public async Task DisposeAsync()
    {
        await _cdn.DisposeAsync();
        Directory.Delete(Path.GetDirectoryName(_install)!, recursive: true);
    }

    private UpdateService Service(LauncherConfig? config = null) =>
        new(LauncherHttp.Create(), config ?? _cdn.Config(), new Version(1, 0, 0));

    /// <summary>
    /// No progress sink is passed, and the plan is returned so its lists can be checked.
    /// </summary>
    private async Task<UpdatePlan> InstallAsync(UpdateService service, bool repair = false)
    {
        var plan = await service.CheckAsync(_install, repair, default);
        await service.ApplyAsync(plan, null, default);
        return plan;
    }

    private void AssertInstalledAsReleased(string version)
    {
        var released = Directory.EnumerateFiles(_cdn.Release, "*", SearchOption.AllDirectories)
            .Select(f => Path.GetRelativePath(_cdn.Release, f)).Order().ToList();
        var installed = Directory.EnumerateFiles(_install, "*", SearchOption.AllDirectories)
            .Select(f => Path.GetRelativePath(_install, f)).Where(f => f != "installed.json").Order().ToList();
        Assert.Equal(released, installed);
        foreach (var file in released)
            Assert.Equal(File.ReadAllBytes(Path.Combine(_cdn.Release, file)), File.ReadAllBytes(Path.Combine(_install, file)));
        Assert.Equal(version, InstalledState.Read(_install)!.Version);
        Assert.False(Service().InstallIncomplete(_install));
    }

    [Fact]
    public async Task Installs_then_updates_reusing_chunks_and_deleting_what_fell_away()
    {
        var first = await InstallAsync(Service());
        Assert.Single(first.ToAssemble);
        AssertInstalledAsReleased("1.0.0");

        // 1.1.0 changes one 64 KiB chunk of the big file and drops a file.
        _big[70_000] ^= 0xFF;
        _cdn.Write("data/world.pak", _big);
        File.Delete(Path.Combine(_cdn.Release, "data/old.txt"));
        _cdn.SetRelease("1.1.0");
        var second = await InstallAsync(Service());

        // 204,800 bytes in 64 KiB chunks gives three full chunks of 65,536 and one of 8,192. Byte
        // 70,000 falls in the second chunk, so the other three are reused.
        Assert.Equal(3, second.ToReuse.Count);
        Assert.Equal("data/world.pak", Assert.Single(second.ToDownload).Path);
        Assert.Equal(["data/old.txt"], second.ToDelete);
        AssertInstalledAsReleased("1.1.0");
        Assert.True((await Service().CheckAsync(_install, false, default)).UpToDate);
    }

    [Fact]
    public async Task A_new_version_with_the_same_files_is_recorded_without_a_download()
    {
        await InstallAsync(Service());
        // Same files, new version number.
        _cdn.SetRelease("1.0.1");

        var plan = await Service().CheckAsync(_install, false, default);

        Assert.True(plan.UpToDate);
        Assert.Equal("1.0.1", plan.InstalledVersion);
        // The new version is recorded even though ApplyAsync never ran.
        Assert.Equal("1.0.1", Service().InstalledVersion(_install));
    }

    [Fact]
    public async Task Repair_finds_a_file_changed_behind_the_record()
    {
        await InstallAsync(Service());
        var path = Path.Combine(_install, "data/world.pak");
        var written = File.GetLastWriteTimeUtc(path);
        // Same length, different content, with the old write time put back, so only a repair that
        // reads the bytes can notice the change.
        File.WriteAllBytes(path, new byte[_big.Length]);
        File.SetLastWriteTimeUtc(path, written);

        // An ordinary check trusts the record and sees nothing to do.
        Assert.True((await Service().CheckAsync(_install, false, default)).UpToDate);
        var repair = await InstallAsync(Service(), repair: true);

        Assert.Equal("data/world.pak", Assert.Single(repair.ToPlace).Path);
        AssertInstalledAsReleased("1.0.0");
    }

    [Fact]
    public async Task A_manifest_no_configured_key_signed_is_refused()
    {
        using var other = System.Security.Cryptography.ECDsa.Create();
        // A freshly generated key, not the server's, is the only key trusted.
        var service = Service(_cdn.Config(Convert.ToBase64String(other.ExportSubjectPublicKeyInfo())));

        var e = await Assert.ThrowsAsync<UpdateException>(() => service.CheckAsync(_install, false, default));
        Assert.Equal("The update couldn't be verified. Try again later.", e.Message);
        // The player sees a general message, while the SignatureException is kept as the inner
        // exception.
        Assert.IsType<SignatureException>(e.InnerException);
    }

    [Fact]
    public async Task A_download_that_fails_its_hash_is_retried_then_refused_and_nothing_is_installed()
    {
        // Counts every packed-file request that passes through the handler.
        var tries = 0;
        var corrupting = new CorruptingHandler(() => tries++);
        var service = new UpdateService(new HttpClient(corrupting), _cdn.Config(), new Version(1, 0, 0),
            new UpdateOptions { Delay = (_, _) => Task.CompletedTask, ParallelDownloads = 1 });
        var plan = await service.CheckAsync(_install, false, default);

        var e = await Assert.ThrowsAsync<UpdateException>(() => service.ApplyAsync(plan, null, default));

        Assert.Equal(PlayerMessages.DownloadFailed(plan.ToDownload.OrderByDescending(b => b.PackedSize).First().Path), e.Message);
        // Four requests for the failing file before the job gives up.
        Assert.Equal(4, tries);
        Assert.False(File.Exists(Path.Combine(_install, "CyveRio.exe")));
        // Neither any file nor the installed record was written.
        Assert.Null(InstalledState.Read(_install));
    }

    [Fact]
    public async Task A_download_cut_short_resumes_from_the_bytes_staged_before()
    {
        var ranges = new List<string>();
        // Each packed-file request's Range header, or "whole" when there is none.
        var service = new UpdateService(new HttpClient(new RecordingHandler(r => ranges.Add(r.Headers.Range?.ToString() ?? "whole"))),
            _cdn.Config(), new Version(1, 0, 0), new UpdateOptions());
        var plan = await service.CheckAsync(_install, false, default);
        var chunk = plan.ToDownload.First(b => b.Path == "data/world.pak");
        var packed = await new HttpClient().GetByteArrayAsync(new Uri(_cdn.Config().CdnBaseUrl, "client/files/" + chunk.Sha256));
        Directory.CreateDirectory(Path.Combine(_install, ".staging"));
        // The first 1,000 packed bytes are staged under the name the job uses,
        // .staging/<sha256>.packed.
        File.WriteAllBytes(Path.Combine(_install, ".staging", chunk.Sha256 + ".packed"), packed[..1000]);

        await service.ApplyAsync(plan, null, default);

        // The job asks only for the rest, from byte 1,000 on, and does so once.
        Assert.Equal(1, ranges.Count(r => r == "bytes=1000-"));
        AssertInstalledAsReleased("1.0.0");
    }

    [Fact]
    public async Task A_release_that_needs_a_newer_launcher_is_planned_as_nothing_but_that()
    {
        await InstallAsync(Service());
        _cdn.SetRelease("2.0.0", minLauncher: "1.1.0");

        var plan = await Service().CheckAsync(_install, false, default);

        Assert.True(plan.LauncherUpdateRequired);
        // A plan that needs a newer launcher places nothing, and ApplyAsync refuses it.
        Assert.Empty(plan.ToPlace);
        Assert.Equal("1.0.0", plan.InstalledVersion);
        await Assert.ThrowsAsync<UpdateException>(() => Service().ApplyAsync(plan, null, default));
    }

    [Fact]
    public async Task Moves_an_install_and_refuses_a_folder_inside_it()
    {
        await InstallAsync(Service());
        // The mover is built here with "CyveRio" passed in.
        var mover = new InstallMover("CyveRio");
        var inside = Path.Combine(_install, "inner");

        // The target lies inside the source folder, so the move is refused.
        await Assert.ThrowsAsync<UpdateException>(() => mover.MoveAsync(_install, inside, null, default));

        var to = Path.Combine(Path.GetDirectoryName(_install)!, "moved");
        await mover.MoveAsync(_install, to, null, default);
        Assert.Equal(_big, File.ReadAllBytes(Path.Combine(to, "data/world.pak")));
        // After the move the old folder has neither the record nor the files.
        Assert.Null(InstalledState.Read(_install));
        Assert.False(File.Exists(Path.Combine(_install, "CyveRio.exe")));
        // The moved install is recognised in its new place as up to date.
        Assert.True((await Service().CheckAsync(to, false, default)).UpToDate);
    }

    private sealed class RecordingHandler(Action<HttpRequestMessage> seen) : DelegatingHandler(new SocketsHttpHandler())
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // Only packed-file downloads are recorded. Manifest and other requests pass through
            // unrecorded.
            if (request.RequestUri!.AbsolutePath.Contains("/client/files/"))
                seen(request);
            return base.SendAsync(request, ct);
        }
    }

    /// <summary>Answers every packed file with bytes of the right length that aren't the file.</summary>
    private sealed class CorruptingHandler(Action tried) : DelegatingHandler(new SocketsHttpHandler())
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var response = await base.SendAsync(request, ct);
            if (!request.RequestUri!.AbsolutePath.Contains("/client/files/"))
                return response;
            tried();
            var bytes = await response.Content.ReadAsByteArrayAsync(ct);
            // XOR with 0x55 changes the middle byte (0x00 becomes 0x55) and keeps the length, so
            // only the hash check can catch it.
            bytes[bytes.Length / 2] ^= 0x55;
            return new HttpResponseMessage(response.StatusCode) { Content = new ByteArrayContent(bytes) };
        }
    }
}

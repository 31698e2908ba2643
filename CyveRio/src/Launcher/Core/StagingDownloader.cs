using System.Buffers;
using System.Net;
using System.Net.Http.Headers;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using CyveRio.Locales;

namespace CyveRio.Launcher.Core;

/// Downloads each file the update needs, a Brotli-packed copy at a time, into the staging folder.
internal sealed class StagingDownloader
{
    public const string PackedSuffix = ".packed";
    private const int BufferSize = 262144;

    private readonly HttpClient _http;
    private readonly Uri _cdnBaseUrl;
    private readonly UpdateOptions _options;
    private readonly string _product;

    public StagingDownloader(HttpClient http, Uri cdnBaseUrl, UpdateOptions options, string product)
    {
        _http = http;
        _cdnBaseUrl = cdnBaseUrl;
        _options = options;
        _product = product;
    }

    /// How many bytes of a packed copy are already on disk.
    public static long PackedBytesHad(string stagingDir, ManifestBlob file)
    {
        var info = InstallPaths.RegularFile(PackedPath(stagingDir, file));
        // A copy longer than the manifest's packed size can't be a prefix of it, so it counts as
        // nothing already had.
        return info is not null && info.Length <= file.PackedSize ? info.Length : 0;
    }

    private static string PackedPath(string stagingDir, ManifestBlob file)
        => Path.Combine(stagingDir, file.Sha256 + PackedSuffix);

    public async Task StageAllAsync(string stagingDir, IReadOnlyList<ManifestBlob> files,
        ProgressTracker progress, CancellationToken ct)
    {
        // Largest packed sizes first, so the longest downloads start early and don't trail at the
        // end of the parallel run.
        var distinct = files.DistinctBy(f => f.Sha256).OrderByDescending(f => f.PackedSize).ToList();
        // Each distinct blob is staged once, under its hash.
        RemoveOtherPartials(stagingDir, distinct);
        var parallel = new ParallelOptions { MaxDegreeOfParallelism = _options.ParallelDownloads, CancellationToken = ct };
        UpdateException? failure = null;
        await Parallel.ForEachAsync(distinct, parallel, async (file, token) =>
        {
            // After the first failure no new blob starts; ones already running finish or fail on
            // their own.
            if (Volatile.Read(ref failure) is not null) return;
            try
            {
                await StageAsync(stagingDir, file, progress, token).ConfigureAwait(false);
            }
            catch (UpdateException ex)
            {
                // Only the first failure is kept; later ones are dropped so the rethrow reports
                // the one that stopped the run.
                Interlocked.CompareExchange(ref failure, ex, null);
            }
        }).ConfigureAwait(false);
        // ExceptionDispatchInfo rethrows with the original stack trace intact.
        if (failure is not null) ExceptionDispatchInfo.Throw(failure);
    }

    private static void RemoveOtherPartials(string stagingDir, IEnumerable<ManifestBlob> files)
    {
        var keep = files.Select(f => f.Sha256 + PackedSuffix).ToHashSet(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var path in Directory.EnumerateFiles(stagingDir, "*" + PackedSuffix))
                if (!keep.Contains(Path.GetFileName(path))) TryDelete(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Staging is ours alone; a folder we can't read has a partial in it that costs us nothing.
        }
    }

    private async Task StageAsync(string stagingDir, ManifestBlob file, ProgressTracker progress, CancellationToken ct)
    {
        var staged = Path.Combine(stagingDir, file.Sha256);
        // The packed copy is named by hash, so two manifest entries with the same content share
        // one download.
        var packed = new PackedBytes(PackedPath(stagingDir, file), file, progress);
        try
        {
            // The staged file is checked before any packed copy is touched: a whole one ends the
            // work here.
            if (await KeepStagedAsync(staged, packed, file, progress, ct).ConfigureAwait(false)) return;

            // Runs once, before the loop, so the bytes remembered from an earlier run are those on
            // disk when staging began.
            packed.TakeOver();
            var failures = 0;
            var startedOver = false;
            while (true)
            {
                try
                {
                    await DownloadOnceAsync(file, staged, packed, ct).ConfigureAwait(false);
                    return;
                }
                catch (BadDownloadException ex) when (ex.EarlierBytesRejected && !startedOver)
                {
                    // The resumed bytes were what failed: one fresh download doesn't count against the retries.
                    startedOver = true;
                }
                catch (BadDownloadException ex)
                {
                    // With three delays there are up to four tries: the first, then one after each
                    // delay.
                    if (failures >= _options.RetryDelays.Count)
                        throw new UpdateException(PlayerMessages.DownloadFailed(file.Path), ex);
                    await _options.Delay(_options.RetryDelays[failures++], ct).ConfigureAwait(false);
                }
            }
        }
        catch (StagingWriteException ex)
        {
            throw new UpdateException(PlayerMessages.CantWrite(ex.Path, _product), ex.InnerException);
        }
    }

    /// True when the staged file is already whole; deletes whatever else is there and resets the gauge to match.
    private static async Task<bool> KeepStagedAsync(string staged, PackedBytes packed, ManifestBlob file,
        ProgressTracker progress, CancellationToken ct)
    {
        if (InstallPaths.IsLink(staged)) { InstallPaths.DeleteLink(staged); return false; }
        var info = InstallPaths.RegularFile(staged);
        if (info is null) return false;
        // Size is compared first so a wrong-sized file costs no hash read.
        var whole = info.Length == file.Size && await FileHashing.Sha256HexAsync(staged, ct).ConfigureAwait(false) == file.Sha256;
        if (whole)
        {
            // A packed copy from an earlier run is pure dead weight next to a file that's already there.
            packed.TryDelete();
            return true;
        }
        File.Delete(staged);
        // A full-size file that fails the hash means its packed copy unpacked wrong, so that copy
        // is deleted too and its bytes go back onto the total still to fetch.
        if (info.Length == file.Size)
        {
            packed.Delete();
            progress.GrowTotal(file.PackedSize);
        }
        return false;
    }

    private async Task DownloadOnceAsync(ManifestBlob file, string staged, PackedBytes packed, CancellationToken ct)
    {
        var fromByte = await FetchAsync(file, packed, ct).ConfigureAwait(false);
        await UnpackAsync(file, staged, packed, earlierBytes: fromByte > 0, ct).ConfigureAwait(false);
    }

    /// Gets the packed copy whole and returns the byte the download resumed from; a copy that was already whole
    /// returns its length.
    private async Task<long> FetchAsync(ManifestBlob file, PackedBytes packed, CancellationToken ct)
    {
        var fromByte = packed.Length;
        // The fromByte > 0 test stops a zero-length packed copy from being treated as a copy that
        // is already whole.
        if (fromByte == file.PackedSize && fromByte > 0) return fromByte;

        var uri = UrlRules.Combine(_cdnBaseUrl, "client/files/" + file.Sha256);
        try
        {
            var ask = fromByte;
            while (true)
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, uri);
                if (ask > 0) request.Headers.Range = new RangeHeaderValue(ask, null);
                using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);

                // A 416 counts as continuing only so Continues can judge it; Continues needs a
                // 206, so a 416 always falls to the discard and a fresh request.
                var continuing = ask > 0
                    && response.StatusCode is HttpStatusCode.PartialContent or HttpStatusCode.RequestedRangeNotSatisfiable;
                if (continuing && !Continues(response, ask, file.PackedSize))
                {
                    // It answered a range we didn't ask for: drop our bytes and ask for the whole file.
                    packed.Discard();
                    ask = 0;
                    continue;
                }
                // A server that ignores the Range header sends the whole object under a 200, written from byte zero.
                long from;
                // A 200 means the body is the whole object, whatever range was asked for.
                if (response.StatusCode == HttpStatusCode.OK) from = 0;
                else if (Continues(response, ask, file.PackedSize)) from = ask;
                else throw new BadDownloadException($"{uri} answered {(int)response.StatusCode}");

                // A promised length must match what the manifest leaves to fetch.
                if (response.Content.Headers.ContentLength is { } promised
                    && promised != file.PackedSize - from)
                    throw new BadDownloadException($"{uri} sends {promised} bytes from byte {from}, the manifest says {file.PackedSize} in all");

                // Resets progress and deletes the partial bytes before the 200 body overwrites
                // them from byte zero.
                if (from < packed.Length) packed.Discard(); // it answered a Range request with the whole object
                var resumable = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                // The stream is capped at the bytes still owed, and each chunk read feeds the
                // progress gauge through Received.
                await using var limited = new GuardedReadStream(resumable, file.PackedSize - from,
                    _options.StallTimeout, packed.Received);
                await packed.WriteFromAsync(from, limited, ct).ConfigureAwait(false);
                return from;
            }
        }
        // A cut line or a stall midway is the CDN bouncing us, not the server being down: worth one more try.
        catch (HttpRequestException ex) { throw new BadDownloadException(ex.Message, ex); }
        catch (IOException ex) { throw new BadDownloadException(ex.Message, ex); }
        catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
        {
            throw new BadDownloadException("no answer in time", ex);
        }
    }

    /// True when the answer both starts at the bytes we hold and lands on the packed file's real last byte.
    private static bool Continues(HttpResponseMessage response, long from, long total)
    {
        if (response.StatusCode != HttpStatusCode.PartialContent) return false;
        var range = response.Content.Headers.ContentRange;
        return range is { From: { } begin, To: { } last, Length: { } length, Unit: { } unit }
            && string.Equals(unit, "bytes", StringComparison.OrdinalIgnoreCase)
            && begin == from && last == total - 1 && length == total;
    }

    /// Turns the packed copy into the staged file, deleting the packed copy once it is (or never was) useful.
    private static async Task UnpackAsync(ManifestBlob file, string staged, PackedBytes packed, bool earlierBytes, CancellationToken ct)
    {
        // Unpacking goes to a side file so the staged name only ever holds a file that passed size
        // and hash.
        var part = staged + ".part";
        try
        {
            try
            {
                await using var input = new FileStream(packed.Path, FileMode.Open, FileAccess.Read, FileShare.Read,
                    BufferSize, FileOptions.SequentialScan | FileOptions.Asynchronous);
                await using var unpacked = PackedFiles.Decompress(input);
                await UnpackToAsync(unpacked, part, file, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is BadDownloadException or InvalidDataException or IOException or UnauthorizedAccessException)
            {
                // A packed copy that fails to unpack is deleted so the next try downloads it
                // afresh.
                packed.Discard();
                throw new BadDownloadException(
                    ex is InvalidDataException ? "the packed file is not valid Brotli data" : ex.Message, ex)
                { EarlierBytesRejected = earlierBytes };
            }
            try
            {
                File.Move(part, staged, overwrite: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A failed move is a disk problem rather than a bad download, so it isn't retried.
                throw new StagingWriteException(staged, ex);
            }
            // Deleted only after the move succeeds, so a crash before then still leaves the packed
            // copy to unpack again.
            packed.TryDelete();
        }
        finally { TryDelete(part); }
    }

    private static async Task UnpackToAsync(Stream unpacked, string part, ManifestBlob file, CancellationToken ct)
    {
        FileStream output;
        try
        {
            if (InstallPaths.IsLink(part)) InstallPaths.DeleteLink(part);
            output = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, BufferSize, FileOptions.Asynchronous);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new StagingWriteException(part, ex);
        }

        await using (output.ConfigureAwait(false))
        using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
        {
            var buffer = ArrayPool<byte>.Shared.Rent(BufferSize);
            try
            {
                long written = 0;
                while (true)
                {
                    var read = await unpacked.ReadAsync(buffer.AsMemory(0, BufferSize), ct).ConfigureAwait(false);
                    if (read == 0) break;
                    written += read;
                    // The manifest said how many bytes came out of this blob: more than that is never right.
                    if (written > file.Size) throw new BadDownloadException($"it unpacks to more than the {file.Size} bytes the manifest says");
                    hash.AppendData(buffer, 0, read);
                    try
                    {
                        await output.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                    }
                    catch (IOException ex)
                    {
                        throw new StagingWriteException(part, ex);
                    }
                }
                // Too short is caught here, after the stream ends; too long is caught in the loop.
                if (written != file.Size)
                    throw new BadDownloadException($"it unpacks to {written} bytes, the manifest says {file.Size}");
                var actual = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
                if (actual != file.Sha256) throw new BadDownloadException("its SHA-256 doesn't match the manifest");
                try
                {
                    await output.FlushAsync(ct).ConfigureAwait(false);
                    // Size and hash are checked before the flush, so a bad download never costs a
                    // disk sync.
                    output.Flush(flushToDisk: true); // close() succeeds with delayed-allocation blocks still unwritten
                }
                catch (IOException ex)
                {
                    throw new StagingWriteException(part, ex);
                }
            }
            finally { ArrayPool<byte>.Shared.Return(buffer); }
        }
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A leftover in staging is ours alone: the next try rewrites or removes it.
        }
    }

    private sealed class StagingWriteException(string path, Exception cause) : Exception(null, cause)
    {
        public string Path { get; } = path;
    }

    /// The compressed copy of a blob, kept until it is unpacked.
    private sealed class PackedBytes(string path, ManifestBlob file, ProgressTracker progress)
    {
        private long _fromEarlier;
        private long _received;

        public string Path => path;

        public long Length => InstallPaths.RegularFile(path)?.Length ?? 0;

        /// Clears a link or an oversized file from the packed copy's place before a download resumes it, and
        /// remembers how many bytes it starts from.
        public void TakeOver()
        {
            Guard(() =>
            {
                if (InstallPaths.IsLink(path)) InstallPaths.DeleteLink(path);
                else if (InstallPaths.RegularFile(path) is { Length: var length } && length > file.PackedSize) File.Delete(path);
            });
            _fromEarlier = Length;
        }

        /// A chunk of the packed copy arrived: how many there are is what the progress bar counts.
        public void Received(int bytes)
        {
            _received += bytes;
            progress.Add(bytes, file.Path);
        }

        /// Writes the body into the packed copy from byte <paramref name="from"/> on.
        public async Task WriteFromAsync(long from, Stream body, CancellationToken ct)
        {
            FileStream output;
            try
            {
                if (InstallPaths.IsLink(path)) InstallPaths.DeleteLink(path);
                // OpenOrCreate keeps the bytes already there; bufferSize 0 makes each write go
                // straight to the file.
                output = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None, bufferSize: 0,
                    FileOptions.Asynchronous);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                throw new StagingWriteException(path, ex);
            }
            var buffer = ArrayPool<byte>.Shared.Rent(BufferSize);
            try
            {
                await using (output.ConfigureAwait(false))
                {
                    // Truncate to the new length first: the bytes past <paramref name="from"/> were a failed download's,
                    // and a packed source that ends early must not pass the check with some left over behind it.
                    try
                    {
                        output.SetLength(from);
                        output.Position = from;
                    }
                    catch (IOException ex) { throw new StagingWriteException(path, ex); }
                    var length = from;
                    while (true)
                    {
                        var read = await body.ReadAsync(buffer.AsMemory(0, BufferSize), ct).ConfigureAwait(false);
                        if (read == 0) break;
                        try
                        {
                            await output.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                        }
                        catch (IOException ex) { throw new StagingWriteException(path, ex); }
                        length += read;
                    }
                    // Example: a 5000-byte packed file whose stream ends at 4200 fails here and is
                    // retried from 4200.
                    if (length != file.PackedSize) // a connection cut mid-download can end the stream cleanly
                        throw new BadDownloadException($"the download stopped after {length} of its {file.PackedSize} bytes");
                }
            }
            finally { ArrayPool<byte>.Shared.Return(buffer); }
        }

        /// Deletes the packed copy and takes back the progress it was counted for.
        public void Discard()
        {
            Delete();
            // Takes the received bytes back off the gauge and returns the earlier run's bytes to
            // the total still to fetch, so the bar matches a download that starts from zero.
            progress.Add(-_received, file.Path);
            progress.GrowTotal(_fromEarlier);
            _received = 0;
            _fromEarlier = 0;
        }

        public void Delete() => Guard(() => File.Delete(path));

        public void TryDelete() => StagingDownloader.TryDelete(path);

        private void Guard(Action action)
        {
            try { action(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                throw new StagingWriteException(path, ex);
            }
        }
    }
}

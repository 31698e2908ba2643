/*
 * Copies byte ranges that the new release shares with installed files into the staging folder,
 * each saved under its SHA-256 hex name. Each chunk is read at its offset in the resolved source,
 * hashed, and written. A chunk whose source is missing, behind a link, unreadable or changed is
 * returned as a blob to download instead. Cancellation is checked between chunks, and a failed
 * write throws UpdateException.
 */
using System.Security.Cryptography;
using CyveRio.Locales;

namespace CyveRio.Launcher.Core;

/// <summary>Copies the chunks the new release shares with installed files into staging, before
/// anything is downloaded.</summary>
internal static class ChunkReuseStager
{
    /// <summary>Stages each reusable chunk under its hash; returns as blobs to download the ones whose
    /// bytes no longer match.</summary>
    public static async Task<IReadOnlyList<ManifestBlob>> StageAsync(string installDir, string stagingDir,
        IReadOnlyList<ChunkReuse> reuse, string product, CancellationToken ct)
    {
        var stillNeeded = new List<ManifestBlob>();
        foreach (var chunk in reuse)
        {
            ct.ThrowIfCancellationRequested();
            var staged = Path.Combine(stagingDir, chunk.Sha256);
            var source = InstallPaths.Resolve(installDir, chunk.SourcePath);
            var buffer = new byte[chunk.Size];
            try
            {
                // A link on the way to the source, or a source that isn't a regular file, is never
                // read through.
                if (InstallPaths.LinkOnTheWay(installDir, source) is not null || InstallPaths.RegularFile(source) is null)
                {
                    stillNeeded.Add(chunk.AsBlob());
                    continue;
                }
                await using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, 1, FileOptions.Asynchronous))
                {
                    input.Position = chunk.SourceOffset;
                    // A file now shorter than offset plus size throws EndOfStreamException, an
                    // IOException, so the chunk is fetched.
                    await input.ReadExactlyAsync(buffer, ct).ConfigureAwait(false);
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Changed, shortened or locked since the plan: fetched instead.
                stillNeeded.Add(chunk.AsBlob());
                continue;
            }
            // The comparison is ordinal on lowercase hex, so a manifest hash in uppercase never
            // matches.
            if (Convert.ToHexStringLower(SHA256.HashData(buffer)) != chunk.Sha256)
            {
                stillNeeded.Add(chunk.AsBlob());
                continue;
            }
            try
            {
                // Removing a link at the staged name first keeps the write from landing wherever
                // it points.
                if (InstallPaths.IsLink(staged)) InstallPaths.DeleteLink(staged);
                await File.WriteAllBytesAsync(staged, buffer, ct).ConfigureAwait(false);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                throw new UpdateException(PlayerMessages.CantWrite(staged, product), e);
            }
        }
        return stillNeeded;
    }
}

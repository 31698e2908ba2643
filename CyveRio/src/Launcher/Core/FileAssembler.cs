using System.Security.Cryptography;
using CyveRio.Locales;

namespace CyveRio.Launcher.Core;

/// <summary>Joins the staged chunks of each chunked file into the staged file itself.</summary>
internal static class FileAssembler
{
    public static async Task AssembleAllAsync(string stagingDir, IReadOnlyList<FileAssembly> files, string product, CancellationToken ct)
    {
        // Files that share a SHA-256 also share one staged target named by that hash, so each hash
        // is assembled once. A second pass would rewrite the same target.
        foreach (var file in files.DistinctBy(f => f.Sha256))
        {
            var target = Path.Combine(stagingDir, file.Sha256);
            // Chunks are written to ".part" and moved onto the target only after the whole file
            // checks out, so the target name never holds a partial file.
            var part = target + ".part";
            try
            {
                // A link left at the .part name is removed first, so FileMode.Create makes a new
                // file instead of writing through the link.
                if (InstallPaths.IsLink(part)) InstallPaths.DeleteLink(part);
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                long written = 0;
                await using (var output = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20, FileOptions.Asynchronous))
                {
                    foreach (var chunk in file.Chunks)
                    {
                        var bytes = await File.ReadAllBytesAsync(Path.Combine(stagingDir, chunk.Sha256), ct).ConfigureAwait(false);
                        hash.AppendData(bytes);
                        written += bytes.Length;
                        await output.WriteAsync(bytes, ct).ConfigureAwait(false);
                    }
                    // The bytes reach the disk before the rename makes them the target.
                    output.Flush(flushToDisk: true);
                }
                // Each chunk passed its own hash; a whole that still differs is a manifest that contradicts itself.
                if (written != file.Size || Convert.ToHexStringLower(hash.GetHashAndReset()) != file.Sha256)
                    throw new UpdateException("The update couldn't be read. Try again later.",
                        new InvalidDataException($"the chunks of {file.Path} don't make up its size and SHA-256"));
                File.Move(part, target, overwrite: true);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                throw new UpdateException(PlayerMessages.CantWrite(file.Path, product), e);
            }
            finally
            {
                // After a failure this removes the .part. After a successful move it is already
                // gone, and File.Delete does nothing for a missing file. Errors are swallowed here
                // so they don't replace the exception already on its way out.
                try { File.Delete(part); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            }
        }
    }
}

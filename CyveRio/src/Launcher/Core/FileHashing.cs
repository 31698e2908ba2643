using System.Security.Cryptography;

namespace CyveRio.Launcher.Core;

/// <summary>
/// Hashes in the same lowercase hex form the manifest requires, so results compare to manifest
/// hashes as plain strings.
/// </summary>
public static class FileHashing
{
    /// <summary>The file's SHA-256 as 64 lowercase hex characters.</summary>
    public static async Task<string> Sha256HexAsync(string path, CancellationToken ct)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
            1 << 20, FileOptions.SequentialScan | FileOptions.Asynchronous);
        return Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false));
    }
}

using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace CyveRio.Launcher.Core;

/// <summary>
/// The outcome of comparing the installed build against the remote manifest: what is missing, what has to come down as packed blobs and
/// what can be peeled out of the installed build's own bytes.
/// </summary>
public sealed record UpdatePlan(
    ReleaseManifest Manifest,
    string InstallDir,
    IReadOnlyList<ManifestFile> ToPlace,
    IReadOnlyList<ManifestBlob> ToDownload,
    IReadOnlyList<ChunkReuse> ToReuse,
    IReadOnlyList<FileAssembly> ToAssemble,
    IReadOnlyList<string> ToDelete,
    long DownloadBytes,
    bool LauncherUpdateRequired,
    string? InstalledVersion)
{
    /// <summary>True when nothing has to be placed or deleted and no launcher update is required.</summary>
    public bool UpToDate => ToPlace.Count == 0 && ToDelete.Count == 0 && !LauncherUpdateRequired;
}

/// <summary>
/// A region of the installed build: <paramref name="PackedSize"/> packed bytes starting at byte <paramref name="SourceOffset"/>
/// inside <paramref name="SourcePath"/>, which unpack to the <paramref name="Size"/> bytes whose SHA-256 is <paramref name="Sha256"/>.
/// </summary>
public sealed record ChunkReuse(string Sha256, long Size, long PackedSize, string SourcePath, long SourceOffset)
{
    /// <summary>The reuse as a blob read from <see cref="SourcePath"/>.</summary>
    public ManifestBlob AsBlob() => new(SourcePath, Size, Sha256, PackedSize);
}

/// <summary>
/// One file of the manifest that is assembled from its <paramref name="Chunks"/>; <paramref name="Sha256"/> verifies the assembled
/// <paramref name="Size"/> bytes written to <paramref name="Path"/>.
/// </summary>
public sealed record FileAssembly(string Path, long Size, string Sha256, IReadOnlyList<ManifestChunk> Chunks);

/// <summary>
/// Raised for update failures; the message is meant to be shown to the user, with any underlying
/// cause kept as the inner exception.
/// </summary>
public sealed class UpdateException : Exception
{
    /// <summary>
    /// Inner is optional so checks that fail without a lower-level error can raise this with only a
    /// message.
    /// </summary>
    public UpdateException(string message, Exception? inner = null) : base(message, inner) { }
}

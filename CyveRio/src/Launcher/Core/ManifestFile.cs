namespace CyveRio.Launcher.Core;

/// <summary>
/// One file of a release: <paramref name="Size"/> bytes whose SHA-256 is <paramref name="Sha256"/>,
/// fetched as one Brotli-packed blob of <paramref name="PackedSize"/> bytes, or, when it has
/// <paramref name="Chunks"/>, assembled from those back to back.
/// </summary>
public sealed record ManifestFile(string Path, long Size, string Sha256, long PackedSize, IReadOnlyList<ManifestChunk> Chunks)
{
    public bool IsChunked => Chunks.Count > 0;

    public ManifestBlob AsBlob() => new(Path, Size, Sha256, PackedSize);
}

/// <summary>One piece of a chunked file, fetched as its own packed blob.</summary>
public sealed record ManifestChunk(string Sha256, long Size, long PackedSize)
{
    /// <summary>The chunk as a blob, named after the file it belongs to.</summary>
    public ManifestBlob AsBlob(string path) => new(path, Size, Sha256, PackedSize);
}

/// <summary>
/// What one download fetches: <c>client/files/{Sha256}</c>, <paramref name="PackedSize"/> packed
/// bytes that unpack to <paramref name="Size"/>; <paramref name="Path"/> names it to the player.
/// </summary>
public sealed record ManifestBlob(string Path, long Size, string Sha256, long PackedSize);

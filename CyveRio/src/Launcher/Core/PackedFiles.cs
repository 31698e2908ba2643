using System.IO.Compression;

namespace CyveRio.Launcher.Core;

/// <summary>Blobs travel Brotli-packed.</summary>
internal static class PackedFiles
{
    /// <summary>The unpacked bytes of <paramref name="packed"/>; bad data throws InvalidDataException as it is read.</summary>
    public static Stream Decompress(Stream packed) => new BrotliStream(packed, CompressionMode.Decompress);
}

using System.Buffers.Binary;

namespace CyveRio.Launcher.Services;

/// <summary>Reads how big an image is from its first bytes, so space can be reserved before the
/// picture is decoded. Only PNG and JPEG are recognised; anything else, or a damaged file,
/// reports nothing.</summary>
public static class ImageHeader
{
    /// <summary>
    /// The eight bytes every PNG file opens with; a file that starts otherwise is never read as
    /// PNG.
    /// </summary>
    private static ReadOnlySpan<byte> PngSignature =>
        [0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A];

    /// <summary>Width and height from the header of a PNG or JPEG; <c>false</c> for anything
    /// else.</summary>
    public static bool TryReadSize(ReadOnlySpan<byte> data, out int width, out int height)
    {
        // Outs are zeroed first so a refusal always reports 0 by 0.
        width = height = 0;

        if (data.StartsWith(PngSignature))
            return TryReadPng(data, out width, out height);
        // FF D8 is the start-of-image marker and the next FF begins the first segment; && keeps
        // the reader from running on anything else.
        return data.StartsWith<byte>([0xFF, 0xD8, 0xFF]) && TryReadJpeg(data, out width, out height);
    }

    // The signature, then the IHDR chunk the file has to open with: length 13, type, width,
    // height. Anything else is a damaged file, and an honest refusal beats a width taken out
    // of the wrong bytes.
    private static bool TryReadPng(ReadOnlySpan<byte> data, out int width, out int height)
    {
        width = height = 0;
        // The IHDR length field sits straight after the signature, so offsets below count from
        // here.
        var rest = data[PngSignature.Length..];
        // 4 bytes of length, 4 of type, 13 of data: 21 bytes at least after the signature.
        if (rest.Length < 4 + 4 + 13
            || BinaryPrimitives.ReadUInt32BigEndian(rest) != 13       // IHDR is always 13 bytes
            || !rest.Slice(4, 4).SequenceEqual("IHDR"u8))
            return false;

        // Unsigned in the file, but the size is handed on as an int.
        var w = BinaryPrimitives.ReadUInt32BigEndian(rest[8..]);
        var h = BinaryPrimitives.ReadUInt32BigEndian(rest[12..]);
        // A width of 0 is not a picture, and above int.MaxValue the cast would turn it negative.
        if (w is 0 or > int.MaxValue || h is 0 or > int.MaxValue)
            return false;

        width = (int)w;
        height = (int)h;
        return true;
    }

    // JPEG has no fixed place for the size: it is carried by a SOF marker, and the segments
    // before it say how long they are. Every multi-byte number in JPEG is big-endian.
    // 0x01 and D0–D8 are markers without a length behind them; SOF is C0–CF minus the three
    // markers that are not frames.
    private static bool TryReadJpeg(ReadOnlySpan<byte> data, out int width, out int height)
    {
        width = height = 0;
        // Skips the two start-of-image bytes FF D8.
        var position = 2;

        // Each segment must open with FF; any other byte here ends the walk with false.
        while (position < data.Length && data[position] == 0xFF)
        {
            while (position < data.Length && data[position] == 0xFF)   // a marker may follow fill bytes
                position++;
            if (position >= data.Length)
                return false;

            var marker = data[position++];
            // These markers stand alone, so the next FF follows at once.
            if (marker is (>= 0xD0 and <= 0xD8) or 0x01)
                continue;
            if (marker is 0x00 or 0xD9 or 0xDA)                        // damage, end of image, then the picture itself
                return false;

            // Two bytes are needed to read the segment length.
            if (position + 2 > data.Length)
                return false;
            var length = BinaryPrimitives.ReadUInt16BigEndian(data[position..]);
            // A length of 2 is an empty segment; a length running past the data means a cut-off
            // file.
            if (length < 2 || position + length > data.Length)          // the length counts itself
                return false;

            // C4, C8 and CC are the three markers in C0–CF that are not frames.
            if (marker is >= 0xC0 and <= 0xCF and not 0xC4 and not 0xC8 and not 0xCC)
            {
                // 8 bytes cover length, precision, height and width.
                if (length < 8)
                    return false;

                // Start-of-frame: precision, then the height, then the width.
                height = BinaryPrimitives.ReadUInt16BigEndian(data[(position + 3)..]);
                // Offsets count from the length field: +2 is precision, +3 height, +5 width.
                width = BinaryPrimitives.ReadUInt16BigEndian(data[(position + 5)..]);
                return width > 0 && height > 0;
            }

            // Steps over the length field and its payload to the next marker.
            position += length;
        }
        // Running out of data before a frame marker means the size is unknown.
        return false;
    }
}

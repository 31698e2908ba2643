/*
 * Turns the bytes of client/manifest.json into a ReleaseManifest, reading each field through
 * JsonFields and checking it as it comes. Schema, version and minLauncher are read first, so every
 * schema can report them. For schema 2 it then checks exe against ManifestPathRules, collects
 * args, builds each file with its chunks and hashes, checks all paths as one list, and reads
 * protocol, publishedAt and notes last.
 */
using System.Text.Json;

namespace CyveRio.Launcher.Core;

/// <summary>
/// Reads client/manifest.json. Every problem is an <see cref="InvalidDataException"/> naming the
/// field. A schema other than 2 yields only its version and minLauncher, so the planner can still
/// ask for a newer launcher.
/// </summary>
internal static class ManifestReader
{
    /// <summary>
    /// Upper bound for every size and packedSize read below: 2^40 bytes, which is 1 TiB.
    /// </summary>
    const long MaxSize = 1L << 40;

    public static ReleaseManifest Parse(byte[] json)
    {
        using var doc = JsonFields.ParseObject(json, "manifest.json");
        var root = doc.RootElement;
        var schema = (int)JsonFields.RequiredInt64(root, "schema", 1, int.MaxValue);
        var version = JsonFields.Text(JsonFields.RequiredString(root, "version"), "version", 64, allowEmpty: false);
        var minLauncher = JsonFields.Text(JsonFields.RequiredString(root, "minLauncher"), "minLauncher", 64, allowEmpty: false);
        // Returning here skips every later field, so a newer schema whose shape this reader
        // doesn't know never throws; protocol is 0, and exe and files are empty.
        if (schema != 2)
            return new ReleaseManifest(schema, version, 0, minLauncher, default, "", [], null, []);

        var exe = JsonFields.RequiredString(root, "exe");
        if (ManifestPathRules.Problem(exe) is { } exeProblem)
            throw new InvalidDataException($"\"exe\" {exeProblem}");
        var args = new List<string>();
        // A missing args array gives the default enumerator, which yields nothing, so args stays
        // empty.
        foreach (var arg in JsonFields.OptionalArray(root, "args")?.EnumerateArray() ?? default)
            args.Add(arg.ValueKind == JsonValueKind.String ? arg.GetString()! : throw new InvalidDataException("\"args\" holds something other than strings."));

        var files = new List<ManifestFile>();
        foreach (var file in JsonFields.RequiredArray(root, "files").EnumerateArray())
        {
            if (file.ValueKind != JsonValueKind.Object)
                throw new InvalidDataException("\"files\" holds something other than objects.");
            var path = JsonFields.RequiredString(file, "path");
            var size = JsonFields.RequiredInt64(file, "size", 0, MaxSize);
            var chunks = new List<ManifestChunk>();
            foreach (var chunk in JsonFields.OptionalArray(file, "chunks")?.EnumerateArray() ?? default)
            {
                if (chunk.ValueKind != JsonValueKind.Object)
                    throw new InvalidDataException("\"chunks\" holds something other than objects.");
                chunks.Add(new ManifestChunk(Hash(chunk), JsonFields.RequiredInt64(chunk, "size", 0, MaxSize),
                                             JsonFields.RequiredInt64(chunk, "packedSize", 0, MaxSize)));
            }
            // A chunked file must add up exactly: chunks of 65536 and 34464 bytes fit a size of
            // 100000, and a size of 99999 throws. A file with no chunks skips this check.
            if (chunks.Count > 0 && chunks.Sum(c => c.Size) != size)
                throw new InvalidDataException($"\"chunks\" of {path} don't add up to its \"size\".");
            files.Add(new ManifestFile(path, size, Hash(file), JsonFields.RequiredInt64(file, "packedSize", 0, MaxSize), chunks));
        }
        // Paths are checked only here, after every file is read, so two paths differing only in
        // case, or a file that another path needs as a folder, are caught across the whole list.
        if (ManifestPathRules.ProblemInList(files.Select(f => f.Path)) is { } problem)
            throw new InvalidDataException($"\"files\": {problem}");

        return new ReleaseManifest(schema, version,
            (int)JsonFields.RequiredInt64(root, "protocol", 0, int.MaxValue), minLauncher,
            JsonFields.OptionalTimestamp(root, "publishedAt") ?? default, exe, args,
            JsonFields.OptionalString(root, "notes"), files);
    }

    /// <summary>Exactly 64 lowercase hexadecimal characters.</summary>
    public static bool IsSha256Hex(string? text) =>
        text is { Length: 64 } && text.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// Shared by files and chunks. Unlike the launcher feed's SHA256, uppercase hex is refused here
    /// rather than lowercased.
    /// </summary>
    private static string Hash(JsonElement obj)
    {
        var hash = JsonFields.RequiredString(obj, "sha256");
        return IsSha256Hex(hash) ? hash : throw new InvalidDataException("\"sha256\" is not 64 lowercase hex characters.");
    }
}

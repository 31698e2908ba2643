using System.Text.Json;

namespace CyveRio.Launcher.Core;

/// <summary>One installed file as last proven: its size, hash and write time, and the chunks it
/// was assembled from, if any.</summary>
public sealed record InstalledFile(string Path, long Size, string Sha256, DateTime ModifiedUtc, IReadOnlyList<ManifestChunk>? Chunks);

/// <summary>installed.json in the install folder: which version is there, file by file.</summary>
public sealed record InstalledState(string Version, IReadOnlyList<InstalledFile> Files)
{
    public const string FileName = "installed.json";

    /// <summary>Null when there is no record, or it can't be read as one.</summary>
    public static InstalledState? Read(string installDir)
    {
        var path = Path.Combine(installDir, FileName);
        try
        {
            if (InstallPaths.RegularFile(path) is null)
                return null;
            using var doc = JsonFields.ParseObject(File.ReadAllBytes(path), FileName);
            var files = new List<InstalledFile>();
            foreach (var file in JsonFields.RequiredArray(doc.RootElement, "files").EnumerateArray())
            {
                var chunks = JsonFields.OptionalArray(file, "chunks")?.EnumerateArray()
                    .Select(c => new ManifestChunk(JsonFields.RequiredString(c, "sha256"), JsonFields.RequiredInt64(c, "size", 0, long.MaxValue), 0))
                    .ToList();
                files.Add(new InstalledFile(JsonFields.RequiredString(file, "path"), JsonFields.RequiredInt64(file, "size", 0, long.MaxValue),
                    JsonFields.RequiredString(file, "sha256"),
                    new DateTime(JsonFields.RequiredInt64(file, "modifiedUtcTicks", 0, DateTime.MaxValue.Ticks), DateTimeKind.Utc), chunks));
            }
            return new InstalledState(JsonFields.RequiredString(doc.RootElement, "version"), files);
        }
        catch (Exception e) when (e is InvalidDataException or InvalidOperationException)
        {
            return null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            throw new UpdateException($"{FileName} in {installDir} couldn't be read: {e.Message}", e);
        }
    }

    /// <summary>Writes the record through a temporary file, so a reader sees the old one or the new one.</summary>
    public static void Write(string installDir, InstalledState state)
    {
        var path = Path.Combine(installDir, FileName);
        using (var stream = new FileStream(path + ".tmp", FileMode.Create, FileAccess.Write, FileShare.None))
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
        {
            writer.WriteStartObject();
            writer.WriteString("version", state.Version);
            writer.WriteStartArray("files");
            foreach (var file in state.Files)
            {
                writer.WriteStartObject();
                writer.WriteString("path", file.Path);
                writer.WriteNumber("size", file.Size);
                writer.WriteString("sha256", file.Sha256);
                writer.WriteNumber("modifiedUtcTicks", file.ModifiedUtc.Ticks);
                if (file.Chunks is { Count: > 0 })
                {
                    writer.WriteStartArray("chunks");
                    foreach (var chunk in file.Chunks)
                    {
                        writer.WriteStartObject();
                        writer.WriteString("sha256", chunk.Sha256);
                        writer.WriteNumber("size", chunk.Size);
                        writer.WriteEndObject();
                    }
                    writer.WriteEndArray();
                }
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
            writer.Flush();
            stream.Flush(flushToDisk: true);
        }
        File.Move(path + ".tmp", path, overwrite: true);
    }

    /// <summary>Records the manifest's files as they now stand in the install folder.</summary>
    public static void WriteFor(string installDir, ReleaseManifest manifest)
    {
        var files = manifest.Files.Select(f =>
        {
            var info = new FileInfo(InstallPaths.Resolve(installDir, f.Path));
            return new InstalledFile(f.Path, info.Length, f.Sha256, info.LastWriteTimeUtc, f.IsChunked ? f.Chunks : null);
        }).ToList();
        Write(installDir, new InstalledState(manifest.Version, files));
    }

    public static void Delete(string installDir) => File.Delete(Path.Combine(installDir, FileName));
}

/// <summary>
/// The incomplete-install marker, in the install's staging folder: set before an install or a
/// move changes anything there, cleared only once installed.json speaks for every file.
/// </summary>
internal static class InstallMarker
{
    const string FileName = "incomplete";

    public static void Set(string installDir, string version)
    {
        var staging = InstallPaths.StagingDir(installDir);
        Directory.CreateDirectory(staging);
        File.WriteAllText(Path.Combine(staging, FileName), version);
    }

    public static bool IsSet(string installDir) => File.Exists(Path.Combine(InstallPaths.StagingDir(installDir), FileName));

    public static void TryClear(string installDir)
    {
        try { File.Delete(Path.Combine(InstallPaths.StagingDir(installDir), FileName)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}

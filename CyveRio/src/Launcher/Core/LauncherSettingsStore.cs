using System.IO;
using System.Text.Json;

namespace CyveRio.Launcher.Core;

/// <summary>
/// Fixed path, not under the install: where the player puts the game must not decide where things
/// are remembered. Its own JSON, not the updater's state.
/// </summary>
/// <remarks>
/// The folder is the product's data directory; the launcher.json inside it is a fixed name. The
/// pre-rename folder is <see cref="LegacyFilePath"/>.
/// </remarks>
public sealed class LauncherSettingsStore : ILauncherSettingsStore
{
    const int MaxBytes = 64 * 1024;

    public LauncherSettingsStore()
        : this(Path.Combine(ProductNames.DataDirectory, "launcher.json"))
    {
    }

    public LauncherSettingsStore(string filePath)
    {
        FilePath = Path.GetFullPath(filePath);
        DefaultInstallDir = Path.Combine(Path.GetDirectoryName(FilePath)!, "game");
    }

    public string FilePath { get; }

    /// <summary>Beside the settings JSON, so a second launcher's data root holds its game too.</summary>
    public string DefaultInstallDir { get; }

    /// <summary>
    /// The file the pre-rename launcher wrote to, beside this build's data folder.
    /// </summary>
    public static string LegacyFilePath
        => Path.Combine(Path.GetDirectoryName(ProductNames.DataDirectory)!, LegacyFolderName, "launcher.json");

    /// <summary>The pre-rename folder under this build's <c>DataDirectory</c>'s parent.</summary>
    public const string LegacyFolderName = "FinalStraw";

    public bool CopyFromLegacy(string legacyFile)
    {
        // Its own temp name: Save() publishes through FilePath + ".tmp", and the two must not
        // share one.
        var temp = FilePath + ".legacy.tmp";
        try
        {
            var legacy = new FileInfo(legacyFile);
            // Never overwrites existing settings. A legacy file over the size limit is ignored,
            // just as Load ignores one.
            if (File.Exists(FilePath) || !legacy.Exists || legacy.Length > MaxBytes)
                return false;
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.Copy(legacy.FullName, temp, overwrite: true);
            // With overwrite off, a settings file that appears after the check makes the move
            // fail, and the method returns false.
            File.Move(temp, FilePath, overwrite: false);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
        finally
        {
            // Runs in every case. After a successful move the temp file is already gone.
            try
            {
                File.Delete(temp);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>Absent, corrupt or unconfigured: all null (first run, or a launcher that was never set up), not an exception.</summary>
    public LauncherSettings Load()
    {
        try
        {
            var info = new FileInfo(FilePath);
            // A file over the limit reads as first run, not as an error.
            if (!info.Exists || info.Length > MaxBytes)
                return new LauncherSettings(null, null, null);
            using var doc = JsonFields.ParseObject(File.ReadAllBytes(FilePath), "launcher.json");
            var root = doc.RootElement;
            var installDir = Read(root, "installDir", maxLength: 1024);
            // A relative path would resolve against the working directory: it counts as unset.
            if (installDir is not null && !Path.IsPathFullyQualified(installDir))
                installDir = null;
            return new LauncherSettings(
                installDir,
                Read(root, "lastNotesVersion", maxLength: 64),
                Read(root, "lastNewsId", maxLength: 100));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            return new LauncherSettings(null, null, null);
        }
    }

    public void Save(LauncherSettings settings)
    {
        var tempPath = FilePath + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            using (var stream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
            {
                writer.WriteStartObject();
                // Null values are written as JSON null, which Read treats as absent.
                writer.WriteString("installDir", settings.InstallDir);
                writer.WriteString("lastNotesVersion", settings.LastNotesVersion);
                writer.WriteString("lastNewsId", settings.LastNewsId);
                writer.WriteEndObject();
                writer.Flush();
                // Before the rename: a rename is as durable as the data behind it.
                stream.Flush(flushToDisk: true);
            }
            // The temp file is renamed over the settings, so a reader sees either the old file or
            // the new one.
            File.Move(tempPath, FilePath, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            throw new UpdateException("Couldn't save the launcher's settings: " + e.Message, e);
        }
    }

    /// <remarks>
    /// null for an absent property, any non-string (the file is this type's own write, a non-string
    /// there is hand-editing), or an empty/over-long/control-character string: the same fail-soft
    /// shape as the rest of this file.
    /// </remarks>
    private static string? Read(JsonElement root, string name, int maxLength)
    {
        if (!root.TryGetProperty(name, out var element) || element.ValueKind != JsonValueKind.String)
            return null;
        var value = element.GetString();
        // An empty string is rejected here too, so it reads as unset.
        if (value is not { Length: > 0 } || value.Length > maxLength || value.Any(char.IsControl))
            return null;
        return value;
    }
}

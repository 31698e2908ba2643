using System.Globalization;
using System.Text;
using CyveRio.Launcher.Services;

namespace CyveRio.Launcher.Logging;

/// <summary>
/// The launcher's diagnostic log: one file per day under the
/// data directory, pruned after a week, each line timestamped and carrying (for an error) the
/// exception's full text. The user's home directory is scrubbed from the text before it is
/// written, so a log shared in a bug report reveals nothing personal.
/// </summary>
public sealed class FileLog : ILauncherLog
{
    /// <summary>Files older than this are deleted the next time the log is opened.</summary>
    public const int KeepDays = 7;

    private readonly TimeProvider _time;
    private readonly string? _home;
    private readonly Lock _lock = new();

    public FileLog(string directory, TimeProvider? time = null)
    {
        Directory = directory;
        _time = time ?? TimeProvider.System;
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // An empty profile path disables scrubbing; the trailing separator is trimmed so the '~'
        // replacement keeps the slash after it.
        _home = string.IsNullOrEmpty(home) ? null : Path.TrimEndingDirectorySeparator(home);
        // Creation and pruning failures are swallowed so construction always succeeds.
        try
        {
            System.IO.Directory.CreateDirectory(directory);
            Prune();
        }
        catch (Exception)
        {
            // A log that cannot open must never take the launcher down.
        }
    }

    /// <summary>Where the launcher writes: a <c>logs</c> folder under <see cref="Product.DataDirectory"/>.</summary>
    public static string DefaultDirectory => Path.Combine(Product.DataDirectory, "logs");

    public string Directory { get; }

    public void Info(string message) => Write("INFO ", message, null);

    public void Warn(string message, Exception? error = null) => Write("WARN ", message, error);

    public void Error(string message, Exception? error = null) => Write("ERROR", message, error);

    /// <summary>Delete the day files older than <see cref="KeepDays"/>; undated files are left alone.</summary>
    public void Prune()
    {
        // The cutoff keeps today plus the previous six days: on 2024-05-10 the cutoff is
        // 2024-05-04, so only files dated 2024-05-03 or earlier go.
        var cutoff = DateOnly.FromDateTime(_time.GetLocalNow().DateTime).AddDays(-(KeepDays - 1));
        foreach (var file in System.IO.Directory.EnumerateFiles(Directory, "launcher-*.log"))
        {
            // The pattern guarantees the "launcher-" prefix; names whose remainder is not an exact
            // yyyy-MM-dd date fail the parse and are kept.
            var stamp = Path.GetFileNameWithoutExtension(file)["launcher-".Length..];
            if (DateOnly.TryParseExact(stamp, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var day) && day < cutoff)
            {
                try
                {
                    File.Delete(file);
                }
                catch (IOException)
                {
                    // A file another process holds open is pruned on the next start.
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }
    }

    /// <summary>
    /// Replace the user's home directory with <c>~</c> (case-insensitively everywhere but Linux).
    /// Applied to every line written, whatever called it.
    /// </summary>
    public string Scrub(string text)
        => _home is null
            ? text
            : text.Replace(_home, "~", OperatingSystem.IsLinux()
                ? StringComparison.Ordinal
                : StringComparison.OrdinalIgnoreCase);

    private void Write(string level, string message, Exception? error)
    {
        try
        {
            var now = _time.GetLocalNow();
            var line = new StringBuilder()
                .Append(now.ToString("yyyy-MM-dd HH:mm:ss.fff zzz", CultureInfo.InvariantCulture))
                .Append(' ').Append(level).Append(' ').Append(message);
            if (error is not null)
                line.AppendLine().Append("    ").Append(error.ToString().Replace("\n", "\n    "));
            // Scrubbing runs on the whole assembled line, so paths inside the message and the
            // stack trace are both replaced.
            var text = Scrub(line.ToString()) + Environment.NewLine;

            // The day file is picked from the same timestamp as the line, so an entry written at
            // midnight lands in the file matching its own date.
            var path = Path.Combine(Directory, "launcher-" + now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".log");
            lock (_lock)
            {
                // The file is opened per write and shared for read, write and delete so viewers
                // and pruning by another instance are not blocked; the lock keeps this instance's
                // lines whole.
                using var stream = new FileStream(path, FileMode.Append, FileAccess.Write,
                    FileShare.Read | FileShare.Write | FileShare.Delete);
                var bytes = Encoding.UTF8.GetBytes(text);
                stream.Write(bytes);
            }
        }
        catch (Exception)
        {
            // Same rule as the constructor: the log is a convenience, never a failure.
        }
    }
}

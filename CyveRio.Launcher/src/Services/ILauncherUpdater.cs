using System;
using System.Threading;
using System.Threading.Tasks;

namespace CyveRio.Launcher.Services;

/// <summary>
/// How a self-update attempt ended — see <see cref="ILauncherUpdater.UpdateAsync"/>.
/// </summary>
public enum LauncherUpdateOutcome
{
    /// <summary>Not installed through Velopack (a development checkout), so nothing to do.</summary>
    NotInstalled,

    /// <summary>No newer version; the shell relaunches into the same installed copy.</summary>
    UpToDate,

    /// <summary>The update is staged and will take effect on next launch; the shell exits.</summary>
    Restarting,
}

/// <summary>
/// Velopack's side of the launcher: downloads this launcher's own updates and replaces the
/// running executable.
/// </summary>
public interface ILauncherUpdater
{
    /// <summary>True when this copy is installed through Velopack — i.e. self-updating is
    /// possible at all; false in a development checkout or a portable drop.</summary>
    public bool IsInstalled { get; }

    /// <summary>
    /// Check the feed for a newer launcher and, if there is one, download and apply it — or simply
    /// learn that this copy is already current. The package transfers with
    /// <paramref name="progress"/> 0–100.
    /// </summary>
    public Task<LauncherUpdateOutcome> UpdateAsync(
        IProgress<int> progress, CancellationToken ct);
}

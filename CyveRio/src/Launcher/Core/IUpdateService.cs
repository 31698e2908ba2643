namespace CyveRio.Launcher.Core;

/// <summary>What the launcher's buttons need of the update machinery.</summary>
public interface IUpdateService
{
    /// <summary>
    /// When repair is true, every file of the right size is hashed, whatever the record says.
    /// </summary>
    Task<UpdatePlan> CheckAsync(string installDir, bool repair, CancellationToken ct);

    Task ApplyAsync(UpdatePlan plan, IProgress<UpdateProgress>? progress, CancellationToken ct);

    /// <summary>
    /// Null when no record exists or the record can't be read.
    /// </summary>
    string? InstalledVersion(string installDir);

    /// <summary>An earlier launch ran out partway through <paramref name="installDir"/>:
    /// the last thing it wrote there marks that, and is only removed once
    /// everything it changed has arrived intact – so its presence means the
    /// install is not one the game can be trusted with yet.</summary>
    bool InstallIncomplete(string installDir);
}

namespace CyveRio.Launcher.Core;

/// <summary>Moves an installed game from one folder to another.</summary>
public interface IInstallMover
{
    /// <summary>
    /// Progress comes through the same record the updater reports with.
    /// </summary>
    Task MoveAsync(string fromDir, string toDir, IProgress<UpdateProgress> progress, CancellationToken ct);
}

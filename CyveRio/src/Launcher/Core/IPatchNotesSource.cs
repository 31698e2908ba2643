namespace CyveRio.Launcher.Core;

/// <summary>Reads one release's written-out patch notes.</summary>
public interface IPatchNotesSource
{
    /// <summary>
    /// Null when no written-out notes can be returned for that version.
    /// </summary>
    Task<string?> GetAsync(string version, CancellationToken ct);
}

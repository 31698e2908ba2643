namespace CyveRio.Launcher.Core;

/// <summary>
/// One reading of progress. <see cref="Done"/> runs to <see cref="Total"/>
/// within a phase; a new phase resets the bar. <see cref="EstimatedRemaining"/>
/// is <see langword="null"/> until there is enough of a run to speak of.
/// </summary>
public sealed record UpdateProgress(
    UpdatePhase Phase,
    string Message,
    long Done,
    long Total,
    TimeSpan? EstimatedRemaining)
{
    /// <summary>0–100 within the current phase.</summary>
    public int Percent => Total == 0 ? 0 : (int)Math.Clamp(100 * Done / Total, 0L, 100L);
}

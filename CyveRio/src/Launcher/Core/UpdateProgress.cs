namespace CyveRio.Launcher.Core;

/// <summary>
/// One reading of progress. <see cref="BytesDone"/> runs to <see cref="BytesTotal"/>
/// within a phase; a new phase resets the bar. <see cref="EstimatedRemaining"/>
/// is <see langword="null"/> until there is enough of a run to speak of; <see cref="CurrentFile"/>
/// is the file being worked on, and <see cref="Message"/> a line for the player.
/// </summary>
public sealed record UpdateProgress(
    UpdatePhase Phase,
    string Message,
    long BytesDone,
    long BytesTotal,
    string? CurrentFile,
    TimeSpan? EstimatedRemaining)
{
    /// <summary>0–100 within the current phase.</summary>
    public int Percent => BytesTotal == 0 ? 0 : (int)Math.Clamp(100 * BytesDone / BytesTotal, 0L, 100L);
}

namespace CyveRio.Launcher.Core;

/// <summary>Reads whether the server is answering.</summary>
public interface IStatusSource
{
    Task<StatusSnapshot> GetAsync(CancellationToken ct);
}

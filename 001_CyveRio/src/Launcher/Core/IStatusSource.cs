namespace CyveRio.Launcher.Core;

/// <summary>Reads whether the server is answering.</summary>
public interface IStatusSource
{
    Task<StatusSnapshot> GetAsync(CancellationToken ct);
}

/// <summary>One read of the server status.</summary>
public sealed record StatusSnapshot(ServiceState State, ServiceState LastKnown);

namespace CyveRio.Launcher.Core;

/// <summary>What launcher.json remembers; null means not set yet.</summary>
public sealed record LauncherSettings(string? InstallDir, string? LastNotesVersion, string? LastNewsId);

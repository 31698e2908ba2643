namespace CyveRio.Launcher.Core;

/// <summary>One game server in a status read; <paramref name="Players"/> counts only while it is online.</summary>
public sealed record ServerStatus(string Name, bool Online, int Players);

/*
 * Describes one release: its version, protocol, minimum launcher, executable with arguments,
 * optional notes and files.
 */
namespace CyveRio.Launcher.Core;

public sealed record ReleaseManifest(int Schema, string Version, int Protocol, string MinLauncher,
    DateTimeOffset PublishedAt, string Exe, IReadOnlyList<string> Args, string? Notes,
    IReadOnlyList<ManifestFile> Files);

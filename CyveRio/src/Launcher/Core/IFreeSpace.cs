namespace CyveRio.Launcher.Core;

/// <summary>Lets a check that would have to write gigabytes ask how much room
/// the disk the install folder is on has.</summary>
internal interface IFreeSpace
{
    /// <summary>
    /// Null when the free space can't be read; the caller then does not block.
    /// </summary>
    long? AvailableBytes(string directory);
}

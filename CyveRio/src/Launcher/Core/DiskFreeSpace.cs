namespace CyveRio.Launcher.Core;

/// <summary>The free space of the disk a folder is on, read from the nearest folder that exists.</summary>
internal sealed class DiskFreeSpace : IFreeSpace
{
    public long? AvailableBytes(string directory)
    {
        try
        {
            var dir = Path.GetFullPath(directory);
            while (!Directory.Exists(dir))
                dir = Path.GetDirectoryName(dir) ?? throw new DirectoryNotFoundException(directory);
            return new DriveInfo(dir).AvailableFreeSpace;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }
}

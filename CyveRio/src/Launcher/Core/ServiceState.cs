/*
 * Three service states; Unknown comes first, so it is the enum's default value.
 */
namespace CyveRio.Launcher.Core;

public enum ServiceState
{
    Unknown,
    Online,
    Offline
}

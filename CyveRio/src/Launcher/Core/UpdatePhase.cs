/*
 * Phases an update reports; ApplyAsync waits for the game to close before Installing.
 */
namespace CyveRio.Launcher.Core;

public enum UpdatePhase
{
    Checking,
    Downloading,
    Installing,
    WaitingForGameToClose,
    Done,
    Failed,
}

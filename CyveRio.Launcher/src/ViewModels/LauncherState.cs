namespace CyveRio.Launcher.ViewModels;

/// <summary>
/// The launcher's states — a small state machine the controls select content from:
/// picking a folder, checking, downloading, waiting for the game, moving, ready, failed.
/// </summary>
public enum LauncherState
{
    /// <summary>
    /// Starting is the first member, value zero, so an unset LauncherState reads as Starting.
    /// </summary>
    Starting,
    ChoosingFolder,
    Checking,
    UpdatingLauncher,
    UpdateAvailable,
    Updating,
    WaitingForGame,
    Moving,
    Ready,
    Failed,
}

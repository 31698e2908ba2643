namespace CyveRio.Launcher.Core;

/// <summary>Load and save of the launcher's own settings.</summary>
public interface ILauncherSettingsStore
{
    LauncherSettings Load();
    void Save(LauncherSettings settings);

    /// <summary>The place the game goes when nothing else has been chosen.</summary>
    string DefaultInstallDir { get; }
}

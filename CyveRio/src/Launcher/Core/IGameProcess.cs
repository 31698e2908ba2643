namespace CyveRio.Launcher.Core;

/// <summary>Watches for the game and starts it.</summary>
public interface IGameProcess
{
    /// <returns><c>true</c> while the game from <paramref name="installDir"/> is running.</returns>
    bool IsRunning(string installDir, string exe);
    /// <summary>
    /// Starts the exe from installDir with the given arguments.
    /// </summary>
    void Start(string installDir, string exe, IReadOnlyList<string> args);
}

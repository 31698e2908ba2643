using CyveRio.Launcher.Core;

namespace CyveRio.Launcher.Services;

/// <summary>The game's names in one place, so a view never spells them itself.</summary>
public static class Product
{
    /// <summary>What the window calls the game.</summary>
    public const string DisplayName = "CyveRio";
    /// <summary>The name of the install folder.</summary>
    public const string FolderName = "CyveRio";
    /// <summary>The game binary at the root of the installed folder.</summary>
    public const string GameExe = "CyveRio.exe";

    /// <summary>Where the launcher keeps its data; the same folder the core library uses.</summary>
    public static string DataDirectory => ProductNames.DataDirectory;
}

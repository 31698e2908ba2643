/*
 * Fixed display and folder names, plus the per-user data folder path built from them.
 */
namespace CyveRio.Launcher.Core;

public static class ProductNames
{
    public const string DisplayName = "CyveRio";
    public const string FolderName = "CyveRio";

    /// <summary>
    /// DoNotVerify returns the local application data path without checking that it exists, and the
    /// product folder is only appended, never created.
    /// </summary>
    public static string DataDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), FolderName);
}

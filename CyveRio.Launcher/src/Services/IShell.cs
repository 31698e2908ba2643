using System;
using System.Threading.Tasks;

namespace CyveRio.Launcher.Services;

/// <summary>
/// The platform window/shell seam — folder picking, opening URLs and folders, window minimising —
/// so the view model never touches Avalonia or the process.
/// </summary>
public interface IShell
{
    /// <summary>
    /// Ask for a folder; <paramref name="current"/> seeds the dialog's starting location. Null if
    /// the picker was cancelled.
    /// </summary>
    public Task<string?> PickInstallFolderAsync(string current);

    /// <summary>Open a URL in the system browser.</summary>
    public void OpenUrl(Uri url);

    /// <summary>Open a folder in the system file manager.</summary>
    public void OpenFolder(string path);

    /// <summary>Minimise the window to the taskbar.</summary>
    public void MinimizeWindow();
}

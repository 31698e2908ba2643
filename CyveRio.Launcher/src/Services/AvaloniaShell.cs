using Avalonia.Controls;
using Avalonia.Platform.Storage;

namespace CyveRio.Launcher.Services;

/// <summary>
/// The parts of the desktop the launcher reaches for: the folder
/// picker, links, folders and the window.
/// </summary>
public sealed class AvaloniaShell(Window window, string productName,
    ILauncherLog log) : IShell
{
    public async Task<string?> PickInstallFolderAsync(string current)
    {
        var storage = window.StorageProvider;
        // On a platform with no folder picker the choice is null, the same as a cancelled pick.
        if (!storage.CanPickFolder)
        {
            return null;
        }
        IStorageFolder? start = null;
        // A start folder that can't be found or opened only costs the suggestion; the picker still
        // opens.
        if (NearestExistingFolder(current) is { } existing)
        {
            try { start = await storage.TryGetFolderFromPathAsync(existing); }
            catch (Exception e) { log.Warn("Couldn't open the current folder in the picker", e); }
        }
        var picked = await storage.OpenFolderPickerAsync(new()
        {
            Title = "Choose where to install " + productName,
            AllowMultiple = false,
            SuggestedStartLocation = start,
        });
        var local = picked.Count > 0 ? picked[0].TryGetLocalPath() : null;
        // A pick with no local path, such as a non-file location, counts as no choice.
        return local is null ? null : InstallFolders.Resolve(local, Product.FolderName);
    }

    public void OpenUrl(Uri url)
    {
        // The view filters before calling; this checks again.
        if (!LinkRules.IsOpenable(url))
        {
            log.Warn("Refused to open a link that is neither https nor local: " + url.Scheme, null);
            return;
        }
        // LaunchUriAsync's value says whether the system took the link;
        // a botched launch is worth a line in the log either way.
        Launch(() => window.Launcher.LaunchUriAsync(url), "a link");
    }

    public void OpenFolder(string path)
    {
        // The folder is created first so opening a not-yet-made install folder still shows it; if
        // creation fails the launch is tried anyway.
        try { Directory.CreateDirectory(path); }
        catch (Exception e) { log.Warn("Couldn't create the folder to open", e); }
        Launch(() => window.Launcher.LaunchDirectoryInfoAsync(new DirectoryInfo(path)),
            "a folder");
    }

    public void MinimizeWindow()
    {
        window.WindowState = WindowState.Minimized;
    }

    async Task Launch(Func<Task<bool>> launch, string what)
    {
        try
        {
            if (!await launch())
            {
                log.Warn("The system didn't open " + what, null);
            }
        }
        catch (Exception e) { log.Warn("Couldn't open " + what, e); }
    }

    /// <summary>
    /// The nearest folder that exists at or above the path, for the
    /// picker to start in; null when there is none.
    /// </summary>
    static string? NearestExistingFolder(string path)
    {
        try
        {
            // GetDirectoryName returns null at the root, which ends the walk; a malformed path
            // that throws also yields null.
            for (var top = path; !string.IsNullOrEmpty(top); top = Path.GetDirectoryName(top))
            {
                if (Directory.Exists(top))
                {
                    return top;
                }
            }
        }
        catch (Exception)
        {
        }
        return null;
    }
}

/*
 * Builds the launcher's main window. It loads the embedded config, creates every service around
 * one shared HttpClient and that config, and passes them to the main view model. Any exception
 * during this setup is logged, and a startup error window is returned in place of the main window.
 * A successful build wires the view model's start to the window opening and its disposal to the
 * window closing.
 */
using System.IO;
using Avalonia.Controls;
using CyveRio.Launcher.Core;
using CyveRio.Launcher.Services;
using CyveRio.Launcher.ViewModels;
using CyveRio.Launcher.Views;

namespace CyveRio.Launcher;

/// <summary>
/// The one place the concrete services get wired in.
/// </summary>
internal static class CompositionRoot
{
    /// <summary>
    /// Builds the main window. If any service fails to start, a startup error window is
    /// returned instead.
    /// </summary>
    public static Window CreateMainWindow(ILauncherLog log)
    {
        MainViewModel viewModel;
        // The window exists before the services because AvaloniaShell takes it in its constructor.
        MainWindow window = new();

        try
        {
            LauncherConfig config = LoadConfig();
            Version version = LauncherVersion();
            // This one client serves updates, news, patch notes, status, the launcher feed and
            // news images.
            HttpClient http = LauncherHttp.Create();
            LauncherSettingsStore store = new();

            if (store.CopyFromLegacy(LauncherSettingsStore.LegacyFilePath))
                log.Info($"Copied {LauncherSettingsStore.LegacyFilePath} to {store.FilePath} (the old file is left as it was).");

            viewModel = new MainViewModel(new LauncherServices(
                Config: config,
                LauncherVersion: version,
                Updates: new UpdateService(http, config, version),
                News: new NewsSource(http, config),
                PatchNotes: new PatchNotesSource(http, config),
                Status: new StatusSource(http, config),
                Settings: store,
                Game: new GameProcess(config.ProductName),
                Mover: new InstallMover(config.ProductName),
                LauncherUpdater: new VelopackLauncherUpdater(new LauncherFeed(http, config), log),
                NewsImages: new HttpNewsImageLoader(http, log, config.AuthUrl, new NewsPictureCache(NewsPictureCache.DefaultDirectory, log)),
                Shell: new AvaloniaShell(window, config.ProductName, log),
                Timers: new DispatcherTimers(),
                Log: log));
        }
        catch (Exception e)
        {
            log.Error("The launcher couldn't start", e);
            // Only an InvalidDataException shows its own message to the user; any other failure
            // points the user to the log directory instead.
            return StartupErrorWindow.Create(
                e is InvalidDataException ? "This launcher was built with a broken configuration: " + e.Message
                                          : "The launcher couldn't start. The log says why.",
                log.Directory);
        }

        window.DataContext = viewModel;
        // Services start only once the window is shown, so the user sees a window first.
        window.Opened += async (_, _) => await viewModel.StartAsync();
        window.Closed += (_, _) => viewModel.Dispose();
        return window;
    }

    /// <summary>Throws InvalidOperationException when the embedded config is missing.</summary>
    private static LauncherConfig LoadConfig()
    {
        using Stream stream = typeof(App).Assembly.GetManifestResourceStream("launcher.config.json")
                              ?? throw new InvalidOperationException("launcher.config.json isn't embedded in the launcher.");
        // Environment overrides are on here; the --check-config path in Program turns them off so
        // it checks the file alone.
        return LauncherConfigLoader.Load(stream, allowEnvironmentOverrides: true);
    }

    /// <summary>
    /// The version reported to the auth server: assembly version truncated to three components.
    /// </summary>
    public static Version LauncherVersion()
    {
        // An assembly without a version reports 0.0.0.
        Version v = typeof(App).Assembly.GetName().Version ?? new Version(0, 0, 0);
        return new Version(v.Major, Math.Max(v.Minor, 0), Math.Max(v.Build, 0));
    }
}

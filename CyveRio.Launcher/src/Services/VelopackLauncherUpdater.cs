using CyveRio.Launcher.Core;
using Velopack;
using Velopack.Locators;
using Velopack.Logging;
using Velopack.Sources;

namespace CyveRio.Launcher.Services;

/// <summary>
/// A launcher update through <see cref="UpdateManager"/>, reading the launcher's own signed
/// feed through <see cref="SignedLauncherFeedSource"/>, which refuses a package the verified
/// feed does not list with the same size and SHA-256.
/// </summary>
public sealed class VelopackLauncherUpdater : ILauncherUpdater
{
    /// <summary>How long the update check may take before it is given up.</summary>
    private static readonly TimeSpan CheckTimeout = TimeSpan.FromSeconds(30);

    private readonly UpdateManager? _manager;
    private readonly ILauncherLog _log;
    private readonly Action<UpdateManager, VelopackAsset> _restart;

    public VelopackLauncherUpdater(ILauncherFeed feed, ILauncherLog log)
        : this(feed, log, locator: null, restart: null) { }

    /// <summary>
    /// <paramref name="locator"/> points Velopack at another install and
    /// <paramref name="restart"/> replaces applying the update and restarting. Both default to
    /// what the launcher uses.
    /// </summary>
    internal VelopackLauncherUpdater(ILauncherFeed feed, ILauncherLog log, IVelopackLocator? locator,
                                     Action<UpdateManager, VelopackAsset>? restart)
    {
        _log = log;
        FeedUrl = feed.FeedUrl;
        // The default applies the update, then exits the process to start the new version.
        _restart = restart ?? ((manager, target) => manager.ApplyUpdatesAndRestart(target));
        try
        {
            // Velopack's own lines reach the launcher's log through the locator it runs on.
            (locator ?? VelopackLocator.Current).AddLogger(new LogBridge(log));
            // The feed source is supplied explicitly, so the manager reads only the signed feed.
            _manager = new UpdateManager(new SignedLauncherFeedSource(feed), new UpdateOptions(),
                                         locator);
        }
        catch (Exception ex)
        {
            // Any failure leaves _manager null, and UpdateAsync then reports NotInstalled instead
            // of throwing.
            log.Warn("Velopack couldn't start; the launcher won't update itself", ex);
        }
    }

    public Uri FeedUrl { get; }

    /// <summary>
    /// False both when Velopack failed to start and when running outside an install.
    /// </summary>
    public bool IsInstalled => _manager?.IsInstalled ?? false;

    public async Task<LauncherUpdateOutcome> UpdateAsync(IProgress<int> progress, CancellationToken ct)
    {
        if (_manager is null || !_manager.IsInstalled)
            return LauncherUpdateOutcome.NotInstalled;

        var started = DateTime.UtcNow;

        // WaitAsync stops waiting after 30 s or on cancel; the check itself is not cancelled and
        // may keep running.
        var info = await _manager.CheckForUpdatesAsync().WaitAsync(CheckTimeout, ct);
        if (info is null)
        {
            _log.Info($"Launcher {_manager.CurrentVersion} is the newest on {FeedUrl} ({Texts.Duration(DateTime.UtcNow - started)})");
            return LauncherUpdateOutcome.UpToDate;
        }

        var target = info.TargetFullRelease;
        _log.Info($"Updating the launcher {_manager.CurrentVersion} -> {target.Version} from {FeedUrl}");

        // The download goes through SignedLauncherFeedSource, which accepts only a listed package
        // with a matching size and hash.
        await _manager.DownloadUpdatesAsync(info, percent => progress.Report(percent), ct);

        _log.Info($"Launcher {target.Version} downloaded and checked in {Texts.Duration(DateTime.UtcNow - started)}; restarting into it");
        // Normally the process ends here; the return is reached only with a replaced restart.
        _restart(_manager, target);
        return LauncherUpdateOutcome.Restarting;
    }

    /// <summary>
    /// Passes Velopack's information, warnings and errors on to the launcher's log; trace and
    /// debug messages are dropped.
    /// </summary>
    public sealed class LogBridge : IVelopackLogger
    {
        private readonly ILauncherLog _log;

        public LogBridge(ILauncherLog log) => _log = log;

        public void Log(VelopackLogLevel logLevel, string message, Exception? exception)
        {
            // Levels run in order, so anything below Information is trace or debug.
            if (logLevel < VelopackLogLevel.Information)
                return;
            var text = "Velopack: " + message;
            // Critical counts as an error as well.
            if (logLevel >= VelopackLogLevel.Error)
                _log.Error(text, exception);
            else if (logLevel == VelopackLogLevel.Warning)
                _log.Warn(text, exception);
            else
                _log.Info(text);
        }
    }
}

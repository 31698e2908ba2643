using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyveRio.Launcher.Core;
using CyveRio.Launcher.Services;

namespace CyveRio.Launcher.ViewModels;

// The launcher window's one view model. It owns the launcher's state machine; every transition,
// button, progress bar and status line goes through here, and it talks to the world only through
// the interfaces in LauncherServices. Nothing here touches a control.
public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    public const int MaxNews = 20;
    public const string NewsUnavailable = "News is unavailable right now.";
    public const string PatchNotesLoading = "Loading patch notes...";
    public const string PatchNotesNone = "There are no patch notes for this version.";
    public const string PatchNotesUnavailable = "Patch notes are unavailable right now.";
    public const string GenericFailure = "Something went wrong. Try again; if it keeps happening, the log (menu, Open logs) says more.";

    // How often the panel re-reads the service status, and how often an idle launcher checks for
    // a new release. A player who opens the launcher to play still hears about an update that
    // came out an hour ago without a restart.
    public static readonly TimeSpan StatusInterval = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan RecheckInterval = TimeSpan.FromMinutes(30);

    // How often the launcher checks whether the game has exited once it has started it. A short
    // tick: the game is usually opened right after Play, and a long one would leave the button
    // stuck on "Starting" for as long as it took to come back.
    public static readonly TimeSpan GameWatchInterval = TimeSpan.FromSeconds(2);

    // How long the launcher waits for the game to first appear before it gives up remembering
    // about it. The game takes a few seconds to initialise; until it is up the launcher cannot
    // tell a game that is still starting apart from one that never started, so this has to be
    // more than either.
    public static readonly TimeSpan GameStartWait = TimeSpan.FromSeconds(60);

    private readonly LauncherServices _services;
    private readonly CancellationTokenSource _lifetime = new();
    private readonly List<IDisposable> _timers = new();
    private ReleaseManifest? _manifest;
    private LauncherSettings _settings = new(null, null, null);
    private int _operation;
    private bool _applying;
    private bool _lastRunWasRepair;
    private Task _newNotes = Task.CompletedTask;
    private string? _pendingNote;
    private ServiceState? _loggedLoginState;
    private int _notesRequest;
    private IDisposable? _gameWatch;
    private int _gameWatchId;
    private string? _playLine;
    private (int Percent, string Text, bool Error) _beforePlay;

    public ObservableCollection<NewsItemViewModel> News { get; } = new();
    public ObservableCollection<NewsItemViewModel> OlderNews { get; } = new();
    public ObservableCollection<StatusLineViewModel> StatusLines { get; } = new() { StatusLineViewModel.Checking };

    public MainViewModel(LauncherServices services)
    {
        _services = services;
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MainButtonText), nameof(IsBusy), nameof(ShowSecondaryPlay), nameof(IsProgressIndeterminate))]
    [NotifyCanExecuteChangedFor(nameof(MainActionCommand), nameof(PlayCommand), nameof(RepairCommand), nameof(ChangeInstallFolderCommand))]
    private LauncherState _state = LauncherState.Starting;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MainButtonText))]
    private int _progressPercent;

    [ObservableProperty]
    private string _progressText = "Starting...";

    [ObservableProperty]
    private bool _progressIsError;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(InstallDirText))]
    [NotifyCanExecuteChangedFor(nameof(ChangeInstallFolderCommand), nameof(RepairCommand))]
    private string? _installDir;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(VersionText), nameof(ShowSecondaryPlay), nameof(GameVersionText))]
    [NotifyCanExecuteChangedFor(nameof(PlayCommand))]
    private string? _installedVersion;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(VersionText))]
    private string? _latestVersion;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowSecondaryPlay))]
    [NotifyCanExecuteChangedFor(nameof(PlayCommand))]
    private bool _canPlayInstalled;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasOlderNews))]
    private NewsItemViewModel? _featuredNews;

    public bool HasOlderNews => OlderNews.Count > 0;

    [ObservableProperty]
    private NewsItemViewModel? _openedNews;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsOverlayOpen))]
    private bool _isNewsOpen;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNewsMessage))]
    private string? _newsMessage = "Loading news...";

    public bool HasNewsMessage => NewsMessage is not null;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsOverlayOpen))]
    private bool _isFirstStartOpen;

    // The folder typed or pasted into the first-start panel. It is never written to disk until
    // the visitor confirms it, so backing out of the panel costs nothing.
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ConfirmFirstStartCommand), nameof(MainActionCommand))]
    private string _firstStartFolder = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsOverlayOpen))]
    private bool _isPatchNotesOpen;

    [ObservableProperty]
    private string _patchNotesTitle = "Patch notes";

    [ObservableProperty]
    private string _patchNotesMarkdown = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsOverlayOpen))]
    private bool _isAboutOpen;

    public bool IsOverlayOpen => IsFirstStartOpen || IsPatchNotesOpen || IsAboutOpen || IsNewsOpen;

    public string MainButtonText => State switch
    {
        LauncherState.ChoosingFolder => "Install",
        LauncherState.UpdatingLauncher => "Updating...",
        LauncherState.UpdateAvailable => "Update",
        LauncherState.Updating => $"Updating {ProgressPercent}%",
        LauncherState.WaitingForGame => $"Close {ProductName} to update",
        LauncherState.Moving => $"Moving {ProgressPercent}%",
        LauncherState.Ready => "Play",
        LauncherState.Failed => "Retry",
        _ => "Checking...",
    };

    public bool IsBusy => State is LauncherState.Starting or LauncherState.Checking or LauncherState.UpdatingLauncher or LauncherState.Updating or LauncherState.WaitingForGame or LauncherState.Moving;
    public bool IsProgressIndeterminate => State is LauncherState.Starting or LauncherState.Checking;

    // Play with the version on disk, while it is on disk: while an update is available, and after
    // a verification could not complete. Updating replaces it properly once it does.
    public bool ShowSecondaryPlay => InstalledVersion is not null && ((State == LauncherState.Failed && CanPlayInstalled) || State == LauncherState.UpdateAvailable);

    public string InstallDirText => InstallDir ?? "Not chosen yet";
    // BETA is on the window title until a stable release.
    public string ProductName => _services.Config.ProductName;
    public string WindowTitle => ProductName + " (BETA)";
    public string InstallTitle => "Install " + ProductName;

    public string VersionText
    {
        get
        {
            string? installed = InstalledVersion, latest = LatestVersion;
            if (installed is null) return latest is null ? "Not installed" : "Not installed (latest " + latest + ")";
            return latest is not null && latest != installed ? installed + " installed, " + latest + " available" : installed;
        }
    }

    public string LauncherVersionText => "Launcher " + Texts.Version(_services.LauncherVersion);
    public string GameVersionText => InstalledVersion is null ? "Game not installed" : "Game " + InstalledVersion;
    public string LogDirectory => _services.Log.Directory;

    // The launcher's own update runs before anything else. News and status never block on the
    // game's repository either; they fill in beside it.
    public async Task StartAsync()
    {
        _services.Log.Info($"Launcher {Texts.Version(_services.LauncherVersion)} on {Environment.OSVersion.Platform}; CDN {_services.Config.CdnBaseUrl}, auth {_services.Config.AuthUrl}");
        _settings = LoadSettings();
        if (_settings.InstallDir is { } dir)
        {
            InstallDir = dir;
            InstalledVersion = ReadInstalledVersion(dir);
        }

        AddTimer(StatusInterval, RefreshStatusAsync);
        var status = RefreshStatusAsync();
        var news = LoadNewsAsync();

        // Status and news were started above and run during the self-update; they are awaited only
        // at the end.
        if (!await UpdateLauncherOnStartAsync())
        {
            if (_settings.InstallDir is null)
            {
                FirstStartFolder = _services.Settings.DefaultInstallDir;
                IsFirstStartOpen = true;
                State = LauncherState.ChoosingFolder;
                SetProgress(0, "Choose where to install " + ProductName + ".");
            }
            else await CheckAndUpdateAsync(false);

            AddTimer(RecheckInterval, RecheckAsync);
        }

        // _newNotes is read only now, after the check, so it is the patch-notes task EnterReady
        // started in this run.
        await Task.WhenAll(status, news, _newNotes);
    }

    // A timer added while the window is closing is disposed at once.
    private void AddTimer(TimeSpan interval, Func<Task> tick)
    {
        var timer = _services.Timers.Every(interval, tick);
        // StartAsync awaits before adding the re-check timer, so the window can close first;
        // Dispose has already run through _timers by then and would never see this one.
        if (_lifetime.IsCancellationRequested) timer.Dispose();
        else _timers.Add(timer);
    }

    // Updates the launcher itself before the game check: one clear moment, the window already
    // open, rather than one in the middle of the game's flow. A failure changes nothing: the
    // game check runs as usual.
    private async Task<bool> UpdateLauncherOnStartAsync()
    {
        // A launcher not installed by its setup (run from a checkout, say) has nothing to replace;
        // skip quietly rather than log it as a failure.
        if (!_services.LauncherUpdater.IsInstalled)
        {
            _services.Log.Info("Launcher self-update skipped: this launcher wasn't installed by its setup (development build)");
            return false;
        }

        State = LauncherState.Checking;
        SetProgress(0, "Checking for updates...");
        try
        {
            var outcome = await _services.LauncherUpdater.UpdateAsync(new UiProgress<int>(ShowLauncherDownload), _lifetime.Token);
            if (outcome != LauncherUpdateOutcome.Restarting) return false;
            State = LauncherState.UpdatingLauncher;
            // Restarting means the updater is about to replace and relaunch this process;
            // returning true keeps the game check and the re-check timer from starting in a
            // process that is going away.
            SetProgress(100, "Updating the launcher...");
            return true;
        }
        catch (Exception e) when (!_lifetime.IsCancellationRequested)
        {
            _services.Log.Warn("The launcher's own update check failed", e);
            return false;
        }
        catch (OperationCanceledException) { return true; }
    }

    private void ShowLauncherDownload(int percent)
    {
        State = LauncherState.UpdatingLauncher;
        SetProgress(percent, "Updating the launcher...");
    }

    [RelayCommand(CanExecute = nameof(CanMainAction))]
    private Task MainActionAsync() => State switch
    {
        LauncherState.ChoosingFolder => ConfirmFirstStartAsync(),
        LauncherState.UpdateAvailable => CheckAndUpdateAsync(false),
        LauncherState.Failed => CheckAndUpdateAsync(_lastRunWasRepair),
        LauncherState.Ready => PlayAsync(),
        _ => Task.CompletedTask,
    };

    private bool CanMainAction() => State switch
    {
        LauncherState.ChoosingFolder => FirstStartFolder.Length > 0,
        LauncherState.UpdateAvailable or LauncherState.Ready or LauncherState.Failed => true,
        _ => false
    };

    // Compares the installed version with the latest release and starts the download if they
    // differ. A broken install is the repair button's job.
    public async Task CheckAndUpdateAsync(bool repair)
    {
        if (InstallDir is not { } dir) return;
        // Each check, update, move or failure bumps the operation number; an awaited result whose
        // number no longer matches was overtaken by a newer run and must not touch state, so every
        // await below is followed by this comparison.
        var op = ++_operation;
        _lastRunWasRepair = repair;
        State = LauncherState.Checking;
        SetProgress(0, repair ? "Checking every file..." : "Checking for updates...");
        var watch = Stopwatch.StartNew();
        UpdatePlan plan;
        try { plan = await _services.Updates.CheckAsync(dir, repair, _lifetime.Token); }
        catch (Exception e) { Fail(op, e, repair ? "Repair check" : "Update check"); return; }
        if (op != _operation) return;
        _services.Log.Info($"{(repair ? "Repair check" : "Check")}: release {plan.Manifest.Version} (protocol {plan.Manifest.Protocol}), " +
            $"installed {plan.InstalledVersion ?? "nothing"}; {plan.ToPlace.Count} files ({Texts.Bytes(plan.DownloadBytes)}) to download, {plan.ToDelete.Count} to delete; launcher update required: {plan.LauncherUpdateRequired}; {Texts.Duration(watch.Elapsed)}");
        _manifest = plan.Manifest;
        LatestVersion = plan.Manifest.Version;
        InstalledVersion = plan.InstalledVersion;
        if (plan.LauncherUpdateRequired)
        {
            await RequiredLauncherUpdateAsync(op, plan.Manifest);
            return;
        }
        if (plan.UpToDate)
        {
            EnterReady(repair ? "Every file checks out." : null);
            return;
        }
        await ApplyAsync(op, plan);
    }

    private async Task ApplyAsync(int op, UpdatePlan plan)
    {
        State = LauncherState.Updating;
        SetProgress(0, "Downloading 0 KB of " + Texts.Bytes(plan.DownloadBytes));
        var watch = Stopwatch.StartNew();
        // Cleared on both paths before anything else runs, so a stray progress report after a
        // failure finds it false.
        _applying = true;
        try { await _services.Updates.ApplyAsync(plan, new UiProgress<UpdateProgress>(p => OnUpdateProgress(op, p)), _lifetime.Token); }
        catch (Exception e) { _applying = false; Fail(op, e, "Update"); return; }
        _applying = false;
        if (op != _operation) return;
        _services.Log.Info($"Installed {plan.Manifest.Version}: {plan.ToPlace.Count} files, {Texts.Bytes(plan.DownloadBytes)}, {Texts.Duration(watch.Elapsed)}");
        InstalledVersion = plan.Manifest.Version;
        EnterReady(null);
    }

    private void OnUpdateProgress(int op, UpdateProgress p)
    {
        // Progress reports are posted and can arrive after ApplyAsync has returned or failed;
        // _applying and the operation number drop those so a late report cannot pull the state
        // back to Updating.
        if (op != _operation || !_applying) return;
        switch (p.Phase)
        {
            case UpdatePhase.Checking:
            case UpdatePhase.Downloading:
                State = LauncherState.Updating;
                SetProgress(Texts.Percent(p.BytesDone, p.BytesTotal), $"Downloading {Texts.Bytes(p.BytesDone)} of {Texts.Bytes(p.BytesTotal)}" + (string.IsNullOrEmpty(p.CurrentFile) ? "" : "  ·  " + Path.GetFileName(p.CurrentFile)));
                break;
            case UpdatePhase.Installing:
                State = LauncherState.Updating;
                SetProgress(100, p.Message ?? "Installing...");
                break;
            case UpdatePhase.WaitingForGameToClose:
                State = LauncherState.WaitingForGame;
                SetProgress(100, "The update is downloaded. Close " + ProductName + " to install it.");
                break;
        }
    }

    // Applies a release whose protocol is newer than this launcher. When the launcher is not
    // self-updatable there is nothing to do locally: the update comes with its next installer.
    private async Task RequiredLauncherUpdateAsync(int op, ReleaseManifest manifest)
    {
        _services.Log.Info($"Release {manifest.Version} needs launcher {manifest.MinLauncher} (this is {Texts.Version(_services.LauncherVersion)})");
        State = LauncherState.UpdatingLauncher;
        SetProgress(0, "Updating the launcher...");
        if (!_services.LauncherUpdater.IsInstalled)
        {
            Fail(op, new UpdateException("This release needs launcher " + manifest.MinLauncher + " or newer, and this launcher can't update itself (it wasn't installed by its setup). Install the new launcher."), "Launcher update");
            return;
        }
        try
        {
            var outcome = await _services.LauncherUpdater.UpdateAsync(new UiProgress<int>(ShowLauncherDownload), _lifetime.Token);
            if (op != _operation) return;
            if (outcome == LauncherUpdateOutcome.Restarting) SetProgress(100, "Updating the launcher...");
            else Fail(op, new UpdateException("This release needs a newer launcher, which isn't available yet. Try again later."), "Launcher update");
        }
        catch (Exception e) { Fail(op, e is UpdateException ? e : new UpdateException("The launcher couldn't update itself. Try again later.", e), "Launcher update"); }
    }

    private void EnterReady(string? note)
    {
        State = LauncherState.Ready;
        CanPlayInstalled = true;
        // A note left by a failed move takes the place of the caller's line once, so it shows
        // after the fresh install it explains.
        var shown = _pendingNote ?? note ?? ProductName + " " + InstalledVersion + " is up to date.";
        _pendingNote = null;
        SetProgress(100, shown);
        // Replaced on each Ready; StartAsync awaits whichever is current when it ends.
        _newNotes = ShowPatchNotesIfNewAsync();
    }

    private void Fail(int op, Exception e, string what)
    {
        // A failure from an overtaken operation is dropped, so it cannot set Failed over a newer
        // run.
        if (op != _operation) return;
        // Cancellation on shutdown is not a failure; anything else cancelled still reports.
        if (e is OperationCanceledException && _lifetime.IsCancellationRequested) return;
        var shown = e is UpdateException ? e.Message : GenericFailure;
        if (e is UpdateException) _services.Log.Warn(what + " failed: " + e.Message, e.InnerException); else _services.Log.Error(what + " failed", e);
        State = LauncherState.Failed;
        // Play stays available after a failure only while the folder holds a complete install; a
        // failed check is ambiguous, so it counts as incomplete.
        CanPlayInstalled = InstalledVersion is not null && !InstallIncomplete();
        SetProgress(0, shown, true);
    }

    // Incomplete files (a locked file that could not be swapped in, or an update that never
    // finished) mean InstalledVersion names a release the folder does not contain, so Play stays
    // off until an update or a repair leaves the folder verified.
    private bool InstallIncomplete()
    {
        if (InstallDir is not { } dir) return false;
        try
        {
            if (!_services.Updates.InstallIncomplete(dir)) return false;
            _services.Log.Info("The last update didn't finish replacing files: no Play until an update or a repair completes");
            return true;
        }
        catch (Exception ex) { _services.Log.Warn("Couldn't tell whether the last update finished; no Play until one does", ex); return true; }
    }

    private void SetProgress(int percent, string text, bool error = false)
    {
        ProgressPercent = percent;
        ProgressText = text;
        ProgressIsError = error;
    }

    // A quiet re-check while the launcher idles on Ready. It changes nothing on disk: a found
    // release is only reported, and Update does the work. Any failure retries on the next tick.
    public async Task RecheckAsync()
    {
        if (State != LauncherState.Ready || InstallDir is not { } dir) return;
        // The operation number is read, not bumped: a background check must never overtake a real
        // one, but a real one started meanwhile overtakes it.
        var op = _operation;
        UpdatePlan plan;
        try { plan = await _services.Updates.CheckAsync(dir, false, _lifetime.Token); }
        catch (Exception e) when (!_lifetime.IsCancellationRequested) { _services.Log.Warn("Background update check failed", e); return; }
        catch (OperationCanceledException) { return; }
        // The state is read again after the await because the player may have pressed Play, Repair
        // or Move while the check ran.
        if (op != _operation || State != LauncherState.Ready || plan.UpToDate) return;
        _services.Log.Info("Background check: release " + plan.Manifest.Version + " is available");
        _manifest = plan.Manifest;
        LatestVersion = plan.Manifest.Version;
        State = LauncherState.UpdateAvailable;
        SetProgress(0, ProductName + " " + plan.Manifest.Version + " is available.");
    }

    // Starts the installed game and minimizes the launcher.
    [RelayCommand(CanExecute = nameof(CanPlay))]
    private Task PlayAsync()
    {
        // The command's CanExecute already requires a version; this guards a direct call.
        if (InstallDir is not { } dir || InstalledVersion is null) return Task.CompletedTask;
        // A release's manifest can name a different exe and different arguments than the shipping
        // one; that release's own. No manifest in memory for the installed version: the shipping
        // one, same game.
        var (exe, args) = InstalledExe();
        try
        {
            // A game already running from this folder is the visitor's instance, not ours to
            // start twice over.
            if (_services.Game.IsRunning(dir, exe))
            {
                WatchGame(dir, exe, ProductName + " is already running.", true);
                return Task.CompletedTask;
            }
            _services.Game.Start(dir, exe, args);
            _services.Log.Info("Started the game " + InstalledVersion);
            WatchGame(dir, exe, ProductName + " is starting...", false);
            _services.Shell.MinimizeWindow();
        }
        catch (UpdateException e)
        {
            // A refusal with a sentence for the visitor: say why, on the progress line, in red.
            // Nothing changed, so the Play button is still right there to try again.
            _services.Log.Warn("Play: " + e.Message, e.InnerException);
            SetProgress(ProgressPercent, e.Message, true);
        }
        catch (Exception e)
        {
            _services.Log.Error("Play failed", e);
            SetProgress(ProgressPercent, ProductName + " couldn't be started. The log (menu, Open logs) says why.", true);
        }
        return Task.CompletedTask;
    }

    // Keeps the progress line saying the game is running, by checking whether its process is
    // there on a timer. While it runs the line says so; once it has been running and stops
    // running, the line goes back to what it showed before Play; and if a game started and
    // never came up at all, that line is put back too. Any later progress write (an update
    // check, a retry) stops the watch, so nothing overwrites a message it did not put there.
    // The check runs on a pool thread: it walks the process list, and the UI thread is not the
    // place for that.
    private void WatchGame(string dir, string exe, string line, bool seen)
    {
        // A second Play while a watch is live would otherwise capture the watch's own "running"
        // line as the line to restore; keep the line saved by the first Play instead.
        var before = _gameWatch is not null && ProgressText == _playLine ? _beforePlay : (ProgressPercent, ProgressText, ProgressIsError);
        StopWatchingGame();
        if (_lifetime.IsCancellationRequested) return; // the window is closing; don't start a watch that would outlive it
        _beforePlay = before;
        _playLine = line;
        SetProgress(ProgressPercent, line);
        var watch = ++_gameWatchId;
        // The start wait counted in ticks: 60 s over 2 s gives 30 misses before a game that never
        // came up is given up on. Ceiling keeps a wait that does not divide evenly from coming out
        // one tick short.
        var seenTimeOut = (int)Math.Ceiling(GameStartWait / GameWatchInterval);
        _gameWatch = _services.Timers.Every(GameWatchInterval, async () =>
        {
            // A tick queued before StopWatchingGame can still run; the id it captured no longer
            // matches and it does nothing.
            if (watch != _gameWatchId) return;
            // Comparing text rather than a flag lets any other SetProgress end the watch without
            // having to know a watch exists.
            if (ProgressText != _playLine) { StopWatchingGame(); return; }
            // The process walk can throw; an error counts as not running, so a game that cannot be
            // seen ends the watch once its wait runs out rather than leaving it going.
            bool running = await Task.Run(() =>
            {
                try { return _services.Game.IsRunning(dir, exe); }
                catch (Exception e) { _services.Log.Warn("Couldn't tell whether the game runs", e); return false; }
            });
            if (watch != _gameWatchId) return; // an event since the check stopped this watch
            if (ProgressText != _playLine) { StopWatchingGame(); return; } // something wrote its own progress since
            // Seeing the process once marks the game as having started, so from then on the first
            // miss restores the earlier line.
            if (running) { seen = true; _playLine = ProductName + " is running."; SetProgress(ProgressPercent, _playLine); return; }
            // Not running: a game that never came up gets a little while longer; one that ran and
            // exited, or one that never came up in time, ends the watch.
            if (!seen && --seenTimeOut > 0) return;
            if (!seen) _services.Log.Warn("The game wasn't seen running within " + Texts.Duration(GameStartWait) + " of Play");
            StopWatchingGame();
            SetProgress(_beforePlay.Percent, _beforePlay.Text, _beforePlay.Error);
        });
    }

    private void StopWatchingGame()
    {
        // Bumping the id before disposing matters: a tick already past its first check is awaiting
        // the process walk, and only this number tells it to stop when it resumes.
        _gameWatchId++; // an in-flight tick checks this and bows out
        _gameWatch?.Dispose();
        _gameWatch = null;
        _playLine = null;
    }

    private bool CanPlay() => InstalledVersion is not null && (State == LauncherState.Ready || (State == LauncherState.Failed && CanPlayInstalled) || State == LauncherState.UpdateAvailable);

    // Which exe, and which arguments, the installed game runs: the current manifest's when the
    // launcher parsed a release of the installed version, else the shipping exe with none.
    private (string Exe, IReadOnlyList<string> Args) InstalledExe() =>
        _manifest is { } manifest && manifest.Version == InstalledVersion
            ? (manifest.Exe, manifest.Args)
            : (Product.GameExe, Array.Empty<string>());

    [RelayCommand]
    private async Task ChooseFirstStartFolderAsync()
    {
        if (await PickFolderAsync(FirstStartFolder) is { } picked) FirstStartFolder = picked;
    }

    [RelayCommand(CanExecute = nameof(CanConfirmFirstStart))]
    private async Task ConfirmFirstStartAsync()
    {
        // Guards a call from MainAction or a direct call made after the state has moved on.
        if (State != LauncherState.ChoosingFolder || FirstStartFolder.Length == 0) return;
        var dir = FirstStartFolder;
        _services.Log.Info("Install folder chosen");
        SaveSettings(_settings with { InstallDir = dir });
        InstallDir = dir;
        IsFirstStartOpen = false;
        InstalledVersion = ReadInstalledVersion(dir);
        await CheckAndUpdateAsync(false);
    }

    private bool CanConfirmFirstStart() => FirstStartFolder.Length > 0;

    [RelayCommand(CanExecute = nameof(CanChangeInstallFolder))]
    private async Task ChangeInstallFolderAsync()
    {
        // CanChangeInstallFolder is asked again after the picker returns, since the state may have
        // moved on while the dialog was open.
        if (InstallDir is not { } from || await PickFolderAsync(from) is not { } to || InstallFolders.Same(from, to) || !CanChangeInstallFolder()) return;
        // A destination inside the source, or the other way round, would have the move copy into
        // or delete the folder it is reading from.
        if (InstallFolders.IsInside(to, from) || InstallFolders.IsInside(from, to)) { SetProgress(ProgressPercent, "Choose a folder that is neither inside the current install folder nor holds it.", true); return; }

        // With no version there is nothing to move, so the new folder is just taken and installed
        // into.
        if (InstalledVersion is null)
        {
            SetInstallDir(to);
            await CheckAndUpdateAsync(false);
            return;
        }

        // A running game holds its files open; moving them would fail partway. A process list that
        // can't be read counts as no game running, as it does for the watch.
        bool running;
        try { running = _services.Game.IsRunning(from, InstalledExe().Exe); }
        catch (Exception e) { _services.Log.Warn("Couldn't tell whether the game runs", e); running = false; }
        if (running) { SetProgress(ProgressPercent, "Close " + ProductName + " before moving it.", true); return; }

        var op = ++_operation;
        State = LauncherState.Moving;
        SetProgress(0, "Moving " + ProductName + "...");
        var watch = Stopwatch.StartNew();
        try
        {
            await _services.Mover.MoveAsync(from, to, new UiProgress<UpdateProgress>(p => OnMoveProgress(op, p)), _lifetime.Token);
            _services.Log.Info("Moved the install in " + Texts.Duration(watch.Elapsed));
        }
        catch (Exception e) when (!_lifetime.IsCancellationRequested)
        {
            _services.Log.Warn("Moving the install failed; installing fresh in the new folder", e);
            _pendingNote = "The files couldn't be moved, so " + ProductName + " was installed fresh in the new folder.";
        }
        catch (OperationCanceledException) { return; }
        if (op != _operation) return;
        SetInstallDir(to);
        InstalledVersion = ReadInstalledVersion(to);
        await CheckAndUpdateAsync(false);
    }

    /// <summary>
    /// The 'is' pattern binds the whole or-list, so this reads: a folder is chosen and the state is
    /// one of the three idle states.
    /// </summary>
    private bool CanChangeInstallFolder() => InstallDir is not null && State is LauncherState.UpdateAvailable or LauncherState.Ready or LauncherState.Failed;

    private void OnMoveProgress(int op, UpdateProgress p)
    {
        // Reports from a finished or overtaken move are dropped.
        if (op != _operation || State != LauncherState.Moving) return;
        // With no byte total the percent is whatever Texts.Percent makes of zero, and the text
        // falls back to the mover's message or the plain line.
        SetProgress(Texts.Percent(p.BytesDone, p.BytesTotal), p.BytesTotal > 0 ? "Moving " + Texts.Bytes(p.BytesDone) + " of " + Texts.Bytes(p.BytesTotal) : p.Message ?? "Moving " + ProductName + "...");
    }

    // A failure to save is logged: the folder works this session.
    private void SetInstallDir(string dir)
    {
        _services.Log.Info("Install folder changed");
        SaveSettings(_settings with { InstallDir = dir });
        InstallDir = dir;
    }

    // A dialog the shell could not open says so in the log and changes nothing, rather than
    // taking the window down with it.
    private async Task<string?> PickFolderAsync(string current)
    {
        try { return await _services.Shell.PickInstallFolderAsync(current); }
        catch (Exception e) { _services.Log.Warn("The folder picker failed", e); return null; }
    }

    // Re-verifies every file against the manifest.
    [RelayCommand(CanExecute = nameof(CanRepair))]
    private Task RepairAsync()
    {
        _services.Log.Info("Repair requested");
        return CheckAndUpdateAsync(repair: true);
    }

    private bool CanRepair() => InstallDir is not null && State is LauncherState.UpdateAvailable or LauncherState.Ready or LauncherState.Failed;

    // The Patch notes button's way in. Asks for the open version's own notes and shows whatever
    // comes back; with nothing saved there it shows the fallback line, and a failed download
    // gets a line of its own. Re-pressing re-asks, so a notes file that appears after a first
    // miss gets through without closing the panel.
    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task ShowPatchNotesAsync()
    {
        IsAboutOpen = false;
        IsNewsOpen = false;
        // Each press takes a new request number; only the newest press's answer is written, so a
        // slow earlier download cannot replace a later one.
        var request = ++_notesRequest;
        var version = InstalledVersion ?? _manifest?.Version;
        if (version is null)
        {
            // Reachable only in the brief window before any version is known: say so rather than
            // asking for notes of no version.
            PatchNotesTitle = "Patch notes";
            PatchNotesMarkdown = PatchNotesUnavailable;
            IsPatchNotesOpen = true;
            return;
        }
        PatchNotesTitle = "Patch notes " + version;
        PatchNotesMarkdown = PatchNotesLoading;
        IsPatchNotesOpen = true;
        if (await LoadPatchNotesAsync(version) is { } result && request == _notesRequest) PatchNotesMarkdown = result.Text;
    }

    [RelayCommand]
    private void ClosePatchNotes() => IsPatchNotesOpen = false;

    // Shows the open version's notes once per released version per machine, when a release is
    // identified and its notes have not been shown yet. A closed panel, or notes that failed to
    // download, leaves the reservation in place until the next release. A version without notes
    // costs nothing.
    private async Task ShowPatchNotesIfNewAsync()
    {
        // The announcement is for the release that is actually installed.
        var version = _manifest is { } manifest && manifest.Version == InstalledVersion ? manifest.Version : null;
        if (version is null || _settings.LastNotesVersion == version) return;
        // The version is saved as shown before the download, so a failed or empty load does not
        // ask again for this release.
        SaveSettings(_settings with { LastNotesVersion = version });
        // A press of Patch notes while this loads bumps the counter; the automatic notes then step
        // aside rather than overwrite what the player asked for.
        var pressesBefore = _notesRequest;

        if (await LoadPatchNotesAsync(version) is not { HasNotes: true } result || _notesRequest != pressesBefore || InstalledVersion != version) return;
        // Counts as a request, so an earlier press still in flight cannot replace these notes
        // afterwards.
        _notesRequest++;
        IsAboutOpen = false;
        IsNewsOpen = false;
        PatchNotesTitle = "Patch notes " + version;
        PatchNotesMarkdown = result.Text;
        IsPatchNotesOpen = true;
    }

    // Nothing or whitespace saved for the version is success (HasNotes false, the caller shows
    // the fallback). null (the window is closing) means no answer; a real failure is logged.
    private async Task<NotesText?> LoadPatchNotesAsync(string version)
    {
        try
        {
            var notes = await _services.PatchNotes.GetAsync(version, _lifetime.Token);
            // A download that finished as the window closed is still no answer.
            if (_lifetime.IsCancellationRequested) return null;
            return string.IsNullOrWhiteSpace(notes) ? new NotesText(PatchNotesNone, false) : new NotesText(notes, true);
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { return null; }
        catch (Exception e)
        {
            _services.Log.Warn("Patch notes " + version + ": " + e.Message, e is UpdateException ? e.InnerException : e);
            return _lifetime.IsCancellationRequested ? null : new NotesText(PatchNotesUnavailable, false);
        }
    }

    private readonly record struct NotesText(string Text, bool HasNotes);

    // Opens the folder, not the file.
    [RelayCommand]
    private void OpenLogs() => _services.Shell.OpenFolder(_services.Log.Directory);

    [RelayCommand]
    private void ShowAbout()
    {
        IsPatchNotesOpen = false;
        IsNewsOpen = false;
        IsAboutOpen = true;
    }

    [RelayCommand]
    private void CloseAbout() => IsAboutOpen = false;

    [RelayCommand]
    private void CloseOverlay()
    {
        IsPatchNotesOpen = false;
        IsAboutOpen = false;
        IsNewsOpen = false;
    }

    private void OpenNews(NewsItemViewModel item)
    {
        if (IsFirstStartOpen) return;
        IsPatchNotesOpen = false;
        IsAboutOpen = false;
        OpenedNews = item;
        IsNewsOpen = true;
    }

    [RelayCommand]
    private void CloseNews() => IsNewsOpen = false;

    [RelayCommand]
    private void OpenLink(Uri? url) { if (url is not null && LinkRules.IsOpenable(url)) _services.Shell.OpenUrl(url); }

    public async Task LoadNewsAsync()
    {
        // A failed fetch clears any earlier items and shows the fallback line.
        IReadOnlyList<NewsItem> items;
        try { items = await _services.News.GetAsync(_lifetime.Token); }
        catch (Exception e) when (!_lifetime.IsCancellationRequested)
        {
            _services.Log.Warn("News: " + e.Message, e is UpdateException ? e.InnerException : e);
            News.Clear();
            ShowNews();
            NewsMessage = NewsUnavailable;
            return;
        }
        catch (OperationCanceledException) { return; }

        var shown = items.Take(MaxNews).ToList();
        var lastSeen = _settings.LastNewsId;
        // FindIndex gives -1 when the last seen item is no longer in the first 20; every shown
        // item then counts as new. With no saved id at all (first run) none is marked new.
        var seen = lastSeen is null ? -1 : shown.FindIndex(n => n.Id == lastSeen);
        News.Clear();
        for (var i = 0; i < shown.Count; i++)
        {
            // Example: last seen id at index 3 marks items 0-2 as new.
            var isNew = lastSeen is not null && (seen < 0 || i < seen);
            News.Add(new NewsItemViewModel(shown[i], isNew, OpenLink, OpenNews));
        }
        ShowNews();
        NewsMessage = shown.Count == 0 ? "No news yet." : null;
        // The newest shown id is saved, so the next start marks only what came after it.
        if (shown.Count > 0 && shown[0].Id != lastSeen) SaveSettings(_settings with { LastNewsId = shown[0].Id });

        // Unreferenced cache entries go; the news icons are deliberately never pinned.
        _services.NewsImages.Retain(News.Select(n => n.PictureUrls).SelectMany(u => u).Distinct().ToList());
        // Images load after the lists are filled, so the text shows first and each picture lands
        // when it arrives; a failed image leaves its placeholder.
        await Task.WhenAll(News.Where(n => n.ImageUrl is not null).Select(n => LoadImageAsync(n.ImageUrl!, image => n.Image = image))
            .Concat(News.SelectMany(n => n.Pictures.Select(p => LoadImageAsync(p.Url, image => { p.Image = image; n.PicturesChanged(); })))));
    }

    private void ShowNews()
    {
        OlderNews.Clear();
        foreach (var item in News.Skip(1)) OlderNews.Add(item);
        FeaturedNews = News.FirstOrDefault();
        OnPropertyChanged(nameof(HasOlderNews));
    }

    // A load that fails leaves the placeholder and says so in the log; news images are
    // cosmetic and the first start overlay must never wait on them.
    private async Task LoadImageAsync(Uri url, Action<Avalonia.Media.IImage?> loaded)
    {
        try { loaded(await _services.NewsImages.LoadAsync(url, _lifetime.Token)); }
        catch (Exception e) when (!_lifetime.IsCancellationRequested) { _services.Log.Warn("A news image failed", e); }
        catch (OperationCanceledException) { }
    }

    public async Task RefreshStatusAsync()
    {
        StatusSnapshot snapshot;
        try { snapshot = await _services.Status.GetAsync(_lifetime.Token); }
        catch (Exception e) when (!_lifetime.IsCancellationRequested) { _services.Log.Warn("Status check failed", e); snapshot = new StatusSnapshot(ServiceState.Unknown, Array.Empty<ServerStatus>()); }
        catch (OperationCanceledException) { return; }

        // The shown lines carry the result; the log carries every login state that differs from
        // the last one written, so the log covers the panel over time without a line every 30
        // seconds.
        if (_loggedLoginState != snapshot.Login)
        {
            _services.Log.Info($"Login server {snapshot.Login.ToString().ToLowerInvariant()}; {snapshot.Servers.Count} game servers listed");
            _loggedLoginState = snapshot.Login;
        }

        // A failed fetch still replaces the lines, with an Unknown snapshot, so stale server
        // states do not stay on screen.
        StatusLines.Clear();
        foreach (var line in StatusLineViewModel.From(snapshot)) StatusLines.Add(line);
    }

    // A settings file that cannot be read (locked, someone's editor mid-save) is a recoverable
    // condition, not a crash: the launcher logs it and behaves as if this were a first start.
    private LauncherSettings LoadSettings()
    {
        try { return _services.Settings.Load(); }
        catch (Exception e) { _services.Log.Warn("launcher.json couldn't be read; treating this as a first start", e); return new LauncherSettings(null, null, null); }
    }

    private void SaveSettings(LauncherSettings settings)
    {
        // The in-memory settings change even when saving fails, so this session acts on the new
        // values.
        _settings = settings;
        try { _services.Settings.Save(settings); }
        catch (Exception e) { _services.Log.Warn("launcher.json couldn't be saved", e); }
    }

    private string? ReadInstalledVersion(string dir)
    {
        try { return _services.Updates.InstalledVersion(dir); }
        catch (Exception e) { _services.Log.Warn("installed.json couldn't be read", e); return null; }
    }

    public void Dispose()
    {
        foreach (var timer in _timers) timer.Dispose();
        _timers.Clear();
        StopWatchingGame();
        // Closing while the launcher is busy is a choice the visitor makes; say it, so a
        // shutdown in the middle of an install or a repair reads as that rather than a crash.
        if (!_lifetime.IsCancellationRequested)
        {
            _services.Log.Info($"Launcher closing ({State})");
            _lifetime.Cancel();
        }
    }
}

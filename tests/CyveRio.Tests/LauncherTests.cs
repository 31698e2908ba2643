/*
 * Runs the launcher window end to end under Avalonia's headless platform, against StandIn servers
 * on loopback. Each test dispatches onto the shared session's UI thread through OnUi. It opens the
 * window through CompositionRoot, or builds a MainViewModel by hand with a RecordingShell, then
 * pumps the dispatcher with Until while the view model installs, updates or launches.
 * InitializeAsync releases a real executable and a data file, and sets XDG_DATA_HOME and the
 * server's environment lines for the process. Settings, installs and logs therefore land under a
 * temp home that the tests read back. The shared collection keeps these tests from running in
 * parallel, since they change process-wide environment variables.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Threading;
using CyveRio.Launcher;
using CyveRio.Launcher.Core;
using CyveRio.Launcher.Logging;
using CyveRio.Launcher.Services;
using CyveRio.Launcher.ViewModels;
using CyveRio.Launcher.Views;

namespace CyveRio.Tests;

/// <summary>The program as its users start it: the window CompositionRoot builds, against the stand-in.</summary>
[Collection(nameof(LauncherTests))]
public sealed class LauncherTests : IAsyncLifetime
{
    /// <summary>
    /// UseHeadlessDrawing lets windows render with no display or GPU.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = true });

    /// <summary>
    /// Static, so one headless session serves every test in the class.
    /// </summary>
    private static readonly HeadlessUnitTestSession Session = HeadlessUnitTestSession.StartNew(typeof(LauncherTests));

    private StandIn _servers = null!;
    private readonly string _home = Directory.CreateTempSubdirectory("cyverio-home-").FullName;

    public async Task InitializeAsync()
    {
        _servers = await StandIn.StartAsync();
        // The game's stand-in here is a real program, so its process runs from the installed path.
        _servers.Write("CyveRio.exe", File.ReadAllBytes("/bin/sleep"));
        // 100,000 zero bytes. The repair test compares the restored file against exactly this.
        _servers.Write("data/world.pak", new byte[100_000]);
        // The launcher keeps its settings, install and logs under this folder, which the Settings
        // and Install paths below rely on.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _home);
        // Each line splits at its first '=', so "A=b=c" sets A to "b=c".
        foreach (var line in _servers.Server.EnvironmentLines)
            Environment.SetEnvironmentVariable(line[..line.IndexOf('=')], line[(line.IndexOf('=') + 1)..]);
    }

    public async Task DisposeAsync()
    {
        // What the test opened stops its timers and downloads before the next test starts.
        await Session.Dispatch(() => _opened.ForEach(viewModel => viewModel.Dispose()), default);
        await _servers.DisposeAsync();
        // A window of the test may still be writing its log or pictures there.
        try { Directory.Delete(_home, recursive: true); } catch (IOException) { }
    }

    /// <summary>
    /// Dispatch needs a result type, which is why every UI test returns true.
    /// </summary>
    private static Task<T> OnUi<T>(Func<Task<T>> action) => Session.Dispatch(action, default);

    /// <summary>Runs the UI thread until <paramref name="done"/> holds, for at most 20 seconds.</summary>
    internal static async Task Until(Func<bool> done)
    {
        // waited counts only the 20 ms delays, so the loop fails after roughly 1,000 rounds. The
        // failure message includes every log found under the home folder.
        for (var waited = 0; !done(); waited += 20)
        {
            Assert.True(waited < 20_000, "the window never got there: " + string.Join(" | ", Directory.EnumerateFiles(Environment.GetEnvironmentVariable("XDG_DATA_HOME")!, "*.log", SearchOption.AllDirectories).Select(File.ReadAllText)));
            await Task.Delay(20);
            // Runs the queued UI work that the view model posted, such as download progress and
            // state changes.
            Dispatcher.UIThread.RunJobs();
        }
    }

    private string Settings => Path.Combine(_home, "CyveRio", "launcher.json");
    private string Install => Path.Combine(_home, "CyveRio", "game");

    /// <summary>
    /// Every view model opened is disposed in DisposeAsync, so its timers and downloads stop before
    /// the next test.
    /// </summary>
    private readonly List<MainViewModel> _opened = [];

    /// <summary>The window as the program builds it, opened.</summary>
    private MainViewModel Open()
    {
        var window = CompositionRoot.CreateMainWindow(new FileLog(Path.Combine(_home, "logs")));
        window.Show();
        // Checks that the window's DataContext is a MainViewModel and returns it cast to that
        // type.
        _opened.Add(Assert.IsType<MainViewModel>(window.DataContext));
        return _opened[^1];
    }

    /// <summary>The view model joined as CompositionRoot joins it, with a shell that records what it is asked.</summary>
    private MainViewModel Open(RecordingShell shell)
    {
        var config = _servers.Config();
        var http = LauncherHttp.Create();
        var log = new FileLog(Path.Combine(_home, "logs"));
        var viewModel = new MainViewModel(new LauncherServices(config, new Version(1, 0, 0), new UpdateService(http, config, new Version(1, 0, 0)),
            new NewsSource(http, config), new PatchNotesSource(http, config), new StatusSource(http, config), new LauncherSettingsStore(),
            new GameProcess(), new InstallMover(), new VelopackLauncherUpdater(new LauncherFeed(http, config), log),
            new HttpNewsImageLoader(http, log, config.AuthUrl), shell, new DispatcherTimers(), log));
        // Started without awaiting. Tests observe progress through the view model's properties,
        // pumped by Until.
        _ = viewModel.StartAsync();
        _opened.Add(viewModel);
        return viewModel;
    }

    /// <summary>
    /// Accepts the default folder and waits for Ready, then closes the overlay that a first install
    /// opens, so the next command starts with no overlay shown.
    /// </summary>
    private static async Task<MainViewModel> Installed(MainViewModel viewModel)
    {
        await Until(() => viewModel.IsFirstStartOpen);
        viewModel.ConfirmFirstStartCommand.Execute(null);
        await Until(() => viewModel.State == LauncherState.Ready);
        viewModel.CloseOverlayCommand.Execute(null);
        return viewModel;
    }

    /// <summary>
    /// Pick is what the folder picker returns, null until a test sets it. Asked lists URLs, folders
    /// and minimise requests in the order they came.
    /// </summary>
    internal sealed class RecordingShell : IShell
    {
        public List<string> Asked { get; } = [];
        public string? Pick { get; set; }
        public Task<string?> PickInstallFolderAsync(string current) => Task.FromResult(Pick);
        public void OpenUrl(Uri url) => Asked.Add(url.ToString());
        public void OpenFolder(string path) => Asked.Add(path);
        public void MinimizeWindow() => Asked.Add("minimise");
    }

    [Fact]
    public Task The_main_window_opens_on_the_first_start_panel() => OnUi(async () =>
    {
        var window = CompositionRoot.CreateMainWindow(new FileLog(Path.Combine(_home, "logs")));
        window.Show();
        var viewModel = Assert.IsType<MainViewModel>(Assert.IsType<MainWindow>(window).DataContext);

        // The count of three waits for the status fetch from the sample data to finish, not just
        // for the panel to show.
        await Until(() => viewModel.IsFirstStartOpen && viewModel.StatusLines.Count == 3);
        Assert.True(window.IsVisible);
        Assert.Equal("CyveRio (BETA)", window.Title);
        Assert.Equal("Install", viewModel.MainButtonText);
        Assert.Equal(["Login server: online", "Europe: online, 42 players", "America: offline"], viewModel.StatusLines.Select(l => l.Text));
        Assert.Equal([true, true, false], viewModel.StatusLines.Select(l => l.IsOnline));
        window.Close();
        return true;
    });

    [Fact]
    public Task First_start_installs_into_the_chosen_folder_shows_the_notes_once_and_remembers_it() => OnUi(async () =>
    {
        var viewModel = Open();
        await Until(() => viewModel.IsFirstStartOpen);
        var chosen = Path.Combine(_home, "Games", "CyveRio");
        viewModel.FirstStartFolder = chosen;
        viewModel.ConfirmFirstStartCommand.Execute(null);
        // A first install opens the patch notes along with Ready, so both are awaited together.
        await Until(() => viewModel.State == LauncherState.Ready && viewModel.IsPatchNotesOpen);

        Assert.Equal(File.ReadAllBytes("/bin/sleep"), File.ReadAllBytes(Path.Combine(chosen, "CyveRio.exe")));
        Assert.Equal("CyveRio 1.0.0 is up to date.", viewModel.ProgressText);
        Assert.Contains("# CyveRio 1.0.0", viewModel.PatchNotesMarkdown);
        Assert.Contains(chosen, File.ReadAllText(Settings));

        // A second window reads the same settings file. It finds the chosen folder and doesn't
        // show the notes again.
        var again = Open();
        await Until(() => again.State == LauncherState.Ready);
        Assert.Equal(chosen, again.InstallDir);
        Assert.False(again.IsPatchNotesOpen);
        return true;
    });

    [Fact]
    public Task Repair_replaces_a_damaged_file() => OnUi(async () =>
    {
        var viewModel = await Installed(Open());
        // Three bytes in place of 100,000, written behind the launcher's back.
        File.WriteAllBytes(Path.Combine(Install, "data/world.pak"), [1, 2, 3]);

        viewModel.RepairCommand.Execute(null);
        // The text is set synchronously by Execute, before any awaited work.
        Assert.Equal("Checking every file...", viewModel.ProgressText);
        await Until(() => viewModel.State == LauncherState.Ready);

        Assert.Equal(new byte[100_000], File.ReadAllBytes(Path.Combine(Install, "data/world.pak")));
        return true;
    });

    [Fact]
    public Task Play_starts_the_game_and_the_line_follows_it_until_it_exits() => OnUi(async () =>
    {
        var shell = new RecordingShell();
        var viewModel = await Installed(Open(shell));

        viewModel.PlayCommand.Execute(null);
        Assert.Equal("CyveRio is starting...", viewModel.ProgressText);
        // Starting the game asks the shell to minimise the window.
        Assert.Equal(["minimise"], shell.Asked);
        await Until(() => viewModel.ProgressText == "CyveRio is running.");
        viewModel.PlayCommand.Execute(null);
        Assert.Equal("CyveRio is already running.", viewModel.ProgressText);

        // Killing the sleeping process ends it before its 30 seconds are up, so the line goes back
        // to the up-to-date text.
        foreach (var game in System.Diagnostics.Process.GetProcessesByName("CyveRio.exe"))
            game.Kill();
        await Until(() => viewModel.ProgressText == "CyveRio 1.0.0 is up to date.");
        return true;
    });

    [Fact]
    public Task Change_folder_moves_the_install_and_refuses_a_folder_inside_it() => OnUi(async () =>
    {
        var shell = new RecordingShell();
        var viewModel = await Installed(Open(shell));

        // A folder inside the install is refused at once. The error is shown and InstallDir is
        // unchanged, with no waiting needed.
        shell.Pick = Path.Combine(Install, "inner");
        viewModel.ChangeInstallFolderCommand.Execute(null);
        Assert.True(viewModel.ProgressIsError);
        Assert.Equal(Install, viewModel.InstallDir);

        var moved = Path.Combine(_home, "moved");
        shell.Pick = moved;
        viewModel.ChangeInstallFolderCommand.Execute(null);
        await Until(() => viewModel.State == LauncherState.Ready && viewModel.InstallDir == moved);
        Assert.True(File.Exists(Path.Combine(moved, "data/world.pak")));
        Assert.False(File.Exists(Path.Combine(Install, "data/world.pak")));
        return true;
    });

    [Fact]
    public Task News_marks_what_came_after_the_last_seen_post_and_opens_posts_and_their_links() => OnUi(async () =>
    {
        // Saved before the window opens, so the launcher starts with this install and this
        // last-seen post id.
        new LauncherSettingsStore().Save(new LauncherSettings(Install, null, "2026-11-20-servers"));
        var shell = new RecordingShell();
        var viewModel = Open(shell);
        await Until(() => viewModel.News.Count == 2 && viewModel.News.All(n => n.HasCover));

        // Only the post after the last-seen one is marked new.
        Assert.Equal([true, false], viewModel.News.Select(n => n.IsNew));
        Assert.Same(viewModel.News[1], Assert.Single(viewModel.OlderNews));
        var featured = viewModel.FeaturedNews!;
        Assert.True(featured.IsFormatted);
        featured.OpenCommand.Execute(null);
        Assert.True(viewModel.IsNewsOpen);
        Assert.Same(featured, viewModel.OpenedNews);
        featured.OpenContentLinkCommand.Execute(new Uri("https://example.com/cyverio/beta"));
        // Only the https link reaches the shell. The http one is not passed on.
        featured.OpenContentLinkCommand.Execute(new Uri("http://example.com/plain"));
        Assert.Equal(["https://example.com/cyverio/beta"], shell.Asked);
        // Opening the featured post stores its id as the last seen.
        Assert.Contains("2026-12-10-beta", File.ReadAllText(Settings));
        return true;
    });

    [Fact]
    public Task Patch_notes_about_logs_and_escape_open_and_close_their_overlays() => OnUi(async () =>
    {
        var shell = new RecordingShell();
        var viewModel = await Installed(Open(shell));

        viewModel.ShowPatchNotesCommand.Execute(null);
        await Until(() => viewModel.PatchNotesMarkdown.Contains("# CyveRio 1.0.0"));
        viewModel.ShowAboutCommand.Execute(null);
        Assert.True(viewModel.IsAboutOpen && !viewModel.IsPatchNotesOpen);
        // Both texts are formatted from version 1.0.0 of the launcher and the installed game.
        Assert.Equal(("Launcher 1.0.0", "Game 1.0.0"), (viewModel.LauncherVersionText, viewModel.GameVersionText));
        viewModel.OpenLogsCommand.Execute(null);
        Assert.Equal([Path.Combine(_home, "logs")], shell.Asked);
        viewModel.CloseOverlayCommand.Execute(null);
        Assert.False(viewModel.IsOverlayOpen);
        return true;
    });

    [Fact]
    public Task The_window_caption_minimises_and_closes() => OnUi(async () =>
    {
        var window = CompositionRoot.CreateMainWindow(new FileLog(Path.Combine(_home, "logs")));
        window.Show();
        await Until(() => ((MainViewModel)window.DataContext!).IsFirstStartOpen);

        // Raising Click directly triggers the caption button's handler without any pointer input.
        window.FindControl<Button>("MinimizeButton")!.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        Assert.Equal(WindowState.Minimized, window.WindowState);
        window.FindControl<Button>("CloseButton")!.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        Assert.False(window.IsVisible);
        return true;
    });

    [Fact]
    public Task The_background_check_finds_a_new_release_and_Update_installs_it() => OnUi(async () =>
    {
        var viewModel = await Installed(Open());
        // One byte longer than the installed 100,000, so the new release really changes a file.
        _servers.Write("data/world.pak", new byte[100_001]);
        _servers.SetRelease("1.0.1");

        // Awaited directly instead of waiting for the background timer to run it.
        await viewModel.RecheckAsync();
        Assert.Equal(("CyveRio 1.0.1 is available.", "Update"), (viewModel.ProgressText, viewModel.MainButtonText));

        viewModel.MainActionCommand.Execute(null);
        await Until(() => viewModel.State == LauncherState.Ready);
        Assert.Equal("1.0.1", viewModel.InstalledVersion);
        Assert.Equal(100_001, new FileInfo(Path.Combine(Install, "data/world.pak")).Length);
        return true;
    });

    [Fact]
    public Task A_release_that_needs_a_newer_launcher_says_so_and_keeps_the_installed_game_playable() => OnUi(async () =>
    {
        await Installed(Open());
        // The release asks for launcher 1.1.0 while this launcher is 1.0.0. The newly opened
        // window must then fail, but keep Play for the game installed before.
        _servers.SetRelease("2.0.0", minLauncher: "1.1.0");

        var viewModel = Open();
        await Until(() => viewModel.State == LauncherState.Failed);

        Assert.StartsWith("This release needs launcher 1.1.0 or newer, and this launcher can't update itself", viewModel.ProgressText);
        Assert.True(viewModel.ProgressIsError);
        Assert.True(viewModel.ShowSecondaryPlay && viewModel.PlayCommand.CanExecute(null));
        return true;
    });

    [Fact]
    public Task Settings_from_before_the_rename_are_copied_once() => OnUi(async () =>
    {
        Directory.CreateDirectory(Path.Combine(_home, "FinalStraw"));
        var legacy = Path.Combine(_home, "FinalStraw", "launcher.json");
        // Settings in the legacy folder with an install path under the temp home.
        File.WriteAllText(legacy, $$"""{ "installDir": "{{Path.Combine(_home, "old")}}", "lastNewsId": "x" }""");

        var viewModel = Open();
        await Until(() => viewModel.State == LauncherState.Ready);
        Assert.Equal(Path.Combine(_home, "old"), viewModel.InstallDir);

        File.WriteAllText(legacy, """{ "installDir": "/elsewhere" }""");
        // Once copied, a changed legacy file is not copied again, so CopyFromLegacy returns false.
        Assert.False(new LauncherSettingsStore().CopyFromLegacy(LauncherSettingsStore.LegacyFilePath));
        return true;
    });

    [Fact]
    public Task A_broken_embedded_config_gives_the_startup_error_window() => OnUi(() =>
    {
        // An ftp CDN override makes the configuration invalid, so CreateMainWindow returns its
        // error window instead of MainWindow.
        Environment.SetEnvironmentVariable(LauncherConfigLoader.CdnOverride, "ftp://example");
        var window = CompositionRoot.CreateMainWindow(new FileLog(Path.Combine(_home, "logs")));

        Assert.IsNotType<MainWindow>(window);
        var text = ((StackPanel)window.Content!).Children.OfType<TextBlock>().First().Text;
        Assert.StartsWith("This launcher was built with a broken configuration:", text);
        return Task.FromResult(true);
    });

    [Fact]
    public void Check_config_answers_with_its_exit_code()
    {
        var good = Path.Combine(_home, "good.json");
        // The two files differ only in the CDN scheme: https passes and http is refused.
        File.WriteAllText(good, """{ "cdnBaseUrl": "https://cdn.example/", "authUrl": "https://auth.example/", "publicKeys": [] }""");
        var bad = Path.Combine(_home, "bad.json");
        File.WriteAllText(bad, """{ "cdnBaseUrl": "http://cdn.example/", "authUrl": "https://auth.example/", "publicKeys": [] }""");
        var output = new StringWriter();
        // Both outputs go into one writer, so either message can be found in it.
        Console.SetOut(output);
        Console.SetError(output);

        Assert.Equal(0, CyveRio.Launcher.Program.Main(["--check-config", good]));
        Assert.Equal(1, CyveRio.Launcher.Program.Main(["--check-config", bad]));
        // No path after --check-config gives exit code 2, apart from the 1 for a file that fails
        // the check.
        Assert.Equal(2, CyveRio.Launcher.Program.Main(["--check-config"]));
        Assert.Contains("launcher.config.json is good: CDN https://cdn.example/", output.ToString());
        Assert.Contains("launcher.config.json is wrong: \"cdnBaseUrl\"", output.ToString());
    }
}

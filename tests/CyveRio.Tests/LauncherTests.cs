using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Threading;
using CyveRio.Launcher;
using CyveRio.Launcher.Core;
using CyveRio.Launcher.Logging;
using CyveRio.Launcher.ViewModels;
using CyveRio.Launcher.Views;

namespace CyveRio.Tests;

/// <summary>The program as its users start it: the window CompositionRoot builds, against the stand-in.</summary>
[Collection(nameof(LauncherTests))]
public sealed class LauncherTests : IAsyncLifetime
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = true });

    private static readonly HeadlessUnitTestSession Session = HeadlessUnitTestSession.StartNew(typeof(LauncherTests));

    private StandIn _servers = null!;
    private readonly string _home = Directory.CreateTempSubdirectory("cyverio-home-").FullName;

    public async Task InitializeAsync()
    {
        _servers = await StandIn.StartAsync();
        _servers.Write("CyveRio.exe", "#!/bin/sh\nexec sleep 30\n"u8.ToArray());
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _home);
        foreach (var line in _servers.Server.EnvironmentLines)
            Environment.SetEnvironmentVariable(line[..line.IndexOf('=')], line[(line.IndexOf('=') + 1)..]);
    }

    public async Task DisposeAsync()
    {
        await _servers.DisposeAsync();
        Directory.Delete(_home, recursive: true);
    }

    private static Task<T> OnUi<T>(Func<Task<T>> action) => Session.Dispatch(action, default);

    /// <summary>Runs the UI thread until <paramref name="done"/> holds, for at most 20 seconds.</summary>
    internal static async Task Until(Func<bool> done)
    {
        for (var waited = 0; !done(); waited += 20)
        {
            Assert.True(waited < 20_000, "the window never got there: " + string.Join(" | ", Directory.EnumerateFiles(Environment.GetEnvironmentVariable("XDG_DATA_HOME")!, "*.log", SearchOption.AllDirectories).Select(File.ReadAllText)));
            await Task.Delay(20);
            Dispatcher.UIThread.RunJobs();
        }
    }

    [Fact]
    public Task The_main_window_opens_on_the_first_start_panel() => OnUi(async () =>
    {
        var window = CompositionRoot.CreateMainWindow(new FileLog(Path.Combine(_home, "logs")));
        window.Show();
        var viewModel = Assert.IsType<MainViewModel>(Assert.IsType<MainWindow>(window).DataContext);

        await Until(() => viewModel.IsFirstStartOpen && viewModel.StatusLines.Count == 3);
        Assert.True(window.IsVisible);
        Assert.Equal("CyveRio (BETA)", window.Title);
        Assert.Equal("Install", viewModel.MainButtonText);
        window.Close();
        return true;
    });

    [Fact]
    public Task A_broken_embedded_config_gives_the_startup_error_window() => OnUi(() =>
    {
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
        File.WriteAllText(good, """{ "cdnBaseUrl": "https://cdn.example/", "authUrl": "https://auth.example/", "publicKeys": [] }""");
        var bad = Path.Combine(_home, "bad.json");
        File.WriteAllText(bad, """{ "cdnBaseUrl": "http://cdn.example/", "authUrl": "https://auth.example/", "publicKeys": [] }""");
        var output = new StringWriter();
        Console.SetOut(output);
        Console.SetError(output);

        Assert.Equal(0, CyveRio.Launcher.Program.Main(["--check-config", good]));
        Assert.Equal(1, CyveRio.Launcher.Program.Main(["--check-config", bad]));
        Assert.Equal(2, CyveRio.Launcher.Program.Main(["--check-config"]));
        Assert.Contains("launcher.config.json is good: CDN https://cdn.example/", output.ToString());
        Assert.Contains("launcher.config.json is wrong: \"cdnBaseUrl\"", output.ToString());
    }
}

using System.IO;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Logging;
using CyveRio.Launcher.Logging;
using CyveRio.Launcher.Services;
using Velopack;

namespace CyveRio.Launcher;

internal static class Program
{
    /// <summary>
    /// Velopack's startup hook comes first and may exit the process outright (first-run,
    /// post-update restart).
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        // May end the process here, so nothing before it may leave state behind.
        VelopackApp.Build().Run();

        // Checks a launcher.config.json file and exits. Before the single-instance lock: it must not need one.
        int check = Array.IndexOf(args, "--check-config");
        if (check >= 0)
        {
            // Exit code 2 means the flag had no path after it; 1 means the file was read and
            // rejected; 0 means it loaded.
            return check + 1 < args.Length ? CheckConfig(args[check + 1]) : 2;
        }

        FileLog log = new(FileLog.DefaultDirectory);
        using IDisposable? instance = SingleInstance.TryAcquire(Path.Combine(Product.DataDirectory, "launcher.lock"));
        if (instance is null)
        {
            log.Info("Another launcher is already running; this one exits");
            return 0;
        }

        // Whatever outlives the launcher - failed saves, tasks nobody awaits - still gets a
        // line in the log. The UI-thread version is hooked on the dispatcher once it exists.
        AppDomain.CurrentDomain.UnhandledException += (_, e) => log.Error("Unhandled exception", e.ExceptionObject as Exception);
        // Marking it observed keeps the runtime from escalating it after it has been logged.
        TaskScheduler.UnobservedTaskException += (_, e) => { log.Warn("Unobserved task exception", e.Exception); e.SetObserved(); };
        App.StartupLog = log;

        try
        {
            return BuildAvaloniaApp()
                .AfterSetup(_ => Avalonia.Threading.Dispatcher.UIThread.UnhandledException += (_, e) => log.Error("Unhandled exception on the UI thread", e.Exception))
                .StartWithClassicDesktopLifetime(args);
        }
        catch (Exception e)
        {
            log.Error("The launcher crashed", e);
            // Rethrown after logging so the process still ends with the original exception.
            throw;
        }
    }

    private static int CheckConfig(string path)
    {
        try
        {
            using FileStream stream = File.OpenRead(path);
            CyveRio.Launcher.Core.LauncherConfig cfg = CyveRio.Launcher.Core.LauncherConfigLoader.Load(stream, allowEnvironmentOverrides: false);
            Console.WriteLine($"launcher.config.json is good: CDN {cfg.CdnBaseUrl}, auth {cfg.AuthUrl}, {cfg.PublicKeys.Count} public key(s), product name \"{cfg.ProductName}\".");
            return 0;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException or System.Text.Json.JsonException
                                   or UriFormatException or ArgumentException or KeyNotFoundException or InvalidOperationException)
        {
            Console.Error.WriteLine("launcher.config.json is wrong: " + e.Message);
            return 1;
        }
    }

    /// <summary>
    /// Shared by Program.Main and the Avalonia designer. Exposed so the previewer finds it;
    /// nothing else should reference it.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UsePlatformDetect()
        .LogToTrace(LogEventLevel.Warning);
}

/// <summary>
/// One launcher at a time. The lock file lives in the data directory and is deleted when
/// the launcher closes it.
/// </summary>
internal static class SingleInstance
{
    public static IDisposable? TryAcquire(string lockFile)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(lockFile)!);
            // FileShare.None makes a second open fail with IOException while this stream stays
            // open; DeleteOnClose removes the file when it is disposed.
            return new FileStream(lockFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, bufferSize: 1, FileOptions.DeleteOnClose);
        }
        catch (UnauthorizedAccessException)
        {
            // A lock we can't write to isn't a good reason to refuse to run.
            return new NoLock();
        }
        catch (IOException)
        {
            // Any other IO failure is taken as another launcher holding the file.
            return null;
        }
    }

    private sealed class NoLock : IDisposable
    {
        public void Dispose() { }
    }
}

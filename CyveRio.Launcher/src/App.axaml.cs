using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using CyveRio.Launcher.Services;

namespace CyveRio.Launcher;

/// <summary>The Avalonia application: its theme and resources, and the main window from
/// <see cref="CompositionRoot"/>.</summary>
public partial class App : Application
{
    /// <summary>The log Program opened before Avalonia started.</summary>
    public static ILauncherLog StartupLog { get; set; } = null!;

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = CompositionRoot.CreateMainWindow(StartupLog);
        base.OnFrameworkInitializationCompleted();
    }
}

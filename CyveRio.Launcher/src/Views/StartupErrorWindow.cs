using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace CyveRio.Launcher.Views;

/// <summary>What the launcher shows instead of its window when it can't start: why, and where the log is.</summary>
internal static class StartupErrorWindow
{
    public static Window Create(string message, string logDirectory)
    {
        var window = new Window { Title = GameName.WindowTitle, Width = 520, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterScreen };
        var close = new Button { Content = "Close", HorizontalAlignment = HorizontalAlignment.Right };
        close.Click += (_, _) => window.Close();
        window.Content = new StackPanel
        {
            Margin = new Avalonia.Thickness(24),
            Spacing = 12,
            Children =
            {
                new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
                new SelectableTextBlock { Text = "Log folder: " + logDirectory, TextWrapping = TextWrapping.Wrap, Opacity = 0.8 },
                close,
            },
        };
        return window;
    }
}

/*
 * Once opened, the window shrinks any dimension that exceeds its screen's working area and centres
 * itself there; it also copies OffScreenMargin into Padding and handles the minimize and close
 * buttons.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace CyveRio.Launcher.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        // Fitting waits for Opened so the screen holding the window can be looked up.
        Opened += (_, _) => FitToScreen();
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        // Each OffScreenMargin change is mirrored into Padding so content is inset by the same
        // amount.
        if (change.Property == OffScreenMarginProperty)
        {
            Padding = OffScreenMargin;
        }
    }

    private void OnMinimize(object? sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void OnClose(object? sender, RoutedEventArgs e)
    {
        Close();
    }
    
    private void FitToScreen()
    {
        var screen = Screens.ScreenFromWindow(this);

        if (screen is null)
        {
            return;
        }

        var scaling = screen.Scaling;
        var workArea = screen.WorkingArea;
        // WorkingArea is in physical pixels and Width in scaled units, so a 2560-pixel area at
        // scaling 2 allows 1280.
        var workAreaWidth = workArea.Width / scaling;
        var workAreaHeight = workArea.Height / scaling;
        if (Width <= workAreaWidth && Height <= workAreaHeight)
        {
            return;
        }

        // MinWidth and MinHeight win over the work area, so the window can stay larger than a
        // small screen.
        Width = Math.Max(MinWidth, Math.Min(Width, workAreaWidth));
        Height = Math.Max(MinHeight, Math.Min(Height, workAreaHeight));
        // Math.Max(0, ...) pins an oversized window to the work area's top-left corner instead of
        // a negative offset.
        Position = new PixelPoint(
            workArea.X + Math.Max(0, (int)((workArea.Width - Width * scaling) / 2)),
            workArea.Y + Math.Max(0, (int)((workArea.Height - Height * scaling) / 2)));
    }
}

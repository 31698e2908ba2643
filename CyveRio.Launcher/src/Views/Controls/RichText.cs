using System.Windows.Input;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;

namespace CyveRio.Launcher.Views.Controls;

/// <summary>Wrapping text built from styled runs; a run with a link is a button that hands the
/// link to the view's link command.</summary>
internal static class RichText
{
    public static TextBlock Block(IEnumerable<(string Text, bool Bold, bool Italic, bool Code, Uri? Link)> runs, ICommand? linkCommand, Control owner)
    {
        var block = new SelectableTextBlock { TextWrapping = TextWrapping.Wrap, Inlines = new InlineCollection() };
        foreach (var (text, bold, italic, code, link) in runs)
        {
            if (link is not null)
            {
                var button = new Button { Content = text, Command = linkCommand, CommandParameter = link, Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand) };
                button.Theme = owner.FindResource("LinkButton") as ControlTheme;
                ToolTip.SetTip(button, link.ToString());
                block.Inlines.Add(new InlineUIContainer(button) { BaselineAlignment = BaselineAlignment.Center });
                continue;
            }
            block.Inlines.Add(new Run(text)
            {
                FontWeight = bold ? FontWeight.Bold : FontWeight.Normal,
                FontStyle = italic ? FontStyle.Italic : FontStyle.Normal,
                FontFamily = code ? new FontFamily("monospace") : FontFamily.Default,
            });
        }
        return block;
    }

    public static TextBlock Heading(TextBlock block, int level)
    {
        block.FontWeight = FontWeight.Bold;
        block.FontSize = level <= 2 ? 18 : 15;
        block.Margin = new Avalonia.Thickness(0, 8, 0, 0);
        return block;
    }

    public static Control Indent(Control item, string marker, int depth)
    {
        var row = new DockPanel { Margin = new Avalonia.Thickness(12 + 16 * depth, 0, 0, 0) };
        var bullet = new TextBlock { Text = marker, Margin = new Avalonia.Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Top };
        DockPanel.SetDock(bullet, Dock.Left);
        row.Children.Add(bullet);
        row.Children.Add(item);
        return row;
    }
}

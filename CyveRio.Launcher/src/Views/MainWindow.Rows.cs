/*
 * Builds the main window's row controls in code. The controls hold no data of their own: every
 * shown value comes from bindings on the row's DataContext. CreateNewsRow places a themed button
 * over a four-column grid, and CreateStatusRow builds a horizontal dot-and-text line. Appearance
 * comes from style classes and from window resources looked up by key, and a missing resource is
 * skipped instead of raising an error.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using CyveRio.Launcher.Views.Controls;

namespace CyveRio.Launcher.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Builds one news entry as a button whose bindings resolve against the row's DataContext,
        /// so the same control works for any item exposing OpenCommand, DateText, IsNew, Title, Summary
        /// and HasSummary.
        /// </summary>
        private Control CreateNewsRow()
        {
            var button = new Button();
            // If no NewsRow theme resolves, the button keeps its default theme.
            if (this.FindResource("NewsRow") is ControlTheme rowTheme)
            {
                button.Theme = rowTheme;
            }
            button.Bind(Button.CommandProperty, new Binding("OpenCommand"));

            // The columns hold the date, the New tag, the text and the chevron. Only the text
            // column is star-sized, so it takes the leftover width while the other three fit their
            // content.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto")
            };
            button.Content = grid;

            var dateText = new CasedText();
            dateText.Classes.Add("newsDate");
            dateText.Classes.Add("rowDate");
            dateText.Bind(CasedText.ValueProperty, new Binding("DateText"));
            // The date has no Grid.SetColumn call, so it falls into column 0 by default.
            grid.Children.Add(dateText);

            var newTag = new Border();
            Grid.SetColumn(newTag, 1);
            newTag.Classes.Add("newTag");
            newTag.Classes.Add("rowTag");
            // When IsNew is false the tag is hidden, so its Auto column collapses to nothing.
            newTag.Bind(Visual.IsVisibleProperty, new Binding("IsNew"));
            var newTagText = new CasedText();
            newTagText.Classes.Add("newTag");
            newTagText.Value = "New";
            newTag.Child = newTagText;
            grid.Children.Add(newTag);

            var textPanel = new StackPanel();
            Grid.SetColumn(textPanel, 2);
            var title = new TextBlock();
            title.Classes.Add("newsRowTitle");
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            textPanel.Children.Add(title);
            var summary = new TextBlock();
            summary.Classes.Add("newsRowSummary");
            summary.Bind(TextBlock.TextProperty, new Binding("Summary"));
            // Hiding the summary when HasSummary is false drops its height from the stack, which
            // keeps single-line entries compact.
            summary.Bind(Visual.IsVisibleProperty, new Binding("HasSummary"));
            textPanel.Children.Add(summary);
            grid.Children.Add(textPanel);

            var chevron = new Path();
            Grid.SetColumn(chevron, 3);
            chevron.Classes.Add("newsRowChevron");
            // Without a ChevronRight geometry the path draws nothing but still sits in column 3.
            if (this.FindResource("ChevronRight") is Geometry chevronData)
            {
                chevron.Data = chevronData;
            }
            grid.Children.Add(chevron);

            return button;
        }

        private Control CreateStatusRow()
        {
            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal
            };
            row.Classes.Add("statusRow");

            var dot = new Border();
            dot.Classes.Add("statusDot");
            // The two classes are bound separately. If IsOnline and IsOffline are both false, the
            // dot keeps only its statusDot styling. If both are true, it gets both classes.
            dot.BindClass("online", new Binding("IsOnline"), null);
            dot.BindClass("offline", new Binding("IsOffline"), null);
            row.Children.Add(dot);

            var statusLine = new TextBlock();
            statusLine.Classes.Add("statusLine");
            statusLine.Bind(TextBlock.TextProperty, new Binding("Text"));
            row.Children.Add(statusLine);

            return row;
        }
    }
}

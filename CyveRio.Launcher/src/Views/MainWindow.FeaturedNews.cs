/*
 * Builds the main window's featured news card in code: a border holding a panel that stacks an
 * optional cover image, a shade and a text column of date, "New" tag, title, optional summary and
 * a read-more link. Style classes set on each element carry the look.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Styling;
using CyveRio.Launcher.Views.Controls;

namespace CyveRio.Launcher.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds the featured news card. All bindings are relative to the card's DataContext, so the
    /// caller must set it to an item exposing HasCover, Cover, DateText, IsNew, Title, Summary,
    /// HasSummary and OpenCommand.
    /// </summary>
    private Control BuildFeaturedNewsItem()
    {
        var featured = new Border();
        featured.Classes.Add("featured");
        // Toggles the "onPicture" style class with HasCover, so styles can restyle the card when a
        // cover image is shown.
        featured.BindClass("onPicture", new Binding("HasCover"), null);
        // Caps the card at the visible height of the nearest ScrollViewer ancestor, so it never
        // grows taller than the viewport. Without such an ancestor the binding has no source.
        featured.Bind(Border.MaxHeightProperty, new Binding("Viewport.Height")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ScrollViewer)
            }
        });

        // A Panel overlays its children, so the image, shade and text occupy the same space and
        // later children draw on top.
        var panel = new Panel();
        featured.Child = panel;

        var image = new Image();
        image.Classes.Add("featuredImage");
        image.Bind(Image.SourceProperty, new Binding("Cover"));
        image.Bind(Image.IsVisibleProperty, new Binding("HasCover"));
        panel.Children.Add(image);

        // Drawn between the image and the text, and shown only with a cover.
        var shade = new Border();
        shade.Classes.Add("featuredShade");
        shade.Bind(Border.IsVisibleProperty, new Binding("HasCover"));
        panel.Children.Add(shade);

        var text = new StackPanel();
        text.Classes.Add("featuredText");
        panel.Children.Add(text);

        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal
        };
        text.Children.Add(header);

        var date = new CasedText();
        date.Classes.Add("newsDate");
        date.Bind(CasedText.ValueProperty, new Binding("DateText"));
        header.Children.Add(date);

        var newTag = new Border();
        newTag.Classes.Add("newTag");
        newTag.Bind(Border.IsVisibleProperty, new Binding("IsNew"));
        var newTagText = new CasedText();
        newTagText.Classes.Add("newTag");
        newTagText.Value = "New";
        newTag.Child = newTagText;
        header.Children.Add(newTag);

        var title = new CasedText();
        title.Classes.Add("newsTitle");
        title.Classes.Add("featuredTitle");
        title.Bind(CasedText.ValueProperty, new Binding("Title"));
        text.Children.Add(title);

        var summary = new TextBlock();
        summary.Classes.Add("featuredSummary");
        summary.Bind(TextBlock.TextProperty, new Binding("Summary"));
        summary.Bind(TextBlock.IsVisibleProperty, new Binding("HasSummary"));
        text.Children.Add(summary);

        var readMore = new Button();
        readMore.Classes.Add("newsLink");
        // The "as" cast leaves Theme null, and so the default button theme, if the resource is
        // missing or not a ControlTheme.
        readMore.Theme = this.FindResource("LinkButton") as ControlTheme;
        readMore.Content = "Read more";
        // Clicking runs the item's own OpenCommand.
        readMore.Bind(Button.CommandProperty, new Binding("OpenCommand"));
        text.Children.Add(readMore);

        return featured;
    }
}

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using CyveRio.Launcher.Views.Controls;

namespace CyveRio.Launcher.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds the reader panel; every binding is by name, so the bound view model must expose
    /// these property and command names or the value stays unset.
    /// </summary>
    private static Control BuildNewsReader()
    {
        var root = new DockPanel();

        var dateText = new CasedText();
        root.Children.Add(dateText);
        DockPanel.SetDock(dateText, Dock.Top);
        dateText.Classes.Add("newsDate");
        dateText.Bind(CasedText.ValueProperty, new Binding("DateText"));

        var titleText = new CasedText();
        root.Children.Add(titleText);
        DockPanel.SetDock(titleText, Dock.Top);
        titleText.Classes.Add("dialogTitle");
        titleText.Classes.Add("readerTitle");
        titleText.Bind(CasedText.ValueProperty, new Binding("Title"));

        // Added last and given no dock, so as the DockPanel's last child it fills the space
        // left below the date and title.
        var scrollViewer = new ScrollViewer();
        root.Children.Add(scrollViewer);
        scrollViewer.Classes.Add("dialogScroll");
        // With horizontal scrolling disabled, the body is measured to the viewport width, so
        // long summary text wraps instead of running off to the side.
        scrollViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;

        var body = new StackPanel();
        scrollViewer.Content = body;
        body.Classes.Add("readerBody");

        var image = new Image();
        body.Children.Add(image);
        image.Classes.Add("newsImage");
        image.Bind(Image.SourceProperty, new Binding("Image"));
        image.Bind(Visual.IsVisibleProperty, new Binding("HasImage"));

        var summaryText = new TextBlock();
        body.Children.Add(summaryText);
        summaryText.Classes.Add("newsBody");
        summaryText.Bind(TextBlock.TextProperty, new Binding("Summary"));
        summaryText.Bind(Visual.IsVisibleProperty, new Binding("HasSummary"));

        var contentView = new NewsContentView();
        body.Children.Add(contentView);
        contentView.Bind(NewsContentView.TextProperty, new Binding("Content"));
        contentView.Bind(NewsContentView.PicturesProperty, new Binding("Pictures"));
        contentView.Bind(NewsContentView.LinkCommandProperty, new Binding("OpenContentLinkCommand"));
        contentView.Bind(Visual.IsVisibleProperty, new Binding("IsFormatted"));

        var linkButton = new Button();
        body.Children.Add(linkButton);
        linkButton.Classes.Add("newsLink");
        // The theme comes from a resource lookup that follows the button's place in the tree,
        // so it can resolve only once the button is attached to it.
        linkButton.Bind(StyledElement.ThemeProperty, linkButton.GetResourceObservable("LinkButton"));
        linkButton.Content = "Open link";
        linkButton.Bind(Visual.IsVisibleProperty, new Binding("HasLink"));
        linkButton.Bind(Button.CommandProperty, new Binding("OpenLinkCommand"));
        // The tooltip shows the raw link so the target can be checked before opening it.
        linkButton.Bind(ToolTip.TipProperty, new Binding("Link"));

        return root;
    }
}

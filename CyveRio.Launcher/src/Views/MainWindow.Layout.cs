/*
 * Builds the launcher's main window entirely in code, binding each element by path to the window's
 * DataContext. Elements passed through Named are registered in a local name scope, which is
 * attached to the window and completed only after the whole tree is built. Dialogs are overlays
 * added after the body, so they draw above it when their open flag is true.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Chrome;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Platform;
using Avalonia.Styling;
using CyveRio.Launcher.ViewModels;
using CyveRio.Launcher.Views.Controls;

namespace CyveRio.Launcher.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Later children of a Panel or Grid cell draw above earlier ones, so the caption buttons are
    /// added last to stay on top.
    /// </summary>
    private void InitializeComponent()
    {
        var names = new NameScope();

        this.Bind(TitleProperty, new Binding("WindowTitle"));
        Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://CyveRio.Launcher/Assets/AppIcon.ico")));
        Width = 960;
        Height = 600;
        MinWidth = 800;
        MinHeight = 500;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ExtendClientAreaToDecorationsHint = true;
        WindowDecorations = WindowDecorations.BorderOnly;

        var escape = new KeyBinding { Gesture = KeyGesture.Parse("Escape") };
        escape.Bind(KeyBinding.CommandProperty, new Binding("DataContext.CloseOverlayCommand") { Source = this });
        KeyBindings.Add(escape);

        var root = new Panel();
        Content = root;
        root.Children.Add(new Border { Classes = { "glow" } });

        var layout = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto") };
        root.Children.Add(layout);

        // Top bar with logo and menu
        var topBar = Named(names, new Border { Classes = { "topBar" } }, "TopBar");
        Grid.SetRow(topBar, 0);
        WindowDecorationProperties.SetElementRole(topBar, WindowDecorationsElementRole.TitleBar);
        layout.Children.Add(topBar);

        var topGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        topBar.Child = topGrid;
        topGrid.Children.Add(new ContentControl { Theme = FindTheme("Logo") });

        var menuButton = Named(names, new Button
        {
            Classes = { "besideCaption" },
            Theme = FindTheme("ToolbarButton"),
            Content = "Menu",
            VerticalAlignment = VerticalAlignment.Center,
        }, "MenuButton");
        Grid.SetColumn(menuButton, 2);
        WindowDecorationProperties.SetElementRole(menuButton, WindowDecorationsElementRole.User);
        var menu = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedRight };
        menu.Items.Add(CreateMenuItem("Repair", "RepairCommand"));
        menu.Items.Add(CreateMenuItem("Patch notes", "ShowPatchNotesCommand"));
        menu.Items.Add(CreateMenuItem("Install folder", "ChangeInstallFolderCommand"));
        menu.Items.Add(CreateMenuItem("Open logs", "OpenLogsCommand"));
        menu.Items.Add(CreateMenuItem("About", "ShowAboutCommand"));
        menuButton.Flyout = menu;
        topGrid.Children.Add(menuButton);

        // Body: news on the left, side panel on the right
        var body = new Grid();
        Grid.SetRow(body, 1);
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = (GridLength)this.FindResource("SidePanelWidth")! });
        layout.Children.Add(body);

        var newsArea = new Grid { Classes = { "newsArea" }, RowDefinitions = new RowDefinitions("Auto,*") };
        Grid.SetColumn(newsArea, 0);
        body.Children.Add(newsArea);

        var newsHeader = new CasedText { Classes = { "section" }, Value = "News" };
        Grid.SetRow(newsHeader, 0);
        newsArea.Children.Add(newsHeader);

        var newsMessage = Named(names, new TextBlock { Classes = { "message" } }, "NewsMessage");
        Grid.SetRow(newsMessage, 1);
        newsMessage.Bind(TextBlock.TextProperty, new Binding("NewsMessage"));
        newsMessage.Bind(IsVisibleProperty, new Binding("HasNewsMessage"));
        newsArea.Children.Add(newsMessage);

        var newsScroll = Named(names, new ScrollViewer(), "NewsScroll");
        Grid.SetRow(newsScroll, 1);
        newsScroll.Bind(IsVisibleProperty, new Binding("!HasNewsMessage"));
        newsScroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        newsArea.Children.Add(newsScroll);

        var newsList = new StackPanel();
        newsScroll.Content = newsList;

        var featuredNews = Named(names, new ContentControl(), "FeaturedNews");
        featuredNews.Bind(ContentControl.ContentProperty, new Binding("FeaturedNews"));
        featuredNews.ContentTemplate = new FuncDataTemplate<NewsItemViewModel>((_, _) => BuildFeaturedNewsItem());
        newsList.Children.Add(featuredNews);

        var earlier = new CasedText { Classes = { "label", "earlier" }, Value = "Earlier" };
        earlier.Bind(IsVisibleProperty, new Binding("HasOlderNews"));
        newsList.Children.Add(earlier);

        var olderNews = Named(names, new ItemsControl(), "OlderNews");
        olderNews.Bind(ItemsControl.ItemsSourceProperty, new Binding("OlderNews"));
        olderNews.ItemTemplate = new FuncDataTemplate<NewsItemViewModel>((_, _) => CreateNewsRow());
        newsList.Children.Add(olderNews);

        var sidePanel = new Border { Classes = { "sidePanel" } };
        Grid.SetColumn(sidePanel, 1);
        body.Children.Add(sidePanel);

        var sideScroll = new ScrollViewer { Classes = { "sideScroll" }, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        sidePanel.Child = sideScroll;

        var side = new StackPanel();
        sideScroll.Content = side;
        side.Children.Add(new CasedText { Classes = { "section" }, Value = "Server status" });

        var statusList = Named(names, new ItemsControl(), "StatusList");
        statusList.Bind(ItemsControl.ItemsSourceProperty, new Binding("StatusLines"));
        statusList.ItemTemplate = new FuncDataTemplate<StatusLineViewModel>((_, _) => CreateStatusRow());
        side.Children.Add(statusList);

        side.Children.Add(CreateButton("Read patch notes", "SecondaryButton", "ShowPatchNotesCommand", "sideAction"));
        side.Children.Add(new CasedText { Classes = { "label", "spaced" }, Value = "Install folder" });
        side.Children.Add(CreatePathBox(new TextBlock(), "InstallDirText"));
        side.Children.Add(CreateButton("Change", "LinkButton", "ChangeInstallFolderCommand", "underPath"));
        side.Children.Add(new CasedText { Classes = { "label", "spaced" }, Value = "Version" });
        var version = new TextBlock { Classes = { "value" } };
        version.Bind(TextBlock.TextProperty, new Binding("VersionText"));
        side.Children.Add(version);

        // Footer with progress and play buttons
        var footer = new Border { Classes = { "footer" } };
        Grid.SetRow(footer, 2);
        layout.Children.Add(footer);

        var footerGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
        footer.Child = footerGrid;

        var progress = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(progress, 0);
        footerGrid.Children.Add(progress);

        var progressText = Named(names, new TextBlock { Classes = { "progressText" } }, "ProgressText");
        progressText.BindClass("error", new Binding("ProgressIsError"), null);
        progressText.Bind(TextBlock.TextProperty, new Binding("ProgressText"));
        progress.Children.Add(progressText);

        var progressBar = new ProgressBar { Minimum = 0, Maximum = 100 };
        progressBar.Bind(RangeBase.ValueProperty, new Binding("ProgressPercent"));
        progressBar.Bind(ProgressBar.IsIndeterminateProperty, new Binding("IsProgressIndeterminate"));
        progress.Children.Add(progressBar);

        var secondaryPlay = Named(names, CreateButton("Play", "SecondaryButton", "PlayCommand", "secondaryPlay"), "SecondaryPlayButton");
        Grid.SetColumn(secondaryPlay, 1);
        secondaryPlay.Bind(IsVisibleProperty, new Binding("ShowSecondaryPlay"));
        footerGrid.Children.Add(secondaryPlay);

        var mainButton = Named(names, new Button { Classes = { "bigButton" }, Theme = FindTheme("MainButton") }, "MainButton");
        Grid.SetColumn(mainButton, 2);
        mainButton.Bind(ContentControl.ContentProperty, new Binding("MainButtonText"));
        mainButton.Bind(Button.CommandProperty, new Binding("MainActionCommand"));
        footerGrid.Children.Add(mainButton);

        // First start dialog
        var firstStart = new StackPanel();
        var firstStartTitle = new CasedText { Classes = { "dialogTitle" } };
        firstStartTitle.Bind(CasedText.ValueProperty, new Binding("InstallTitle"));
        firstStart.Children.Add(firstStartTitle);
        firstStart.Children.Add(new TextBlock
        {
            Classes = { "dialogText" },
            Text = "Choose the folder for the game's files. You can move it later from the menu.",
        });
        firstStart.Children.Add(new CasedText { Classes = { "label" }, Value = "Install folder" });

        var folderRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        folderRow.Children.Add(CreatePathBox(Named(names, new TextBlock(), "FirstStartFolder"), "FirstStartFolder"));
        var chooseFolder = CreateButton("Change", "SecondaryButton", "ChooseFirstStartFolderCommand", "besidePath");
        Grid.SetColumn(chooseFolder, 1);
        folderRow.Children.Add(chooseFolder);
        firstStart.Children.Add(folderRow);

        var firstStartButtons = new StackPanel { Classes = { "dialogButtons", "afterFields" } };
        firstStartButtons.Children.Add(CreateButton("Install", "MainButton", "ConfirmFirstStartCommand"));
        firstStart.Children.Add(firstStartButtons);

        var firstStartPanel = new Panel();
        firstStartPanel.Children.Add(firstStart);
        layout.Children.Add(CreateOverlay("IsFirstStartOpen", new Border { Classes = { "dialog" }, Child = firstStartPanel }));

        // Patch notes dialog
        var patchNotesDock = new DockPanel();
        var patchNotesButtons = new StackPanel { Classes = { "dialogButtons" } };
        DockPanel.SetDock(patchNotesButtons, Dock.Bottom);
        patchNotesButtons.Children.Add(CreateButton("Close", "PrimaryButton", "ClosePatchNotesCommand"));
        patchNotesDock.Children.Add(patchNotesButtons);

        var patchNotesTitle = new CasedText { Classes = { "dialogTitle" } };
        DockPanel.SetDock(patchNotesTitle, Dock.Top);
        patchNotesTitle.Bind(CasedText.ValueProperty, new Binding("PatchNotesTitle"));
        patchNotesDock.Children.Add(patchNotesTitle);

        var patchNotesScroll = new ScrollViewer { Classes = { "dialogScroll" }, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        var patchNotes = Named(names, new MarkdownView(), "PatchNotes");
        patchNotes.Bind(MarkdownView.MarkdownProperty, new Binding("PatchNotesMarkdown"));
        patchNotes.Bind(MarkdownView.LinkCommandProperty, new Binding("OpenLinkCommand"));
        patchNotesScroll.Content = patchNotes;
        patchNotesDock.Children.Add(patchNotesScroll);

        layout.Children.Add(CreateOverlay("IsPatchNotesOpen", new Border { Classes = { "dialog" }, Child = patchNotesDock }));

        // News reader dialog
        var readerDock = new DockPanel();
        var readerButtons = new StackPanel { Classes = { "dialogButtons" } };
        DockPanel.SetDock(readerButtons, Dock.Bottom);
        readerButtons.Children.Add(Named(names, CreateButton("Close", "PrimaryButton", "CloseNewsCommand"), "CloseNewsButton"));
        readerDock.Children.Add(readerButtons);

        var newsReader = Named(names, new ContentControl(), "NewsReader");
        newsReader.Bind(ContentControl.ContentProperty, new Binding("OpenedNews"));
        newsReader.ContentTemplate = new FuncDataTemplate<NewsItemViewModel>((_, _) => BuildNewsReader());
        readerDock.Children.Add(newsReader);

        layout.Children.Add(CreateOverlay("IsNewsOpen", new Border { Classes = { "dialog", "reader" }, Child = readerDock }));

        // About dialog
        var about = new StackPanel();
        about.Children.Add(new CasedText { Classes = { "dialogTitle" }, Value = "About" });
        var aboutName = new TextBlock { Classes = { "value" } };
        aboutName.Bind(TextBlock.TextProperty, new Binding("LauncherVersionText"));
        about.Children.Add(aboutName);
        var aboutVersion = new TextBlock { Classes = { "value" } };
        aboutVersion.Bind(TextBlock.TextProperty, new Binding("GameVersionText"));
        about.Children.Add(aboutVersion);
        about.Children.Add(new CasedText { Classes = { "label", "spaced" }, Value = "Logs" });
        about.Children.Add(CreatePathBox(new TextBlock(), "LogDirectory"));
        about.Children.Add(new TextBlock
        {
            Classes = { "dialogText", "spaced" },
            Text = "Fonts: Barlow and Barlow Condensed by The Barlow Project Authors, under the SIL Open Font License 1.1 (in the Licenses folder).",
        });

        var aboutButtons = new StackPanel { Classes = { "dialogButtons" } };
        aboutButtons.Children.Add(CreateButton("Open logs", "SecondaryButton", "OpenLogsCommand"));
        aboutButtons.Children.Add(CreateButton("Close", "PrimaryButton", "CloseAboutCommand"));
        about.Children.Add(aboutButtons);

        var aboutPanel = new Panel();
        aboutPanel.Children.Add(about);
        layout.Children.Add(CreateOverlay("IsAboutOpen", new Border { Classes = { "dialog" }, Child = aboutPanel }));

        // Caption area
        var captionDrag = new Border { Classes = { "captionDrag" } };
        captionDrag.Bind(IsVisibleProperty, new Binding("IsOverlayOpen"));
        WindowDecorationProperties.SetElementRole(captionDrag, WindowDecorationsElementRole.TitleBar);
        root.Children.Add(captionDrag);

        var captionButtons = new StackPanel { Classes = { "captionButtons" }, Orientation = Orientation.Horizontal };
        root.Children.Add(captionButtons);

        var minimizeButton = Named(names, new Button
        {
            Theme = FindTheme("CaptionButton"),
            Content = this.FindResource("CaptionMinimize"),
        }, "MinimizeButton");
        ToolTip.SetTip(minimizeButton, "Minimise");
        minimizeButton.Click += OnMinimize;
        WindowDecorationProperties.SetElementRole(minimizeButton, WindowDecorationsElementRole.User);
        captionButtons.Children.Add(minimizeButton);

        var closeButton = Named(names, new Button
        {
            Classes = { "close" },
            Theme = FindTheme("CaptionButton"),
            Content = this.FindResource("CaptionClose"),
        }, "CloseButton");
        ToolTip.SetTip(closeButton, "Close");
        closeButton.Click += OnClose;
        WindowDecorationProperties.SetElementRole(closeButton, WindowDecorationsElementRole.User);
        captionButtons.Children.Add(closeButton);

        NameScope.SetNameScope(this, names);
        names.Complete();
    }

    /// <summary>
    /// Yields null for a missing or non-theme resource.
    /// </summary>
    private ControlTheme? FindTheme(string key) => this.FindResource(key) as ControlTheme;

    private static T Named<T>(INameScope names, T element, string name) where T : StyledElement
    {
        element.Name = name;
        names.Register(name, element);
        return element;
    }

    private static MenuItem CreateMenuItem(string header, string command)
    {
        var item = new MenuItem { Header = header };
        item.Bind(MenuItem.CommandProperty, new Binding(command));
        return item;
    }

    private Button CreateButton(string content, string theme, string command, params string[] classes)
    {
        var button = new Button();
        button.Classes.AddRange(classes);
        button.Theme = FindTheme(theme);
        button.Content = content;
        button.Bind(Button.CommandProperty, new Binding(command));
        return button;
    }

    private static Border CreatePathBox(TextBlock text, string path)
    {
        text.Classes.Add("path");
        text.Bind(TextBlock.TextProperty, new Binding(path));
        // The tooltip shows the same path, so the full value can be read when hovering over the
        // box.
        text.Bind(ToolTip.TipProperty, new Binding(path));
        return new Border { Classes = { "pathBox" }, Child = text };
    }

    private static Border CreateOverlay(string isOpen, Control dialog)
    {
        var overlay = new Border { Classes = { "overlay" } };
        // Spanning all three layout rows lets the overlay cover the top bar, body and footer.
        Grid.SetRowSpan(overlay, 3);
        overlay.Bind(IsVisibleProperty, new Binding(isOpen));
        overlay.Child = dialog;
        return overlay;
    }
}

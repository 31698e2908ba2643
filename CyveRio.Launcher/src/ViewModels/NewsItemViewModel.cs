using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Media;
using CyveRio.Launcher.Core;
using CyveRio.Launcher.Services;
using CyveRio.NewsFormat;

namespace CyveRio.Launcher.ViewModels;

/// <summary>
/// A news post as the launcher shows it.
/// </summary>
public sealed partial class NewsItemViewModel : ObservableObject
{
    Action<Uri> openLink;
    Action<NewsItemViewModel>? open;

    public NewsItemViewModel(NewsItem item, bool isNew,
        Action<Uri> openLink, Action<NewsItemViewModel>? open = null)
    {
        this.openLink = openLink;
        this.open = open;
        Id = item.Id;
        Title = item.Title;
        Body = item.Body;
        DateText = Texts.Date(item.Date);
        IsNew = isNew;
        // The link is kept only when LinkRules lets it open, so HasLink and the link block follow
        // that same rule.
        Link = item.Link is { } link && LinkRules.IsOpenable(link) ? link : null;
        // A formatted post sends its pictures through the markup, and
        // the bare banner is the post's own picture — shown once, not
        // again in the footer.
        ImageUrl = item.Content is null ? item.ImageUrl : null;
        Content = item.Content;
        // A plain post has no placeholders to fill, so its pictures list stays empty and only the
        // banner is decoded for it.
        Pictures = item.Content is null ? []
            : [.. item.Pictures.Select(p =>
                new NewsPictureViewModel(p.Id, p.Url, p.Width, p.Height))];
        // What a collapsed home card shows of the post: the first line
        // of the lead paragraph for a formatted post, the whole body
        // for a plain one. A paragraph holding nothing but pictures has
        // no text to show.
        var lead = item.Content is null
            ? item.Body
            : NewsMarkup.Parse(item.Content).Blocks.OfType<NewsParagraph>()
                .Select(p => NewsMarkup.Plain(p.Runs))
                .FirstOrDefault() ?? "";
        // A post whose first paragraph is empty, or a formatted post with no paragraph at all,
        // gets an empty summary and HasSummary goes false.
        Summary = OneLine(lead);
    }

    /// <summary>
    /// Cover can come from a post picture whose Image is set later, so the owner calls this after a
    /// picture decodes to refresh the card.
    /// </summary>
    public void PicturesChanged()
    {
        OnPropertyChanged(nameof(Cover));
        OnPropertyChanged(nameof(HasCover));
    }

    /// Whitespace runs collapse to one space, so a lead paragraph of
    /// "Hello\n\nand welcome" reads as "Hello and welcome" — the card's
    /// summary is one line however the post broke its text.
    static string OneLine(string text) =>
        string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    public string Id { get; }

    public string Title { get; }

    public string Body { get; }

    public string DateText { get; }

    /// Unseen since the last run of the launcher.
    public bool IsNew { get; }

    /// The picture the feed gave the post.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasImage)),
        NotifyPropertyChangedFor(nameof(Cover)),
        NotifyPropertyChangedFor(nameof(HasCover))]
    public partial IImage? Image { get; set; }

    public bool HasImage => Image != null;

    /// <summary>
    /// The banner's picture, else the first picture the markup showed
    /// that decoded — the one a collapsed home card shows in its place.
    /// </summary>
    public IImage? Cover => Image ?? Pictures.FirstOrDefault(p => p.HasImage)?.Image;

    public bool HasCover => Cover != null;

    /// Where the post points; the block is hidden when there is none.
    public Uri? Link { get; }

    public Uri? ImageUrl { get; }

    public bool HasLink => Link != null;

    /// The structured body, when the post brought one.
    public string? Content { get; }

    public bool IsFormatted => Content != null;

    public bool IsPlain => Content == null;

    /// The pictures a formatted post placed in its own text — what the
    /// markup's placeholders stand for, in document order.
    public IReadOnlyList<NewsPictureViewModel> Pictures { get; }

    /// The pictures a card decodes — the banner's own picture when
    /// there is one, else the post's pictures.
    public IEnumerable<Uri> PictureUrls =>
        ImageUrl is { } banner
            ? new[] { banner }
            : Pictures.Select(p => p.Url);

    /// The lead as one line — what a card shows of the post.
    public string Summary { get; }

    public bool HasSummary => Summary.Length > 0;

    [RelayCommand]
    void Open() => open?.Invoke(this);

    [RelayCommand]
    void OpenLink()
    {
        if (Link != null)
        {
            openLink(Link);
        }
    }

    [RelayCommand]
    void OpenContentLink(Uri? url)
    {
        // Links inside the markup are checked here because, unlike Link, they weren't filtered
        // when the post was built.
        if (url is { } target && LinkRules.IsOpenable(target))
        {
            openLink(target);
        }
    }
}

/// <summary>
/// One picture a news item carries for placement in its text: its id,
/// its url, its declared dimensions if the feed gave them, and the
/// bitmap once the panel has decoded it.
/// </summary>
public sealed partial class NewsPictureViewModel(
    string id, Uri url, int? width, int? height) : ObservableObject
{
    public string Id { get; } = id;

    public Uri Url { get; } = url;

    public int? Width { get; } = width;

    public int? Height { get; } = height;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasImage))]
    public partial IImage? Image { get; set; }

    public bool HasImage => Image != null;
}

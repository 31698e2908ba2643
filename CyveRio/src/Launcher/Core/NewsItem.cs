namespace CyveRio.Launcher.Core;

/// <summary>
/// One news post. <paramref name="Content"/> is the post's news markup, when it brought one;
/// <paramref name="Pictures"/> are the pictures that markup places by id.
/// </summary>
public sealed record NewsItem(string Id, string Title, string Body, DateOnly Date, Uri? Link, Uri? ImageUrl,
    string? Content, IReadOnlyList<NewsItemPicture> Pictures);

/// <summary>A picture a post's markup places by <paramref name="Id"/>, with its size when the feed gave it.</summary>
public sealed record NewsItemPicture(string Id, Uri Url, int? Width, int? Height);

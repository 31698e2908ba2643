namespace CyveRio.NewsFormat;

/// <summary>
/// The kind of problem found in a news item's text.
/// </summary>
public enum NewsProblemKind
{
    /// <summary>A link that can't be drawn.</summary>
    Link,
    /// <summary>A picture line that won't tell which asset to draw or where.</summary>
    Picture,
}

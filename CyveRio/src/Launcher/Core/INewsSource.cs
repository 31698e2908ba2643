namespace CyveRio.Launcher.Core;

/// <summary>Reads the news feed.</summary>
public interface INewsSource
{
    /// <summary>
    /// Returns the news items as a read-only list.
    /// </summary>
    Task<IReadOnlyList<NewsItem>> GetAsync(CancellationToken ct);
}

namespace CyveRio.NewsFormat;

/// <summary>One block of a news document, in reading order.</summary>
public abstract record NewsBlock;

/// <summary>Running text; its lines are joined with '\n'.</summary>
public sealed record NewsParagraph(IReadOnlyList<NewsRun> Runs) : NewsBlock;

/// <summary>A heading: <paramref name="Level"/> 2 for "##", 3 for "###".</summary>
public sealed record NewsHeading(int Level, IReadOnlyList<NewsRun> Runs) : NewsBlock;

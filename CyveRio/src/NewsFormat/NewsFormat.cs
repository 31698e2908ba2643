using System.Collections.Generic;
using System.Linq;

namespace CyveRio.NewsFormat;

/// <summary>A list: unnumbered (<paramref name="Numbered"/> false) or numbered, items in order.</summary>
public sealed record NewsList(bool Numbered, IReadOnlyList<NewsListItem> Items) : NewsBlock;

/// <summary>One list item. <paramref name="Number"/> is the typed number of a numbered list - kept
/// verbatim - or null for an unnumbered list, which renders as bullets.</summary>
public sealed record NewsListItem(long? Number, IReadOnlyList<NewsRun> Runs);

/// <summary>One picture line: a picture, alone on its line, with its caption carried inside it.</summary>
public sealed record NewsPicture(string ImageId, string Caption) : NewsBlock;

/// <summary>
/// A styled stretch of text: plain by default, bold for <paramref name="Bold"/>, italic for
/// <paramref name="Italic"/>, or a hyperlink - bold or italic too - when <paramref name="Link"/> is
/// set (the link's target).
/// </summary>
public sealed record NewsRun(string Text, bool Bold = false, bool Italic = false, string? Link = null);

/// <summary>One problem found in a generated news document, naming the 1-based line it starts on.</summary>
public sealed record NewsProblem(NewsProblemKind Kind, int Line);

/// <summary>A news document, parsed: its ordered blocks, the picture ids in document order, and the
/// problems found.</summary>
public sealed record NewsDocument(
    IReadOnlyList<NewsBlock> Blocks,
    IReadOnlyList<string> PictureIds,
    IReadOnlyList<NewsProblem> Problems)
    {
        /// <summary>Lines carrying a picture.</summary>
        public int PictureLines => this.Blocks.Count(b => b is NewsPicture);
    }

namespace CyveRio.Launcher.Markdown;

/// <summary>A block of parsed Markdown. A block's inline content is held, not drawn: rendering
/// it is the view's business.</summary>
public abstract record MdBlock;

/// <summary>
/// Level is kept as parsed; nothing here checks it is within 1 to 6.
/// </summary>
public sealed record MdHeading(int Level, IReadOnlyList<MdInline> Inlines) : MdBlock;
public sealed record MdParagraph(IReadOnlyList<MdInline> Inlines) : MdBlock;

/// <param name="Depth">How far the bullet is indented: zero for first-level lists.</param>
/// <param name="Number">The printed number for an ordered item, or <c>null</c> for a bullet.</param>
public sealed record MdListItem(int Depth, int? Number, IReadOnlyList<MdInline> Inlines) : MdBlock;
/// <summary>
/// Text keeps the fenced lines verbatim, joined with '\n'; the fence lines themselves are not
/// included.
/// </summary>
public sealed record MdCode(string Text) : MdBlock;

/// <summary>A horizontal rule: asset boundaries in GitHub release notes.</summary>
public sealed record MdRule : MdBlock;

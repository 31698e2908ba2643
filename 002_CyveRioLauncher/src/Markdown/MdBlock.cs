namespace CyveRio.Launcher.Markdown;

/// <summary>A block of parsed Markdown. A block's inline content is held, not drawn: rendering
/// it is the view's business.</summary>
public abstract record MdBlock;

/// <summary>
/// Level is kept as parsed; nothing here checks it is within 1 to 6.
/// </summary>
public sealed record MdHeading(int Level, IReadOnlyList<MdInline> Inlines) : MdBlock;

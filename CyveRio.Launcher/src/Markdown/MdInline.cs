namespace CyveRio.Launcher.Markdown;

/// <summary>An inline run of text with its emphasis; <see cref="Link"/> makes it a hyperlink.</summary>
public sealed record MdInline(
    string Text,
    bool Bold = false,
    bool Italic = false,
    bool Code = false,
    Uri? Link = null);

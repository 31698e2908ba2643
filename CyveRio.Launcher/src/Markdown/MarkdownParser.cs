/*
 * Turns markdown text into a flat list of blocks (paragraphs, headings, list items with a depth
 * and an optional number, code blocks and rules), and then turns each block's text into styled
 * inline runs. Parse reads the lines once, holding a pending paragraph, a pending list item and a
 * stack of list indents; each line that starts a block first flushes whatever is pending.
 * ParseInlines calls itself for emphasis and link labels, passing bold, italic and link state down
 * to the inner text, and Merge then joins neighbouring runs with equal styling. Link targets go
 * through SafeLink, so only openable absolute URIs become links.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace CyveRio.Launcher.Markdown;

/// <summary>
/// The GitHub release notes and the assets log are a few CommonMark constructs only. The parser is
/// pure so the renderer is, and unsupported markup degrades to plain text rather than failing.
/// </summary>
public static partial class MarkdownParser
{
    /// <summary>
    /// Up to three leading spaces, then one to six hashes for the level, optional text, and an
    /// optional closing hash run that is dropped: "## Fixes ##" gives level 2 with text "Fixes".
    /// </summary>
    [GeneratedRegex(@"^ {0,3}(#{1,6})(?:[ \t]+(.*?))?(?:[ \t]+#+)?[ \t]*$")]
    private static partial Regex HeadingLine();

    [GeneratedRegex(@"^([ \t]*)([-*+])[ \t]+(.*)$")]
    private static partial Regex BulletLine();

    /// <summary>
    /// At most nine digits, so the int.Parse below cannot overflow; either '.' or ')' ends the
    /// number.
    /// </summary>
    [GeneratedRegex(@"^([ \t]*)(\d{1,9})[.)][ \t]+(.*)$")]
    private static partial Regex NumberedLine();

    /// <summary>
    /// Three or more of the same character, with spaces allowed between them, such as "***" or "- -
    /// -".
    /// </summary>
    [GeneratedRegex(@"^ {0,3}([-*_])(?:[ \t]*\1){2,}[ \t]*$")]
    private static partial Regex RuleLine();

    /// <summary>
    /// Only the opening marker is captured; any info string after it is ignored.
    /// </summary>
    [GeneratedRegex(@"^ {0,3}(```|~~~)")]
    private static partial Regex FenceLine();

    public static IReadOnlyList<MdBlock> Parse(string markdown)
    {
        var blocks = new List<MdBlock>();
        if (string.IsNullOrWhiteSpace(markdown))
            return blocks;

        var lines = markdown.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        var paragraph = new StringBuilder();
        // Indent widths of the open list levels, innermost last; its count minus one is the depth
        // of the current item.
        var listIndents = new List<int>();
        StringBuilder? item = null;
        int itemDepth = 0;
        int? itemNumber = null;

        void FlushParagraph()
        {
            if (paragraph.Length > 0)
                blocks.Add(new MdParagraph(ParseInlines(paragraph.ToString())));
            paragraph.Clear();
        }

        void FlushItem()
        {
            if (item != null)
                blocks.Add(new MdListItem(itemDepth, itemNumber, ParseInlines(item.ToString())));
            item = null;
        }

        void EndList()
        {
            FlushItem();
            listIndents.Clear();
        }

        for (int i = 0; i < lines.Length; i++)
        {
            string line = lines[i];

            var fence = FenceLine().Match(line);
            if (fence.Success)
            {
                FlushParagraph();
                EndList();
                var code = new StringBuilder();
                // The block ends at the first line whose trimmed start repeats the opening marker;
                // an unclosed fence takes in the rest of the text. The closing line is skipped by
                // the loop's own increment after the continue.
                i++;
                while (i < lines.Length && !lines[i].TrimStart().StartsWith(fence.Groups[1].Value, StringComparison.Ordinal))
                {
                    code.Append(code.Length > 0 ? "\n" : "").Append(lines[i]);
                    i++;
                }
                blocks.Add(new MdCode(code.ToString()));
                continue;
            }

            if (string.IsNullOrWhiteSpace(line))
            {
                FlushParagraph();
                FlushItem();
                // A blank line ends the list unless the next non-blank line is another list item:
                // then the list keeps its level stack so the nesting depth carries on.
                if (!NextNonBlankIsListLine(lines, i + 1))
                    listIndents.Clear();
                continue;
            }

            // Rules are tested before bullets, so "- - -" or "* * *" becomes a rule and not a list
            // item.
            if (RuleLine().IsMatch(line))
            {
                FlushParagraph();
                EndList();
                blocks.Add(new MdRule());
                continue;
            }

            var heading = HeadingLine().Match(line);
            if (heading.Success)
            {
                FlushParagraph();
                EndList();
                blocks.Add(new MdHeading(heading.Groups[1].Length, ParseInlines(heading.Groups[2].Value)));
                continue;
            }

            var bullet = BulletLine().Match(line);
            var numbered = bullet.Success ? Match.Empty : NumberedLine().Match(line);
            if (bullet.Success || numbered.Success)
            {
                var marker = bullet.Success ? bullet : numbered;
                FlushParagraph();
                FlushItem();

                // With items at indents 0, 2 and 4 the stack is [0,2,4], giving depths 0, 1 and 2.
                // A following item at indent 2 pops 4 and gets depth 1. An item at indent 1 after
                // [0,2] pops 2 and pushes 1, giving [0,1] and depth 1.
                int indent = IndentWidth(marker.Groups[1].Value);
                while (listIndents.Count > 0 && indent < listIndents[^1])
                    listIndents.RemoveAt(listIndents.Count - 1);
                if (listIndents.Count == 0 || indent > listIndents[^1])
                    listIndents.Add(indent);

                // The stack can grow deeper, but the reported depth is capped at 5.
                itemDepth = Math.Min(listIndents.Count - 1, 5);
                itemNumber = numbered.Success
                    ? int.Parse(marker.Groups[2].Value, CultureInfo.InvariantCulture)
                    : null;
                item = new StringBuilder(marker.Groups[3].Value.Trim());
                continue;
            }

            // Any other non-blank line after an item is joined to it with a space, whatever its
            // indent.
            if (item != null)
            {
                // A wrapped line continues the previous item.
                item.Append(' ').Append(line.Trim());
                continue;
            }

            if (listIndents.Count > 0)
                listIndents.Clear();

            // Block quote markers are stripped, so quoted lines become ordinary paragraph text;
            // paragraph lines are joined with single spaces.
            string text = line.Trim();
            if (text.StartsWith('>'))
                text = text.TrimStart('>').Trim();
            if (paragraph.Length > 0)
                paragraph.Append(' ');
            paragraph.Append(text);
        }

        // At most one of these is pending, because starting an item flushes the paragraph and
        // paragraph text is only added while no item is open.
        FlushParagraph();
        FlushItem();
        return blocks;
    }

    /// <summary>
    /// Only blank lines are skipped; the first other line decides the answer.
    /// </summary>
    private static bool NextNonBlankIsListLine(string[] lines, int from)
    {
        for (int i = from; i < lines.Length; i++)
        {
            if (string.IsNullOrWhiteSpace(lines[i]))
                continue;
            return BulletLine().IsMatch(lines[i]) || NumberedLine().IsMatch(lines[i]);
        }
        return false;
    }

    /// <summary>
    /// A tab counts as four columns and any other character as one.
    /// </summary>
    private static int IndentWidth(string indent) => indent.Sum(c => c == '\t' ? 4 : 1);

    /// <summary>Inline runs of emphasis, links and code; markup never crosses a line here.</summary>
    public static IReadOnlyList<MdInline> ParseInlines(string text)
    {
        var runs = new List<MdInline>();
        ParseInlines(text, bold: false, italic: false, link: null, runs);
        return Merge(runs);
    }

    /// <summary>
    /// Styles only build up as the recursion goes deeper. While a link is set, further links and
    /// autolinks are left as literal text.
    /// </summary>
    private static void ParseInlines(string text, bool bold, bool italic, Uri? link, List<MdInline> runs)
    {
        var current = new StringBuilder();
        void Flush()
        {
            if (current.Length > 0)
                runs.Add(new MdInline(current.ToString(), bold, italic, Link: link));
            current.Clear();
        }

        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            // A backslash escapes only the listed punctuation; before any other character it stays
            // in the text.
            if (c == '\\' && i + 1 < text.Length && IsEscapable(text[i + 1]))
            {
                current.Append(text[++i]);
            }
            else if (c == '`')
            {
                // A code span runs to the next backtick and its content is kept verbatim, with no
                // escapes or emphasis; if there is no later backtick, this one is literal.
                int close = text.IndexOf('`', i + 1);
                if (close > i)
                {
                    Flush();
                    runs.Add(new MdInline(text[(i + 1)..close], bold, italic, Code: true, link));
                    i = close;
                }
                else current.Append(c);
            }
            else if (c == '[' && link == null && TryLink(text, i, out var label, out var url, out var next))
            {
                // The label is parsed with the link as its state. When SafeLink rejects the
                // target, the label appears as unlinked text and the bracket markup is dropped.
                // next - 1 is used because the loop increments i.
                Flush();
                ParseInlines(label, bold, italic, url, runs);
                i = next - 1;
            }
            else if (c == '<' && link == null)
            {
                int close = text.IndexOf('>', i + 1);
                // An autolink needs an openable absolute URI between the brackets; otherwise the
                // '<' stays as text.
                if (close > i && SafeLink(text[(i + 1)..close]) is { } auto)
                {
                    Flush();
                    runs.Add(new MdInline(text[(i + 1)..close], bold, italic, Link: auto));
                    i = close;
                }
                else current.Append(c);
            }
            else if (c is '*' or '_')
            {
                // For "**bold** x", the marker is "**" and the closing is found at 6. The inner
                // "bold" is parsed with bold set, and i moves to 7.
                bool doubled = i + 1 < text.Length && text[i + 1] == c;
                string marker = doubled ? new string(c, 2) : c.ToString();
                // Emphasis inside a word is literal: file_name_c is not italic.
                int close = c == '_' && i > 0 && char.IsLetterOrDigit(text[i - 1])
                    ? -1 : FindClosing(text, i + marker.Length, marker);
                string inner = close < 0 ? "" : text[(i + marker.Length)..close];
                // Emphasis text must not start with whitespace, so "* note*" stays literal.
                if (close >= 0 && inner.Length > 0 && !char.IsWhiteSpace(inner[0]))
                {
                    Flush();
                    ParseInlines(inner, bold || doubled, italic || !doubled, link, runs);
                    i = close + marker.Length - 1;
                }
                else current.Append(c);
            }
            else current.Append(c);
        }
        Flush();
    }

    /// <summary>A closing marker that is not a doubled marker and not backslash-escaped.</summary>
    private static int FindClosing(string text, int from, string marker)
    {
        // For "*a **b** c*" with marker "*", the doubled pairs are skipped and index 10 is
        // returned, so the inner "a **b** c" becomes italic text with nested bold.
        for (int i = from; i <= text.Length - marker.Length; i++)
        {
            if (text[i] == '\\') { i++; continue; }
            if (string.CompareOrdinal(text, i, marker, 0, marker.Length) != 0)
                continue;
            if (marker.Length == 1 && i + 1 < text.Length && text[i + 1] == marker[0]) { i++; continue; }
            // A closing marker needs at least one character after the opening one and must not
            // follow whitespace.
            if (i > from && !char.IsWhiteSpace(text[i - 1]))
                return i;
        }
        return -1;
    }

    private static bool TryLink(string text, int start, out string label, out Uri? url, out int next)
    {
        label = ""; url = null; next = start;
        int depth = 0, close = -1;
        for (int i = start; i < text.Length; i++)
        {
            // Escaped characters are skipped in the label but not in the target.
            if (text[i] == '\\') { i++; continue; }
            if (text[i] == '[') depth++;
            else if (text[i] == ']' && --depth == 0) { close = i; break; }
        }
        // Text like "[x]" without "(" right after the bracket is not a link, and the '[' stays
        // literal.
        if (close < 0 || close + 1 >= text.Length || text[close + 1] != '(')
            return false;

        int end = -1, parens = 0;
        // Parentheses inside the target are counted, so the first unmatched ')' ends it.
        for (int i = close + 2; i < text.Length && end < 0; i++)
        {
            if (text[i] == '(') parens++;
            else if (text[i] == ')' && parens-- == 0) end = i;
        }
        if (end < 0) return false;

        string target = text[(close + 2)..end].Trim();
        int space = target.IndexOfAny([' ', '\t']);
        // Only the first token is kept, which drops a title such as (url "title").
        if (space > 0) target = target[..space];
        label = text[(start + 1)..close];
        url = SafeLink(target.Trim('<', '>'));
        next = end + 1;
        // This returns true even when url is null, so the link markup is still consumed.
        return true;
    }

    /// <summary>A link target that may be opened; relative and fragment links have no destination.</summary>
    public static Uri? SafeLink(string target)
        => Uri.TryCreate(target, UriKind.Absolute, out var uri) && Services.LinkRules.IsOpenable(uri) ? uri : null;

    private static bool IsEscapable(char c) => @"\`*_{}[]()#+-.!<>".Contains(c);

    /// <summary>
    /// "[x](rel) y" yields the runs "x" and " y" with identical styling and no link, and these
    /// merge into "x y".
    /// </summary>
    private static List<MdInline> Merge(List<MdInline> runs)
    {
        var merged = new List<MdInline>();
        foreach (var run in runs)
        {
            if (merged.Count > 0 && merged[^1] is var last
                && last.Bold == run.Bold && last.Italic == run.Italic && last.Code == run.Code && last.Link == run.Link)
                merged[^1] = last with { Text = last.Text + run.Text };
            else
                merged.Add(run);
        }
        return merged;
    }
}

/*
 * Parses line-based news markup into headings, lists, pictures and paragraphs, whose text becomes
 * runs marked bold, italic or linked, and gathers problems with their line numbers. Parse
 * classifies each trimmed line, collecting plain lines into a paragraph and items into a list
 * until a blank line or another block closes them. Inline text goes through the recursive Inlines,
 * which uses Closing and TryLink to find emphasis and link spans, and Merge then joins runs left
 * with equal formatting. PlainText and Plain turn a parsed document back into text, writing a
 * link's address after its words when the two differ.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace CyveRio.NewsFormat;

/// <summary>Reads news text into a <see cref="NewsDocument"/>.</summary>
/// <remarks>A backslash makes the next character literal, unknown markup
/// reaches the author as a <see cref="NewsProblem"/> rather than being
/// quietly dropped, and a link is kept as its words and its address side
/// by side instead of being replaced by one of them.</remarks>
public static partial class NewsMarkup
{
    public const int MaxPictures = 8;
    public const int MaxCaptionLength = 200;
    public const int MaxLinkLength = 2048;

    /// <summary>The scheme a picture reference must carry rather than be an
    /// address, so it can never be followed or fetched as one.</summary>
    public const string PictureScheme = "image:";

    /// <summary>
    /// Only a whole line matches: a caption with no square brackets, then "image:" and exactly 32
    /// lowercase hex digits.
    /// </summary>
    [GeneratedRegex(@"\A!\[([^\[\]]*)\]\(image:([0-9a-f]{32})\)\z", RegexOptions.CultureInvariant)]
    private static partial Regex PictureLine();

    /// <summary>
    /// Two or three '#' then a space or tab; the '#' count becomes the heading level, and a single
    /// '#' falls through to paragraph text.
    /// </summary>
    [GeneratedRegex(@"\A(#{2,3})[ \t]+(.+)\z", RegexOptions.CultureInvariant)]
    private static partial Regex HeadingLine();

    /// <summary>
    /// Needs a space or tab after the marker, so a line such as "*word*" stays emphasis, not a
    /// bullet.
    /// </summary>
    [GeneratedRegex(@"\A[-*][ \t]+(.+)\z", RegexOptions.CultureInvariant)]
    private static partial Regex BulletLine();

    /// <summary>
    /// At most nine digits, so the long.Parse below cannot overflow, followed by '.' or ')'.
    /// </summary>
    [GeneratedRegex(@"\A([0-9]{1,9})[.)][ \t]+(.+)\z", RegexOptions.CultureInvariant)]
    private static partial Regex NumberedLine();

    public static NewsDocument Parse(string? text)
    {
        List<NewsBlock> blocks = [];
        List<string> pictures = [];
        List<NewsProblem> problems = [];

        // Null and empty text both give a document with no blocks, pictures or problems.
        if (string.IsNullOrEmpty(text))
        {
            return new NewsDocument(blocks, pictures, problems);
        }

        // CRLF is turned into LF first and a lone CR after, so each line break is counted exactly
        // once in line numbers.
        string[] lines = text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n').Split('\n');
        // Paragraph lines kept with their 1-based source line, so problems inside can be traced
        // back.
        List<(string Text, int Line)> paragraph = [];
        // A null list means no list is open; numbered records which kind the open list is.
        List<NewsListItem>? items = null;
        bool numbered = false;

        void EndParagraph()
        {
            if (paragraph.Count == 0)
            {
                return;
            }

            // Joining with '\n' lets emphasis and links span lines, and lets Inlines recover a
            // line number by counting newlines from the first line.
            blocks.Add(new NewsParagraph(Inlines(string.Join('\n', paragraph.Select(entry => entry.Text)), paragraph[0].Line, problems)));
            paragraph.Clear();
        }

        void EndList()
        {
            if (items is null)
            {
                return;
            }

            blocks.Add(new NewsList(numbered, items));
            items = null;
        }

        void AddItem(bool isNumbered, long? number, string itemText, int lineNumber)
        {
            EndParagraph();
            // Switching between bullet and numbered items closes the open list, so "- a" followed
            // by "1. b" yields two lists.
            if (items is not null && numbered != isNumbered)
            {
                EndList();
            }

            items ??= [];
            numbered = isNumbered;
            items.Add(new NewsListItem(number, Inlines(itemText.Trim([' ', '\t']), lineNumber, problems)));
        }

        for (int index = 0; index < lines.Length; index++)
        {
            int lineNumber = index + 1;
            // Indentation is trimmed away, so an indented item joins the same flat list as its
            // neighbours.
            string trimmed = lines[index].Trim([' ', '\t']);

            if (trimmed.Length == 0)
            {
                EndParagraph();
                EndList();
                continue;
            }

            // A line starting "![" is either a picture block or a Picture problem; on failure it
            // falls through and stays as paragraph text.
            if (trimmed.StartsWith("![", StringComparison.Ordinal))
            {
                Match match = PictureLine().Match(trimmed);
                string caption = match.Success ? match.Groups[1].Value.Trim([' ', '\t']) : "";
                if (match.Success && caption.Length <= MaxCaptionLength)
                {
                    EndParagraph();
                    EndList();
                    string id = match.Groups[2].Value;
                    blocks.Add(new NewsPicture(id, caption));
                    // Pictures keeps each id once in first-seen order, while blocks keep every
                    // occurrence.
                    if (!pictures.Contains(id))
                    {
                        pictures.Add(id);
                    }

                    continue;
                }

                problems.Add(new NewsProblem(NewsProblemKind.Picture, lineNumber));
            }
            else
            {
                Match heading = HeadingLine().Match(trimmed);
                if (heading is { Success: true })
                {
                    EndParagraph();
                    EndList();
                    blocks.Add(new NewsHeading(heading.Groups[1].Length, Inlines(heading.Groups[2].Value.Trim([' ', '\t']), lineNumber, problems)));
                    continue;
                }

                Match bullet = BulletLine().Match(trimmed);
                if (bullet is { Success: true })
                {
                    AddItem(false, null, bullet.Groups[1].Value, lineNumber);
                    continue;
                }

                Match count = NumberedLine().Match(trimmed);
                if (count is { Success: true })
                {
                    AddItem(true, long.Parse(count.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture), count.Groups[2].Value, lineNumber);
                    continue;
                }
            }

            // A plain line ends any open list, so text directly after an item starts a paragraph
            // instead of continuing the item.
            EndList();
            paragraph.Add((trimmed, lineNumber));
        }

        // Closes whatever paragraph or list is still open when the input ends.
        EndParagraph();
        EndList();
        return new NewsDocument(blocks, pictures, problems);
    }

    /// <summary>An absolute HTTPS address a reader may follow. A user name
    /// in the address is refused, because it is the one way a readable
    /// domain can show somewhere else's.</summary>
    public static bool IsLink(string address) =>
        address.Length is > 0 and <= MaxLinkLength
        && address.All(c => !char.IsWhiteSpace(c) && !char.IsControl(c) && !char.IsSurrogate(c) && !IsDirectionControl(c))
        && address.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
        && Uri.TryCreate(address, UriKind.Absolute, out Uri? uri)
        && uri.Scheme == Uri.UriSchemeHttps
        && uri.Host.Length > 0
        && uri.UserInfo.Length == 0;

    /// <summary>What a reader who cannot have the words as written is
    /// given instead: their plain text, with a link's address after its
    /// words whenever the two disagree.</summary>
    public static string PlainText(NewsDocument document)
    {
        StringBuilder output = new();
        foreach (NewsBlock block in document.Blocks)
        {
            // Only headings, paragraphs and lists give text; pictures give an empty string and are
            // skipped, so they add no blank line.
            string text = block switch
            {
                NewsHeading heading => Plain(heading.Runs),
                NewsParagraph paragraph => Plain(paragraph.Runs),
                NewsList list => string.Join('\n', list.Items.Select(item => (item.Number is { } number ? number.ToString(System.Globalization.CultureInfo.InvariantCulture) + ". " : "- ") + Plain(item.Runs))),
                _ => "",
            };
            // Blocks are separated by one blank line; numbered items always print as "n. " even
            // when the source used ')'.
            if (text.Length > 0)
            {
                if (output.Length > 0)
                {
                    output.Append("\n\n");
                }

                output.Append(text);
            }
        }

        return output.ToString();
    }

    /// <summary>The same idea for when only the parsed words are at hand.
    /// A link keeps both of its parts whenever its words differ from its
    /// address.</summary>
    public static string Plain(IReadOnlyList<NewsRun> runs)
    {
        StringBuilder output = new();
        int index = 0;
        while (index < runs.Count)
        {
            string? link = runs[index].Link;
            if (link is null)
            {
                output.Append(runs[index++].Text);
                continue;
            }

            StringBuilder words = new();
            // Consecutive runs with the same address are gathered as one link, so a label mixing
            // bold and plain words prints once: runs "see " and "docs" linked to L give "see docs
            // (L)".
            while (index < runs.Count && runs[index].Link == link)
            {
                words.Append(runs[index++].Text);
            }

            output.Append(words);
            // An empty-label link carries its address as its words, so the address is not printed
            // twice.
            if (words.ToString() != link)
            {
                output.Append(" (").Append(link).Append(')');
            }
        }

        return output.ToString();
    }

    /// <summary>
    /// A backslash escapes only these characters; before any other character both are kept.
    /// </summary>
    private static readonly HashSet<char> AsciiPunctuation =
        ['!', '"', '#', '$', '%', '&', '\'', '(', ')', '*', '+', ',', '-', '.', '/', ':', ';', '<', '=', '>', '?', '@', '[', '\\', ']', '^', '_', '`', '{', '|', '}', '~'];

    /// <summary>
    /// Starts with no bold, italic or link, then merges runs the recursion split apart.
    /// </summary>
    private static List<NewsRun> Inlines(string text, int line, List<NewsProblem> problems)
    {
        List<NewsRun> runs = [];
        Inlines(text, false, false, null, runs, line, problems);
        return Merge(runs);
    }

    /// <summary>
    /// Recursive: the bold, italic and link state passes into nested spans, and line is the source
    /// line of text's first character.
    /// </summary>
    private static void Inlines(string text, bool bold, bool italic, string? link, List<NewsRun> runs, int line, List<NewsProblem> problems)
    {
        StringBuilder current = new();
        void Flush()
        {
            if (current.Length > 0)
            {
                runs.Add(new NewsRun(current.ToString(), bold, italic, link));
            }

            current.Clear();
        }

        for (int index = 0; index < text.Length; index++)
        {
            char c = text[index];

            // The escaped character is appended literally and skipped, so "\*" never opens
            // emphasis.
            if (c == '\\' && index + 1 < text.Length && AsciiPunctuation.Contains(text[index + 1]))
            {
                current.Append(text[++index]);
                continue;
            }

            // "![" inside text is kept as is, so its '[' is not taken as the start of a link.
            if (c == '!' && index + 1 < text.Length && text[index + 1] == '[')
            {
                current.Append("![");
                index++;
                continue;
            }

            // Link is null only outside a label, which stops links nesting inside link words.
            if (c == '[' && link is null && TryLink(text, index, out string label, out string address, out int next))
            {
                // An empty label shows the address itself, word for word and not read as markup,
                // so the words and the address then match.
                if (IsLink(address))
                {
                    Flush();
                    if (label.Length > 0)
                        Inlines(label, bold, italic, address, runs, line, problems);
                    else
                        runs.Add(new NewsRun(address, bold, italic, address));
                }
                else
                {
                    // The problem line is the span's own line, found by counting newlines before
                    // the '['; the whole bracketed source then stays as literal text.
                    problems.Add(new NewsProblem(NewsProblemKind.Link, line + Count(text, '\n', index)));
                    current.Append(text, index, next - index);
                }

                // Next is just past the ')'; one less because the loop increments.
                index = next - 1;
                continue;
            }

            // One '*' means italic, two mean bold; the opener must be followed by non-whitespace
            // and a closer found after at least one character, as in "**a**", where Closing
            // returns 3 and "a" becomes bold.
            if (c == '*')
            {
                bool doubled = index + 1 < text.Length && text[index + 1] == '*';
                int width = doubled ? 2 : 1;
                int end = Closing(text, index + width, width);
                if (end > index + width && !char.IsWhiteSpace(text[index + width]))
                {
                    Flush();
                    Inlines(text[(index + width)..end], bold || doubled, italic || !doubled, link, runs, line + Count(text, '\n', index), problems);
                    // Continues after the closing stars.
                    index = end + width - 1;
                    continue;
                }
            }

            current.Append(c);
        }

        Flush();
    }

    /// <summary>
    /// Returns the index of the closing stars for a span opened before from, or -1 when there is
    /// none.
    /// </summary>
    private static int Closing(string text, int from, int width)
    {
        for (int index = from; index <= text.Length - width; index++)
        {
            // An escaped character is skipped, so "\*" cannot close a span.
            if (text[index] == '\\')
            {
                index++;
                continue;
            }

            if (text[index] != '*')
            {
                continue;
            }

            // Width 2 needs a "**" pair; width 1 steps over a whole "**" pair, so bold inside
            // italic is not taken as its end.
            if ((width == 2 && text[index + 1] != '*') || (width == 1 && index + 1 < text.Length && text[index + 1] == '*'))
            {
                if (width == 1 && index + 1 < text.Length && text[index + 1] == '*')
                {
                    index++;
                }

                continue;
            }

            // A closer must follow a non-whitespace character and cannot be the first character of
            // the span.
            if (index > from && !char.IsWhiteSpace(text[index - 1]))
            {
                // For three stars a bold span closes on the last two, so "***a***" gives bold
                // "*a*", whose inner pass makes "a" both bold and italic.
                return width == 2 && index + 2 < text.Length && text[index + 2] == '*' ? index + 1 : index;
            }
        }

        return -1;
    }

    /// <summary>
    /// Finds "[label](address)" starting at start; label is raw, address trimmed, and next is the
    /// index just past the ')'.
    /// </summary>
    private static bool TryLink(string text, int start, out string label, out string address, out int next)
    {
        label = "";
        address = "";
        next = start;
        int depth = 0;
        int close = -1;
        // Brackets are counted for depth and escaped characters skipped, so "[a [b] c](...)"
        // closes on the outer ']'.
        for (int index = start; index < text.Length; index++)
        {
            if (text[index] == '\\')
            {
                index++;
            }
            else if (text[index] == '[')
            {
                depth++;
            }
            else if (text[index] == ']')
            {
                if (--depth == 0)
                {
                    close = index;
                    break;
                }
            }
        }

        // The '(' must follow the ']' directly, so "[a] (b)" is no link.
        if (close < 0 || close + 1 >= text.Length || text[close + 1] != '(')
        {
            return false;
        }

        int end = -1;
        int nested = 0;
        for (int index = close + 2; index < text.Length && end < 0; index++)
        {
            if (text[index] == '(')
            {
                nested++;
            }
            else if (text[index] == ')')
            {
                if (nested-- == 0)
                {
                    end = index;
                }
            }
        }

        if (end < 0)
        {
            return false;
        }

        label = text[(start + 1)..close];
        address = text[(close + 2)..end].Trim([' ', '\t']);
        next = end + 1;
        return true;
    }

    /// <summary>
    /// Counts c in text before index before; with '\n' this turns an offset into lines past the
    /// first.
    /// </summary>
    private static int Count(string text, char c, int before)
    {
        int count = 0;
        for (int index = 0; index < before; index++)
        {
            if (text[index] == c)
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// Used by IsLink to refuse any address containing one of these characters.
    /// </summary>
    private static bool IsDirectionControl(char c) => c is '\u200E' or '\u200F' or '\u061C' or '\u202A' or '\u202B' or '\u202C' or '\u202D' or '\u202E' or '\u2066' or '\u2067' or '\u2068' or '\u2069';

    /// <summary>Joins neighbouring runs the formatting left apart, because
    /// a split between them names a boundary nothing formats and an editor
    /// reading the words back would keep finding it.</summary>
    private static List<NewsRun> Merge(List<NewsRun> runs)
    {
        List<NewsRun> merged = [];
        foreach (NewsRun run in runs)
        {
            if (merged.Count > 0)
            {
                NewsRun last = merged[^1];
                // Only neighbours equal in bold, italic and link join; a linked run and the plain
                // run after it stay apart.
                if (last.Bold == run.Bold && last.Italic == run.Italic && last.Link == run.Link)
                {
                    merged[^1] = last with { Text = last.Text + run.Text };
                    continue;
                }
            }

            merged.Add(run);
        }

        return merged;
    }
}

/*
 * Cleans generated text along two paths. Exceeds and TrimToLimit check plain text against an
 * AiTextField's word and character limits and cut it to fit. ToHtml turns paragraph and break tags
 * into blank lines and newlines, strips Markdown, rebuilds tags through Sanitise and then wraps
 * each paragraph. StripTags is the plain-text path. The only state is the fixed allow lists and
 * the source-generated patterns, so every method is static and the methods can be called in any
 * order.
 */
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace RenleTra.Optimizely.ContentSeeder.Providers.Ai;

/// <summary>
/// Validates and cleans generated text before it lands in a content area, where the CMS renders
/// it as HTML without further filtering. A model constrained only by its prompt cannot be
/// trusted to respect character limits or to avoid HTML it was never asked to produce, so every
/// limit declared on an <see cref="AiTextField"/> is enforced here as well.
/// </summary>
public static partial class AiTextFormatting
{
    /// <summary>
    /// Returns true if either limit set on the field is broken, and false for a field with no
    /// limits. Words are counted by the same whitespace split that TrimToLimit uses.
    /// </summary>
    public static bool Exceeds(AiTextField field, string text)
    {
        return
            (field.MaxWords is { } words && CountWords(text) > words)
            || (field.MaxCharacters is { } characters && text.Length > characters);
    }

    /// <summary>
    /// A null separator array splits on any whitespace, so a run of spaces, tabs or newlines counts
    /// as a single gap.
    /// </summary>
    private static int CountWords(string text)
    {
        return text.Split(default(char[])!, StringSplitOptions.RemoveEmptyEntries).Length;
    }

    /// <summary>
    /// Applies the word limit first and the character limit second, so the result meets both.
    /// Rejoining the kept words with single spaces also flattens any newlines between them.
    /// </summary>
    public static string TrimToLimit(string text, AiTextField field)
    {
        if (field.MaxWords is { } maxWords)
        {
            var words = text.Split(default(char[])!, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length > maxWords)
            {
                text = string.Join(' ', words.Take(maxWords));
            }
        }

        // Words alone do not bound the length of a field: eleven words can still be hundreds of
        // characters.
        if (field.MaxCharacters is { } maxCharacters && text.Length > maxCharacters)
        {
            // Cut back to a word boundary rather than mid-word when one is reasonably close, so
            // an over-long answer does not end with a sentence that simply stops.
            text = text[..maxCharacters];
            var boundary = text.LastIndexOf(' ');
            // Example: with a limit of 20, 'The quick brown fox jumps' is cut to 'The quick brown
            // fox '. Its last space, at 19, is past 10, so the result is 'The quick brown fox'. If
            // the last space falls at or before half the limit, the hard cut stands.
            if (boundary > maxCharacters / 2)
            {
                text = text[..boundary];
            }
        }

        // TrimEnd only shortens the text, so a character limit met above still holds; dangling
        // punctuation left by either cut goes.
        return text.TrimEnd(',', ';', ':', '-', '–', '—', ' ');
    }

    /// <summary>
    /// Turns generated text into the paragraph markup a content area renders verbatim. Markdown is
    /// stripped and any HTML is reduced to an allowed set, so a model that ignores its instructions
    /// is overruled rather than allowed to ship asterisks and headings onto a live page.
    /// </summary>
    public static string ToHtml(string text, int maxParagraphs)
    {
        // Line endings are normalised so the patterns below only have to deal with a single newline.
        text = text.Replace("\r\n", "\n");

        // Line break tags are folded into the paragraph as newlines rather than turned into
        // paragraphs of their own, so the sentences either side of them stay in the same paragraph.
        text = LineBreakTag().Replace(text, "\n");

        // A model that does emit HTML usually emits paragraph tags, and once stripped that is
        // precisely a blank line between paragraphs, the unit a content area repeats.
        text = ParagraphEndTag().Replace(text, "\n\n");
        // The start-tag pattern needs whitespace or a closing bracket right after the p, so a tag
        // such as pre is left for Sanitise.
        text = ParagraphStartTag().Replace(text, string.Empty);

        text = StripMarkdown(text);
        // Sanitise runs after the paragraph tags have been removed, so the wrapping below does not
        // nest a surviving p tag inside a new one.
        text = Sanitise(text);
        // Blank lines inside a list or quote are folded, so the block stays one whole paragraph.
        text = BlockElement().Replace(text, block => ParagraphBreak().Replace(block.Value, "\n"));

        // Each non-empty paragraph is wrapped unless it is already a block element, up to the
        // requested number of paragraphs.
        return string.Concat(ParagraphBreak()
            .Split(text)
            .Select(paragraph => paragraph.Trim())
            .Where(paragraph => paragraph.Length > 0)
            .Take(Math.Max(1, maxParagraphs))
            .Select(paragraph => IsBlock(paragraph) ? paragraph : "<p>" + paragraph.Replace("\n", "<br />", StringComparison.Ordinal) + "</p>"));
    }

    /// <summary>
    /// Reduces text to the prose it carries, for fields the block renders on its own rather than
    /// inside a content area.
    /// </summary>
    public static string StripTags(string text)
    {
        // Removes everything between angle brackets and only then decodes entities, so the result
        // is plain text rather than markup.
        return WebUtility.HtmlDecode(AnyTag().Replace(text, string.Empty)).Trim();
    }

    /// <summary>
    /// Paragraphs that arrived as tags are left for the content area rather than wrapped, since the
    /// content area owns their layout and lists and headings in particular must not be nested
    /// inside a paragraph.
    /// </summary>
    private static readonly string[] BlockStarts = ["<ul", "<ol", "<h2", "<h3", "<h4", "<blockquote"];

    /// <summary>
    /// A block paragraph is returned unchanged, so its inner newlines are not turned into br tags.
    /// </summary>
    private static bool IsBlock(string paragraph)
    {
        return BlockStarts.Any(start => paragraph.StartsWith(start, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The markup a rendered page may still carry. Other tags are dropped and the text between
    /// tags is escaped, so a literal comparison such as <c>a &lt; b</c> survives as text instead
    /// of being eaten as a tag.
    /// </summary>
    private static readonly HashSet<string> AllowedTags = new(StringComparer.OrdinalIgnoreCase)
    {
        "p", "br", "strong", "b", "em", "i", "u", "ul", "ol", "li", "h2", "h3", "h4",
        "blockquote", "a",
    };

    /// <summary>
    /// Walks the tag matches in order. For each one it appends the escaped text before it and then
    /// the rebuilt tag, and finally it escapes the remaining tail. A tag that is not allowed
    /// vanishes, but the text inside it is kept as escaped text. A strong tag with a style
    /// attribute, for example, comes out as a bare strong tag.
    /// </summary>
    private static string Sanitise(string text)
    {
        var sanitised = new StringBuilder();
        var position = 0;

        foreach (Match tag in TagPattern().Matches(text))
        {
            sanitised.Append(EscapeText(text[position..tag.Index]));
            sanitised.Append(SanitiseTag(tag));
            position = tag.Index + tag.Length;
        }

        sanitised.Append(EscapeText(text[position..]));
        return sanitised.ToString();
    }

    private static string SanitiseTag(Match match)
    {
        var name = match.Groups["name"].Value.ToLowerInvariant();
        if (!AllowedTags.Contains(name))
        {
            return string.Empty;
        }

        if (match.Groups["close"].Length > 0)
        {
            return "</" + name + ">";
        }
        if (name == "br")
        {
            return "<br />";
        }
        // The vetted href is HTML-encoded, so a quote inside it cannot end the attribute. Without
        // a usable href the anchor is kept bare. Every other allowed tag loses all of its
        // attributes.
        if (name == "a")
        {
            var href = HrefOf(match.Groups["attributes"].Value);
            return href is null ? "<a>" : "<a href=\"" + WebUtility.HtmlEncode(href) + "\">";
        }
        return "<" + name + ">";
    }

    /// <summary>
    /// An anchor is rebuilt with only href, and only where the destination is relative or uses an
    /// http, https or mailto scheme.
    /// </summary>
    private static string? HrefOf(string attributes)
    {
        var match = HrefAttribute().Match(attributes);
        if (!match.Success)
        {
            return null;
        }

        // Takes whichever quoting form matched (double, single or unquoted) and trims it.
        var value = (match.Groups["double"].Success
            ? match.Groups["double"].Value
            : match.Groups["single"].Success
                ? match.Groups["single"].Value
                : match.Groups["bare"].Value).Trim();

        if (value.Length == 0)
        {
            return null;
        }
        if (!value.Contains(':', StringComparison.Ordinal))
        {
            return value;
        }
        return SafeScheme().IsMatch(value) ? value : null;
    }

    private static string EscapeText(string text)
    {
        // An ampersand that already begins a named or numeric entity ending in a semicolon is left
        // alone, and any other ampersand is escaped. Angle brackets are escaped afterwards, so 'a
        // < b' survives as text.
        return LooseAmpersand()
            .Replace(text, "&amp;")
            .Replace("<", "&lt;", StringComparison.Ordinal)
            .Replace(">", "&gt;", StringComparison.Ordinal);
    }

    internal static string StripMarkdown(string text)
    {
        // Removes only bold markers and leading heading hashes. Single asterisks, list markers and
        // links are left in place.
        return MarkdownMarkers().Replace(text, string.Empty).Trim();
    }

    [GeneratedRegex(@"<br\s*/?>", RegexOptions.IgnoreCase)]
    private static partial Regex LineBreakTag();

    [GeneratedRegex(@"</p\s*>", RegexOptions.IgnoreCase)]
    private static partial Regex ParagraphEndTag();

    [GeneratedRegex(@"<[^>]+>")]
    private static partial Regex AnyTag();

    [GeneratedRegex(@"<p(\s[^>]*)?>", RegexOptions.IgnoreCase)]
    private static partial Regex ParagraphStartTag();

    [GeneratedRegex(@"\n\s*\n")]
    private static partial Regex ParagraphBreak();

    [GeneratedRegex(@"<(ul|ol|blockquote)>.*?</\1>", RegexOptions.Singleline)]
    private static partial Regex BlockElement();

    [GeneratedRegex(@"(\*\*|__|^#{1,6}\s+)", RegexOptions.Multiline)]
    private static partial Regex MarkdownMarkers();

    /// <summary>
    /// A tag name must start with a letter and its attributes cannot contain angle brackets, so a
    /// bare less-than in prose is not matched.
    /// </summary>
    [GeneratedRegex(@"<(?<close>/?)(?<name>[a-zA-Z][a-zA-Z0-9]*)(?<attributes>\s[^<>]*)?/?>")]
    private static partial Regex TagPattern();

    [GeneratedRegex(@"&(?!(#\d+|#x[0-9a-fA-F]+|[a-zA-Z][a-zA-Z0-9]*);)")]
    private static partial Regex LooseAmpersand();

    [GeneratedRegex(@"\bhref\s*=\s*(?:""(?<double>[^""]*)""|'(?<single>[^']*)'|(?<bare>[^\s""'>]+))", RegexOptions.IgnoreCase)]
    private static partial Regex HrefAttribute();

    [GeneratedRegex(@"^(https?://|mailto:)", RegexOptions.IgnoreCase)]
    private static partial Regex SafeScheme();
}

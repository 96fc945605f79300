/*
 * Collects a definition's choices for a generated rich text property through chained methods, each
 * of which validates its input and returns the same instance; RichTextGenerator reads the internal
 * properties. Tags and Without both trim and lower-case the names they are given and check them
 * against fixed lists: Tags accepts only inline tags, and Without accepts only tags the kitchen
 * sink writes. If nothing is called, the property gets no tags, a chance of 0.15, one paragraph
 * and paragraph mode.
 */
namespace RenleTra.Optimizely.ContentSeeder.Definitions;

/// <summary>
/// What needs deciding about a rich text property the definition did not hand
/// contents to: which tags the words sometimes wrap in.
/// </summary>
public sealed class RichTextOptions
{
    /// <summary>
    /// Tags are kept in the order they were added, without duplicates, and the generator picks
    /// among them at random.
    /// </summary>
    private readonly List<string> _tags = new();

    /// <summary>The kitchen sink tags left out.</summary>
    private readonly HashSet<string> _excluded = new(StringComparer.Ordinal);

    /// <summary>The tags a word is wrapped in, with what the definition chose.</summary>
    internal IReadOnlyList<string> TagNames => _tags;

    /// <summary>The chance a given word is wrapped, from the definition's, or the default.</summary>
    internal double WordChance { get; private set; } = 0.15;

    /// <summary>How many paragraphs, from the definition's, or the default.</summary>
    internal int ParagraphCount { get; private set; } = 1;

    /// <summary>True when the whole thing should be the working example rather than paragraphs.</summary>
    internal bool IsKitchenSink { get; private set; }

    /// <summary>
    /// The tags a word can be wrapped in. Inline because that is what they
    /// wrap, and the kitchen sink covers the rest.
    /// </summary>
    private static readonly string[] InlineTags = ["strong", "b", "em", "i", "u", "s", "sub", "sup", "code", "mark", "a"];

    /// <summary>The tags the kitchen sink writes.</summary>
    private static readonly string[] KitchenSinkTags =
    [
        "h1", "h2", "h3", "h4", "h5", "h6", "strong", "em", "u", "s", "sub", "sup", "code", "a",
        "br", "pre", "blockquote", "ul", "ol", "hr", "table", "img"
    ];

    /// <summary>
    /// Wrap some of the words in these tags, which an editor's formatting can
    /// do, so what is seeded is what they edit. Each tag takes a word to wrap,
    /// so only an inline one can go here; the block level ones are the kitchen
    /// sink's.
    /// </summary>
    public RichTextOptions Tags(params string[] tags)
    {
        ArgumentNullException.ThrowIfNull(tags);

        foreach (var tag in tags)
        {
            // A null entry becomes an empty string so that it fails the check below; the message
            // then shows ''. An entry such as " Strong " becomes "strong" and is accepted.
            var name = tag?.Trim().ToLowerInvariant() ?? string.Empty;

            // "b", "i" and "mark" are accepted here even though the kitchen sink never writes
            // them.
            if (!InlineTags.Contains(name, StringComparer.Ordinal))
            {
                // Names accepted earlier in the same call have already been added by the time this
                // throws, so a failed call can leave the options partly changed.
                throw new ArgumentException(
                    $"'{tag}' cannot wrap a word. Use one of: {string.Join(", ", InlineTags)}.",
                    nameof(tags));
            }

            // Calls accumulate. Tags("em").Tags("EM") keeps a single "em", so repeating a tag does
            // not raise its odds of being picked.
            if (!_tags.Contains(name, StringComparer.Ordinal))
            {
                _tags.Add(name);
            }
        }

        return this;
    }

    /// <summary>How likely a given word is to be wrapped, from nothing to every one of them.</summary>
    public RichTextOptions Probability(double chance)
    {
        // Both bounds are inclusive: 0 never wraps a word, and 1 wraps every word.
        ArgumentOutOfRangeException.ThrowIfLessThan(chance, 0);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(chance, 1);

        WordChance = chance;
        return this;
    }

    /// <summary>How many paragraphs.</summary>
    public RichTextOptions Paragraphs(int count)
    {
        // Zero and negative counts are refused, so every paragraph run writes at least one
        // paragraph.
        ArgumentOutOfRangeException.ThrowIfLessThan(count, 1);

        ParagraphCount = count;
        return this;
    }

    /// <summary>
    /// Use every tag the editor's dropdown offers, so what a page is seeded
    /// with is what formatting designs against. Instead of the paragraphs and
    /// the tags.
    /// </summary>
    public RichTextOptions KitchenSink()
    {
        // Nothing turns this off again. Once it is set, the generator ignores the tags, the chance
        // and the paragraph count.
        IsKitchenSink = true;
        return this;
    }

    /// <summary>What the kitchen sink's picture comes from.</summary>
    internal string? ImageSource { get; private set; }

    /// <summary>
    /// Use a real picture in the kitchen sink, by its address, in place of the
    /// placeholder.
    /// </summary>
    public RichTextOptions ImageUrl(string url)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(url);

        // The address is only trimmed, then written into the img src attribute as given.
        ImageSource = url.Trim();
        return this;
    }

    /// <summary>True when the kitchen sink may write the tag.</summary>
    internal bool Allows(string tag) => !_excluded.Contains(tag);

    /// <summary>Leave these tags out of the kitchen sink.</summary>
    public RichTextOptions Without(params string[] tags)
    {
        ArgumentNullException.ThrowIfNull(tags);

        foreach (var tag in tags)
        {
            // Same normalisation as Tags. Naming a tag that only the paragraph path uses, such as
            // "mark", throws here.
            var name = tag?.Trim().ToLowerInvariant() ?? string.Empty;

            if (!KitchenSinkTags.Contains(name, StringComparer.Ordinal))
            {
                throw new ArgumentException(
                    $"'{tag}' is not a tag the kitchen sink writes. Use one of: {string.Join(", ", KitchenSinkTags)}.",
                    nameof(tags));
            }

            // Exclusions accumulate across calls, and a repeated name is harmless.
            _excluded.Add(name);
        }

        return this;
    }
}

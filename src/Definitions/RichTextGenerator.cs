/*
 * Turns a RichTextOptions into an html string wrapped in a RichTextValue. Build takes one of two
 * paths depending on IsKitchenSink. Paragraphs writes ParagraphCount lorem paragraphs and wraps
 * each word, with probability WordChance, in a tag picked at random from TagNames. KitchenSink
 * writes a fixed sequence of headings, inline tags, a line break, preformatted text, a quote,
 * lists, a rule, a table and an image, leaving out any tag that Allows rejects. The Faker passed
 * in supplies all of the text and all of the randomness.
 */
using System.Text;
using Bogus;

namespace RenleTra.Optimizely.ContentSeeder.Definitions;

/// <summary>A rich text value, ready for an IRichText property to take as it is.</summary>
internal sealed record RichTextValue(string Html);

/// <summary>
/// Builds the html a rich text property is handed: paragraphs with some of
/// the words wrapped in the chosen tags, or a kitchen sink example of every
/// tag the editor offers.
/// </summary>
internal static class RichTextGenerator
{
    /// <summary>Fills a real picture would, with no provider to ask.</summary>
    private const string PlaceholderImage
        = "data:image/gif;base64,R0lGODlhAQABAIAAAAAAAP///yH5BAEAAAAALAAAAAABAAEAAAIBRAA7";

    /// <summary>Returns the paragraphs, or the whole working example.</summary>
    internal static RichTextValue Build(Faker faker, RichTextOptions options)
        => new(options.IsKitchenSink ? KitchenSink(faker, options) : Paragraphs(faker, options));

    private static string Paragraphs(Faker faker, RichTextOptions options)
    {
        var buffer = new StringBuilder();

        for (var paragraph = 0; paragraph < options.ParagraphCount; paragraph++)
        {
            // Words are collected first and then joined with single spaces, so a wrapped word sits
            // in the sentence exactly where the bare word would have been.
            List<string> words = [];

            // Splitting on spaces leaves punctuation attached to its word, so a wrapped word can
            // come out as, for example, <em>dolor.</em>.
            foreach (var word in faker.Lorem.Paragraph(3)
                .Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                // When no tags were chosen, the chance is never consulted. Otherwise each word is
                // wrapped with the given weight; at the default of 0.15, about 15 words in 100 are
                // wrapped. The two-argument Wrap is used here and does not consult Allows, so
                // Without has no effect on this path.
                words.Add(options.TagNames.Count > 0 && faker.Random.Bool((float)options.WordChance)
                    ? Wrap(faker.Random.ArrayElement(options.TagNames.ToArray()), word)
                    : word);
            }

            // Paragraphs are appended back to back with no separator between a closing </p> and
            // the next <p>.
            buffer.Append("<p>").Append(string.Join(' ', words)).Append("</p>");
        }

        // At least one paragraph is always written, because Paragraphs on the options refuses a
        // count below one.
        return buffer.ToString();
    }

    /// <summary>
    /// A hyperlink needs an address, and the editor gives it one the moment the
    /// text is written, so the default is a placeholder.
    /// </summary>
    private static string Wrap(string tag, string word)
        => tag == "a" ? "<a href=\"#\">" + word + "</a>" : $"<{tag}>{word}</{tag}>";

    /// <summary>Wraps the word in the tag when the options allow it, and leaves it bare otherwise.</summary>
    private static string Wrap(string tag, string word, RichTextOptions options)
        => options.Allows(tag) ? $"<{tag}>{word}</{tag}>" : word;

    /// <summary>
    /// Every tag the editor's dropdown offers, in one piece of text, so there
    /// is something to look at the way they read. What reads on its own is
    /// written as itself; what needs others around it, a table of cells or a
    /// list of items, is written as those. A tag the options exclude is left
    /// out.
    /// </summary>
    private static string KitchenSink(Faker faker, RichTextOptions options)
    {
        var buffer = new StringBuilder();

        // Headings h1 to h6 are written in order, each holding an eight-word sentence, and any
        // excluded level is skipped without renumbering the others.
        for (var heading = 1; heading <= 6; heading++)
        {
            if (options.Allows($"h{heading}"))
            {
                buffer.Append($"<h{heading}>{faker.Lorem.Sentence(8, 0)}</h{heading}>");
            }
        }

        // The link is built separately because the three-argument Wrap writes no href. When "a" is
        // excluded, the bare word keeps its place in the paragraph.
        var link = options.Allows("a") ? "<a href=\"#\">" + faker.Lorem.Word() + "</a>" : faker.Lorem.Word();

        // One paragraph carries every inline tag. sub and sup wrap the digit 2, so the text reads
        // as H<sub>2</sub>O. An excluded tag falls back to its bare word, so the paragraph keeps
        // its shape.
        buffer.Append($"<p>{faker.Lorem.Sentence(8, 0)} {Wrap("strong", faker.Lorem.Word(), options)} "
            + $"{Wrap("em", faker.Lorem.Word(), options)} {Wrap("u", faker.Lorem.Word(), options)} "
            + $"{Wrap("s", faker.Lorem.Word(), options)} H{Wrap("sub", "2", options)}O "
            + $"{Wrap("sup", "2", options)} {Wrap("code", faker.Lorem.Word(), options)} {link} {faker.Lorem.Sentence(8, 0)}</p>");

        // With br excluded, both sentences are still written, joined by a space instead of a line
        // break.
        buffer.Append(options.Allows("br") ? $"<p>{faker.Lorem.Sentence(8, 0)}<br />{faker.Lorem.Sentence(8, 0)}</p>"
            : $"<p>{faker.Lorem.Sentence(8, 0)} {faker.Lorem.Sentence(8, 0)}</p>");

        if (options.Allows("pre"))
        {
            buffer.Append($"<pre>{faker.Lorem.Word()} {faker.Lorem.Word()}</pre>");
        }

        if (options.Allows("blockquote"))
        {
            buffer.Append($"<blockquote><p>{faker.Lorem.Sentence(8, 0)}</p></blockquote>");
        }

        if (options.Allows("ul"))
        {
            // A second list is nested inside the second item, so there is nested list styling to
            // look at.
            buffer.Append($"<ul><li>{faker.Lorem.Sentence(8, 0)}</li><li>{faker.Lorem.Sentence(8, 0)}<ul><li>"
                + $"{faker.Lorem.Sentence(8, 0)}</li></ul></li><li>{faker.Lorem.Sentence(8, 0)}</li></ul>");
        }

        if (options.Allows("ol"))
        {
            buffer.Append($"<ol><li>{faker.Lorem.Sentence(8, 0)}</li><li>{faker.Lorem.Sentence(8, 0)}</li></ol>");
        }

        if (options.Allows("hr"))
        {
            buffer.Append("<hr />");
        }

        if (options.Allows("table"))
        {
            // The table has a header row of two th cells and one body row of two td cells.
            buffer.Append($"<table><thead><tr><th>{faker.Lorem.Word()}</th><th>{faker.Lorem.Word()}</th></tr></thead>"
                + $"<tbody><tr><td>{faker.Lorem.Sentence(8, 0)}</td><td>{faker.Lorem.Sentence(8, 0)}</td></tr></tbody></table>");
        }

        if (options.Allows("img"))
        {
            // Uses ImageSource when ImageUrl was called and the constant otherwise. No width or
            // height attributes are written.
            buffer.Append($"<p><img src=\"{options.ImageSource ?? PlaceholderImage}\" alt=\"{faker.Lorem.Word()}\" "
                + "/></p>");
        }

        // Even when every tag is excluded, the result still holds the two paragraphs written
        // unconditionally above.
        return buffer.ToString();
    }
}

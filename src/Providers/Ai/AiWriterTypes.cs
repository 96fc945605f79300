/*
 * Defines the records passed to an AI text provider and a static builder that turns field lists
 * and briefs into a system prompt, a user prompt and a JSON Schema for the reply. BuildRequest
 * writes fresh copy, BuildTranslationRequest translates each field's SourceText, and
 * BuildShortenRequest rewrites SourceText to fit the declared limits; the last two set Kind on the
 * returned request. All three share LanguageLabel for naming languages and BuildSchema for the
 * reply shape. The compose and shorten paths also share Requirement, so a field's guidance and
 * limits are stated both in the prompt and in the schema descriptions. The only state is the
 * static Angles table read through Random.Shared.
 */
using System.Text.Json;
using RenleTra.Optimizely.ContentSeeder.Definitions;

namespace RenleTra.Optimizely.ContentSeeder.Providers.Ai;

/// <summary>
/// One text property taken from a content type, with whatever is known about how it should read.
/// </summary>
/// <remarks>
/// <para>
/// <paramref name="Guidance"/> is where a content type's own instructions go: the features of a product
/// type, the steps of a how-to, the length of an abstract. It is what the name alone cannot say.
/// </para>
/// <para>
/// <paramref name="MaxWords"/> and <paramref name="MaxCharacters"/> are hard limits, and the prompts
/// present them as mandatory requirements.
/// </para>
/// </remarks>
public sealed record AiTextField(
    /// <summary>CMS property name as written by the generator, eg "Title".</summary>
    string Name,
    AiTextFieldKind Kind,
    /// <summary>
    /// What this property is for, its length and anything the name alone cannot say, or "" when there
    /// is nothing worth saying.
    /// </summary>
    string Guidance,
    /// <summary>Existing text, used when translating or shortening a content item rather than writing it fresh.</summary>
    string? SourceText = null,
    /// <summary>At most this many words. Null when the property sets no such limit.</summary>
    int? MaxWords = null,
    /// <summary>At most this many characters. Null when the property sets no such limit.</summary>
    int? MaxCharacters = null);

/// <summary>
/// Holds everything a provider needs for one call. Language is the language the reply should be in,
/// which for a translation is the target language. Fields is the same list the prompts and schema
/// were built from. Kind stays Write unless the builder method sets it.
/// </summary>
public sealed record AiContentRequest(
    string ContentTypeName,
    string Language,
    string SystemPrompt,
    string UserPrompt,
    IReadOnlyList<AiTextField> Fields,
    /// <summary>
    /// The shape the reply has to take, as a JSON Schema string suitable for a <c>response_format</c>
    /// of type <c>json_schema</c>.
    /// </summary>
    string JsonSchema)
{
    /// <summary>
    /// What the provider is being asked to do: write, translate or shorten.
    /// </summary>
    public AiRequestKind Kind { get; init; } = AiRequestKind.Write;
}

/// <summary>
/// Builds the prompts that ask the model to write an item's text fields.
/// </summary>
/// <remarks>
/// <para>
/// Everything here is content-type agnostic. The per-type inputs are the field names, their kinds and
/// guidance, and the prompts of the resolved content type brief.
/// </para>
/// <para>
/// The reply is asked for as JSON against a schema.
/// </para>
/// </remarks>
public static class AiPromptBuilder
{
    /// <summary>
    /// BuildRequest picks one entry at random for each compose request, so repeated requests for
    /// the same content type are steered towards different subjects; the pick is not reproducible
    /// between runs.
    /// </summary>
    private static readonly string[] Angles =
    [
        "a practical how-to", "a seasonal angle", "a customer story",
        "a spotlight on one specific product or service", "a behind-the-scenes look",
        "an answer to a common question", "a comparison of two options", "a beginner's introduction",
        "an expert tip", "a local or community angle", "a surprising fact", "a short checklist",
        "a myth worth busting", "a look ahead at what's coming next"
    ];

    /// <summary>
    /// Returns a Write request. The system prompt holds the fixed writing rules followed by the
    /// brief's site, tone, audience and house-style lines, each left out when blank. The user
    /// prompt gives the language, the type brief's prompts, a random angle, one line per field from
    /// Describe, and the format rule. The schema reuses Describe, so each field is described the
    /// same way in the prompt and in the schema.
    /// </summary>
    public static AiContentRequest BuildRequest(
        string typeName,
        string language,
        IReadOnlyList<AiTextField> fields,
        AiWritingBrief brief,
        ResolvedContentTypeBrief typeBrief)
    {
        var system = new System.Text.StringBuilder();
        system.AppendLine("You write realistic content for an Optimizely CMS website so it can be demonstrated and tested.");
        system.AppendLine("Write copy a real editor would publish: specific, concrete and varied. Never use lorem ipsum, and never mention that the content is placeholder, generated or for testing.");
        AppendLine(system, "About the site", brief.Prompt);
        AppendLine(system, "Tone of voice", brief.ToneOfVoice);
        AppendLine(system, "Audience", brief.Audience);
        AppendLine(system, "House style", brief.Instructions);
        // Each phrase is quoted and the phrases are comma-joined: ["synergy", "game-changer"]
        // becomes: Never use these words or phrases: "synergy", "game-changer".
        if (brief.AvoidPhrases.Count > 0)
        {
            system.Append("Never use these words or phrases: ")
                .AppendJoin(", ", brief.AvoidPhrases.Select(p => $"\"{p}\""))
                .AppendLine(".");
        }

        // Clamps zero or negative values to 1, so the rich text description reads "1 to 1
        // paragraphs" rather than "1 to 0"; a MaxParagraphs of 4 passes through unchanged.
        var paragraphs = Math.Max(1, brief.MaxParagraphs);

        var user = new System.Text.StringBuilder();
        var languageLabel = LanguageLabel(language);
        // The label comes from LanguageLabel, so "fr" reads as "French (fr)" here and in the next
        // sentence.
        user.Append("Write the content for one item of the content type \"").Append(typeName).AppendLine("\", in " + languageLabel + ".");
        user.Append("Write every field in ").Append(languageLabel).AppendLine(" only, even if these instructions are in English.");
        // Each prompt of the resolved type brief goes on its own line, trimmed and in list order.
        foreach (var prompt in typeBrief.Prompts)
        {
            user.AppendLine(prompt.Trim());
        }
        // Random.Shared is safe to call from several threads, so concurrent requests need no lock
        // around the pick.
        user.Append("Make this item distinct from others of the same type: pick one specific subject and consider ")
            .Append(Angles[Random.Shared.Next(Angles.Length)])
            .AppendLine(".");
        user.AppendLine();
        user.AppendLine("Fields:");
        foreach (var field in fields)
        {
            user.Append("- ").Append(field.Name).Append(": ").AppendLine(Describe(field, paragraphs));
        }
        user.AppendLine();
        // The note is added only when at least one field has guidance, a word limit or a character
        // limit.
        if (fields.Any(f => Requirement(f).Length > 0))
        {
            // A model treats a length as a target unless told otherwise, so the mandatory part is said
            // here as well as in the schema.
            user.AppendLine("A field's requirement is mandatory: follow it exactly. Where it sets a length or format, it overrides every other instruction.");
        }
        // FormatRule allows HTML only when a rich text field is present.
        user.Append("Reply with a JSON object containing exactly these fields. ")
            .AppendLine(FormatRule(fields));

        // TrimEnd drops the newline left by the final AppendLine of each prompt.
        return new AiContentRequest(
            typeName,
            language,
            system.ToString().TrimEnd(),
            user.ToString().TrimEnd(),
            fields,
            BuildSchema(fields, paragraphs));
    }

    /// <summary>
    /// Builds a request asking the model to translate a content item's existing fields rather than to
    /// write new text.
    /// </summary>
    public static AiContentRequest BuildTranslationRequest(
        string typeName,
        string sourceLanguage,
        string targetLanguage,
        IReadOnlyList<AiTextField> fields,
        AiWritingBrief brief)
    {
        var from = LanguageLabel(sourceLanguage);
        var into = LanguageLabel(targetLanguage);

        var system = new System.Text.StringBuilder();
        system.AppendLine("You are a professional translator and localiser for an Optimizely CMS website.");
        system.Append("You translate content from ").Append(from).Append(" into ").Append(into).Append(". The result must read as if it had been written natively in ").Append(into).AppendLine(": natural, idiomatic, and in the same tone as the original.");
        system.AppendLine("Translate faithfully: keep the meaning, tone, level of detail, paragraph breaks and sentence count. Do not add, remove, explain or embellish anything. Keep brand names, product names, numbers, units and proper nouns as they are, unless they have an established name in the target language.");
        system.Append("Write only in ").Append(into).AppendLine("; never leave sentences untranslated and never reply in any other language.");
        AppendLine(system, "About the site (for context)", brief.Prompt);
        AppendLine(system, "Tone of voice", brief.ToneOfVoice);
        AppendLine(system, "Audience", brief.Audience);
        AppendLine(system, "House style (apply where it makes sense in the target language)", brief.Instructions);

        // Maps each field name to its existing text, which the prompt shows the model as JSON. A
        // null SourceText becomes a JSON null, and a later field with the same name replaces the
        // earlier value.
        var source = new System.Text.Json.Nodes.JsonObject();
        foreach (var field in fields)
        {
            source[field.Name] = field.SourceText;
        }

        var user = new System.Text.StringBuilder();
        user.Append("Translate the following fields of a \"").Append(typeName).Append("\" content item from ")
            .Append(from).Append(" into ").Append(into).AppendLine(".");
        user.AppendLine();
        user.AppendLine(source.ToJsonString(new System.Text.Json.JsonSerializerOptions
        {
            WriteIndented = true,
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        }));
        user.AppendLine();
        // The HTML instruction is added only when at least one field is rich text.
        if (fields.Any(f => f.Kind == AiTextFieldKind.RichText))
        {
            user.AppendLine("Rich text fields hold HTML. Keep every tag and its structure exactly as it is, and translate only the text between the tags.");
        }
        user.Append("Reply with a JSON object containing exactly these fields, with every value translated into ")
            .Append(into).Append(". ").AppendLine(FormatRule(fields));

        // Every schema property gets the same one-sentence description, so the field's guidance
        // and limits are not sent with a translation.
        return new AiContentRequest(
            typeName,
            targetLanguage,
            system.ToString().TrimEnd(),
            user.ToString().TrimEnd(),
            fields,
            BuildSchema(fields, _ => "The " + into + " translation of the original text."))
        {
            Kind = AiRequestKind.Translate
        };
    }

    /// <summary>
    /// Names a language the way a sentence to the model should, with its tag kept for precision:
    /// "French (fr)" rather than just "fr".
    /// </summary>
    public static string LanguageLabel(string tag)
    {
        // Example: "fr" gives "French (fr)". GetCultureInfo throws CultureNotFoundException for
        // tags the runtime does not know; that exception is caught and the method falls back to
        // the tag sentence.
        try
        {
            var name = System.Globalization.CultureInfo.GetCultureInfo(tag).EnglishName;
            // The name is rejected when it is blank, when it names the invariant culture, or when
            // it only echoes the tag, because none of these tells the model more than the tag
            // does.
            if (!string.IsNullOrWhiteSpace(name)
                && !name.Contains("Invariant", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(name, tag, StringComparison.OrdinalIgnoreCase))
            {
                return name + " (" + tag + ")";
            }
        }
        catch (System.Globalization.CultureNotFoundException)
        {
            // Not a known culture; the tag is all there is.
        }

        // Fallback for "fr" would read: the language with IETF tag "fr".
        return "the language with IETF tag \"" + tag + "\"";
    }

    /// <summary>
    /// Writes a labelled line only when the value has text, trimmed: ("Audience", "  parents ")
    /// gives "Audience: parents".
    /// </summary>
    private static void AppendLine(System.Text.StringBuilder sb, string label, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            sb.Append(label).Append(": ").AppendLine(value.Trim());
        }
    }

    /// <summary>
    /// A single rich text field switches the whole request to the mixed rule, which still forbids
    /// HTML in the short text fields.
    /// </summary>
    private static string FormatRule(IReadOnlyList<AiTextField> fields)
    {
        return fields.Any(f => f.Kind == AiTextFieldKind.RichText)
            ? "Short text fields use plain text only: no markdown and no HTML tags. Rich text fields use only the HTML tags described for them, and no markdown."
            : "Use plain text only: no markdown, and no HTML tags of any kind.";
    }

    /// <summary>
    /// There are three cases. Rich text gets the paragraph range and the allowed tags. Short text
    /// with a requirement gets only "short text." so the generic phrase-or-sentences hint cannot
    /// conflict with the limit. Short text without a requirement gets that hint. Example: a Title
    /// with MaxCharacters 60 and no guidance gives "short text. Requirement (mandatory, overrides
    /// any general rule): At most 60 characters."
    /// </summary>
    private static string Describe(AiTextField field, int maxParagraphs)
    {
        var requirement = Requirement(field);
        var basicMarkup = field.Kind == AiTextFieldKind.RichText
            ? $"rich text, 1 to {maxParagraphs} paragraphs separated by a blank line. "
              + "Use only these HTML tags: <p>, <strong>, <em>, <u>, <h2>, <h3>, <h4>, <ul> and <ol> with <li>, "
              + "<blockquote>, and <a href> for links. No attributes other than href, and no markdown."
            : requirement.Length > 0
                ? "short text."
                : "short text (a phrase, or one or two sentences), suited to the field name.";

        return requirement.Length > 0
            ? basicMarkup + " Requirement (mandatory, overrides any general rule): " + requirement
            : basicMarkup;
    }

    /// <summary>
    /// The length and any other requirement the content type declares for a property, phrased to be
    /// enforced. Empty when the content type sets none.
    /// </summary>
    /// <remarks>
    /// Guidance the content type supplies leads, since it is said in the content type's own terms.
    /// </remarks>
    private static string Requirement(AiTextField field)
    {
        // Parts are joined in a fixed order: guidance, then words, then characters. Guidance "A
        // punchy headline." with MaxWords 8 and MaxCharacters 60 gives "A punchy headline. At most
        // 8 words. At most 60 characters.", and MaxWords 1 gives the singular "At most 1 word.".
        var parts = new List<string>();

        if (!string.IsNullOrWhiteSpace(field.Guidance))
        {
            parts.Add(field.Guidance.Trim());
        }
        if (field.MaxWords is { } words)
        {
            parts.Add($"At most {words} word{(words == 1 ? string.Empty : "s")}.");
        }
        if (field.MaxCharacters is { } characters)
        {
            parts.Add($"At most {characters} characters.");
        }

        return string.Join(' ', parts);
    }

    /// <summary>
    /// Used by the compose path so the schema descriptions match the field lines in the user
    /// prompt.
    /// </summary>
    private static string BuildSchema(IReadOnlyList<AiTextField> fields, int maxParagraphs)
    {
        return BuildSchema(fields, field => Describe(field, maxParagraphs));
    }

    /// <summary>
    /// Each field becomes a string property, and every field name is listed under required in field
    /// order. With additionalProperties false, a provider enforcing the schema has to reply with
    /// exactly these keys and nothing else.
    /// </summary>
    private static string BuildSchema(IReadOnlyList<AiTextField> fields, Func<AiTextField, string> describe)
    {
        var properties = new System.Text.Json.Nodes.JsonObject();
        foreach (var field in fields)
        {
            properties[field.Name] = new System.Text.Json.Nodes.JsonObject
            {
                ["type"] = "string",
                ["description"] = describe(field)
            };
        }

        var schema = new System.Text.Json.Nodes.JsonObject
        {
            ["type"] = "object",
            ["properties"] = properties,
            ["required"] = new System.Text.Json.Nodes.JsonArray(fields.Select(f => System.Text.Json.Nodes.JsonValue.Create(f.Name)).ToArray()),
            ["additionalProperties"] = false
        };
        // Serialised without indentation, since the schema is passed as a value rather than shown
        // in the prompt.
        return schema.ToJsonString();
    }

    /// <summary>
    /// Builds a request asking for the fields to be rewritten so they meet their limits.
    /// </summary>
    /// <remarks>
    /// The model is shown each field's text together with the requirement it has to meet, rather than
    /// asked again with nothing to go on.
    /// </remarks>
    public static AiContentRequest BuildShortenRequest(
        string typeName,
        string language,
        IReadOnlyList<AiTextField> fields)
    {
        // The label keeps the rewrite in the item's own language.
        var into = LanguageLabel(language);

        var system = new System.Text.StringBuilder();
        system.AppendLine("You are an editor for an Optimizely CMS website. You shorten texts so they meet a length limit, keeping the original meaning, tone and language.");
        system.Append("Write only in ").Append(into).AppendLine(". Do not add new information.");

        // Pairs each field's current text with its Requirement, so the model sees both what to
        // shorten and the limit it must meet. A field with no requirement is sent with an empty
        // requirement string.
        var current = new System.Text.Json.Nodes.JsonObject();
        foreach (var field in fields)
        {
            current[field.Name] = new System.Text.Json.Nodes.JsonObject
            {
                ["text"] = field.SourceText,
                ["requirement"] = Requirement(field)
            };
        }

        var user = new System.Text.StringBuilder();
        // Calls the limit a hard maximum, because without that a model tends to treat a stated
        // length as a target.
        user.Append("These fields of a \"").Append(typeName).AppendLine("\" content item break their requirements. Rewrite each text so it meets its requirement exactly: a length limit is a hard maximum.");
        user.AppendLine();
        user.AppendLine(current.ToJsonString(new System.Text.Json.JsonSerializerOptions
        {
            WriteIndented = true,
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        }));
        user.AppendLine();
        if (fields.Any(f => f.Kind == AiTextFieldKind.RichText))
        {
            user.AppendLine("Rich text fields hold HTML. Keep their tags and structure, and shorten only the text between the tags.");
        }
        user.Append("Reply with a JSON object containing exactly these fields, each holding only the rewritten text. ").AppendLine(FormatRule(fields));

        // Each schema description repeats the field's requirement after a fixed lead sentence, so
        // the limit also reaches providers that read only the schema.
        return new AiContentRequest(
            typeName,
            language,
            system.ToString().TrimEnd(),
            user.ToString().TrimEnd(),
            fields,
            BuildSchema(fields, f => "The rewritten text. " + Requirement(f)))
        {
            Kind = AiRequestKind.Shorten
        };
    }
}

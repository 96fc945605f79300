/*
 * Two enums tag each AI text request: the field kind separates plain short text from rich-text
 * markup, and the request kind picks writing, translating or shortening.
 */
namespace RenleTra.Optimizely.ContentSeeder.Providers.Ai;

/// <summary>The field a text task is being written for, because an RTE value is markup, not prose.</summary>
public enum AiTextFieldKind
{
    ShortText,
    RichText,
}

/// <summary>What the model is being asked to do with one field.</summary>
public enum AiRequestKind
{
    /// <summary>Write prose that fits what the page and its neighbours are saying.</summary>
    Write,

    /// <summary>Render existing text in the field's language.</summary>
    Translate,

    /// <summary>Cut existing text to fit a length limit.</summary>
    Shorten,
}

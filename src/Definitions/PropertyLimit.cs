namespace RenleTra.Optimizely.ContentSeeder.Definitions;

/// <summary>
/// An author-specified text cap for one property. Text here means plain text after
/// HTML is removed; markup stored in rich text content is not measured by these filters.
/// </summary>
public sealed record PropertyLimit(int? MaxWords = null, int? MaxCharacters = null);

/*
 * Resolves the master and additional languages for one seed definition. The definition's own tags
 * are checked first. Each value then falls back to the configured options and, for the master
 * only, finally to "en". All returns the master followed by the additional languages.
 */
using System.Globalization;
using RenleTra.Optimizely.ContentSeeder.Definitions;
using RenleTra.Optimizely.ContentSeeder.Options;

namespace RenleTra.Optimizely.ContentSeeder.Orchestration;

/// <summary>
/// The languages a single definition is seeded in, with the definition's own overrides applied
/// and validated once, before anything runs.
/// </summary>
/// <param name="Master">
/// The language whose items are created. Every other language is written as a language variation
/// of its item.
/// </param>
/// <param name="Additional">
/// Further languages, each written as a language variation of the instance the master produced.
/// </param>
internal readonly record struct SeedLanguages(string Master, string[] Additional)
{
    /// <summary>
    /// Every language an instance is written in, master first.
    /// </summary>
    public IReadOnlyList<string> All => [Master, .. Additional];

    /// <summary>
    /// Resolves a definition's overrides against the configured defaults and validates every
    /// language tag the definition names, so an invalid tag is reported once rather than once per
    /// instance.
    /// </summary>
    /// <exception cref="InvalidOperationException">A language tag is not recognised.</exception>
    internal static SeedLanguages Resolve(ISeedDefinition definition, ContentSeederOptions options)
    {
        // Only the definition's own overrides are validated here, before any fallback applies.
        if (definition.MasterLanguage is { } master)
        {
            Validate(master);
        }
        if (definition.Languages is { } additional)
        {
            foreach (var language in additional)
            {
                Validate(language);
            }
        }

        // Example: a definition with no master, under options with MasterLanguage unset, resolves
        // to "en". A definition whose Languages is an empty array keeps it empty, because only
        // null falls back to the options list.
        var resolvedMaster = definition.MasterLanguage ?? options.MasterLanguage ?? "en";
        // ToArray builds a new array, so later changes to the options list do not reach the
        // result.
        var resolvedAdditional = (definition.Languages ?? options.Languages ?? []).ToArray();

        return new SeedLanguages(resolvedMaster, resolvedAdditional);
    }

    /// <summary>
    /// Rejects a tag the CMS cannot be asked for, naming the tag rather than surfacing
    /// <see cref="CultureNotFoundException"/> from deep inside the run.
    /// </summary>
    private static void Validate(string language)
    {
        try
        {
            // Only the possible exception matters; the returned culture is discarded.
            CultureInfo.GetCultureInfo(language);
        }
        catch (CultureNotFoundException ex)
        {
            // The original exception is kept as the inner exception.
            throw new InvalidOperationException(
                $"'{language}' is not a valid language tag. Use an IETF tag such as 'en' or 'sv-SE'.", ex);
        }
    }
}

/*
 * Declares one operation that writes translated values from a source object into a target for the
 * given properties and language pair.
 */
using System.Reflection;

namespace RenleTra.Optimizely.ContentSeeder.Abstractions;

/// <summary>Fills the properties of a language version from the source content.</summary>
public interface IContentTranslationProvider
{
    Task TranslateAsync(
        object source,
        object target,
        IEnumerable<PropertyInfo> properties,
        string sourceLanguage,
        string targetLanguage,
        Type? contentType = null,
        CancellationToken ct = default);
}

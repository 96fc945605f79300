/*
 * Picks a fake-data generator for a content property, first by name and then by CLR type. The
 * constructor builds the name table once from the built-in entries plus any configured ones.
 * Resolve tries three kinds of key in order: one scoped to a content type, then the exact property
 * name, then a suffix of the name. ResolveByType covers properties that no name key matches.
 */
using Bogus;
using Microsoft.Extensions.Options;

namespace RenleTra.Optimizely.ContentSeeder.Providers.Bogus;

public class DefaultBogusPropertyMap : IBogusPropertyMap
{
    /// <summary>
    /// Keys compare ignoring case, so "title" finds the Title entry. Slug, Alias and Path join
    /// three lorem words with hyphens and lowercase them, giving for example "alpha-beta-gamma".
    /// </summary>
    public virtual IReadOnlyDictionary<string, Func<Faker, object?>> BuiltInMap { get; } = new Dictionary<string, Func<Faker, object?>>(StringComparer.OrdinalIgnoreCase)
    {
        ["Title"]        = f => f.Lorem.Sentence(4),
        ["Heading"]      = f => f.Lorem.Sentence(4),
        ["SubHeading"]   = f => f.Lorem.Sentence(4),
        ["Name"]         = f => f.Lorem.Sentence(4),
        ["Label"]        = f => f.Lorem.Sentence(4),
        ["Introduction"] = f => f.Lorem.Paragraph(),
        ["Summary"]      = f => f.Lorem.Paragraph(),
        ["Description"]  = f => f.Lorem.Paragraph(),
        ["Body"]         = f => f.Lorem.Paragraph(),
        ["Excerpt"]      = f => f.Lorem.Paragraph(),
        ["Lead"]         = f => f.Lorem.Paragraph(),
        ["Author"]       = f => f.Name.FullName(),
        ["ByLine"]       = f => f.Name.FullName(),
        ["FullName"]     = f => f.Name.FullName(),
        ["Email"]        = f => f.Internet.Email(),
        ["Phone"]        = f => f.Phone.PhoneNumber(),
        ["PhoneNumber"]  = f => f.Phone.PhoneNumber(),
        ["Telephone"]    = f => f.Phone.PhoneNumber(),
        ["Url"]          = f => f.Internet.Url(),
        ["Link"]         = f => f.Internet.Url(),
        ["Href"]         = f => f.Internet.Url(),
        ["CtaUrl"]       = f => f.Internet.Url(),
        ["LinkUrl"]      = f => f.Internet.Url(),
        ["Slug"]         = f => string.Join("-", f.Lorem.Words(3)).ToLowerInvariant(),
        ["Alias"]        = f => string.Join("-", f.Lorem.Words(3)).ToLowerInvariant(),
        ["Path"]         = f => string.Join("-", f.Lorem.Words(3)).ToLowerInvariant()
    };

    private readonly IReadOnlyDictionary<string, Func<Faker, object?>> _effectiveMap;

    public DefaultBogusPropertyMap(IOptions<BogusGeneratorMapOptions> options)
    {
        var additional = options.Value.AdditionalGenerators;
        // With no additional generators, the built-in table is reused without copying it.
        _effectiveMap = additional.Count == 0 ? BuiltInMap : Merge(BuiltInMap, additional);
    }

    public virtual Func<Faker, object?>? Resolve(string propertyName, string? contentTypeName = null)
    {
        // A key such as "ArticlePage.Title" (content type, dot, property) targets one content
        // type's property and outranks the plain "Title" entry.
        if (contentTypeName is not null &&
            _effectiveMap.TryGetValue($"{contentTypeName}.{propertyName}", out var scoped))
        {
            return scoped;
        }

        if (_effectiveMap.TryGetValue(propertyName, out var exact))
        {
            return exact;
        }

        // Suffix match — e.g. "CompanyTitle" ends with "Title".
        foreach (var (key, generator) in _effectiveMap)
        {
            // Dotted keys are scoped to a content type, so they are left out of suffix matching.
            // The first key that matches in enumeration order wins, so "ContactLinkUrl" can match
            // either "Url" or "LinkUrl"; both give a URL.
            if (!key.Contains('.') && propertyName.EndsWith(key, StringComparison.OrdinalIgnoreCase))
            {
                return generator;
            }
        }

        return null;
    }

    /// <summary>
    /// Nullable and non-nullable forms get the same generator, and any other type, such as long or
    /// Guid, yields null. Numbers fall between 0 and 1000 with two decimal places, and double and
    /// float are cast from that decimal.
    /// </summary>
    public virtual object? ResolveByType(Type type, Faker faker)
    {
        if (type == typeof(string)) return faker.Lorem.Sentence(4);
        if (type == typeof(DateTime) || type == typeof(DateTime?)) return faker.Date.Past();
        if (type == typeof(DateTimeOffset) || type == typeof(DateTimeOffset?)) return (DateTimeOffset)faker.Date.Past();
        if (type == typeof(bool) || type == typeof(bool?)) return faker.Random.Bool();
        if (type == typeof(int) || type == typeof(int?)) return faker.Random.Int(1, 1000);
        if (type == typeof(decimal) || type == typeof(decimal?)) return faker.Finance.Amount(0, 1000, 2);
        if (type == typeof(double) || type == typeof(double?)) return (double)faker.Finance.Amount(0, 1000, 2);
        if (type == typeof(float) || type == typeof(float?)) return (float)faker.Finance.Amount(0, 1000, 2);

        return null;
    }

    private static IReadOnlyDictionary<string, Func<Faker, object?>> Merge(
        IReadOnlyDictionary<string, Func<Faker, object?>> builtIn,
        IReadOnlyDictionary<string, Func<Faker, object?>> additional)
    {
        // The copy keeps lookups case-insensitive whatever comparer the configured dictionary
        // uses. The indexer then lets an additional "title" replace the built-in "Title".
        var merged = new Dictionary<string, Func<Faker, object?>>(builtIn, StringComparer.OrdinalIgnoreCase);
        foreach (var (key, generator) in additional)
        {
            merged[key] = generator;
        }

        return merged;
    }
}

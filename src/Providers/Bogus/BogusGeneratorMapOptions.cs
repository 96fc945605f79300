using Bogus;

namespace RenleTra.Optimizely.ContentSeeder.Providers.Bogus;

/// <summary>Options for <see cref="DefaultBogusPropertyMap"/>. Prefer the seed definition's <c>PropertyGenerators</c> map for per-site generators.</summary>
public sealed class BogusGeneratorMapOptions
{
    /// <summary>
    /// Property-name to value-generator entries merged on top of the
    /// built-in heuristic map, so a site or package can override or extend
    /// what gets seeded without recompiling (for example
    /// <c>Products.AddToCartText</c> or <c>Products.Price</c>). A key with a
    /// dotted prefix (<c>PrimaryVideo.Url</c>) applies only to the nested
    /// block or element at that path, on its own content-type name, and
    /// takes precedence over the bare key. Entries from a seed definition
    /// take precedence over these, keyed by the declaring content type's
    /// name, and apply to nested blocks and elements too.
    /// </summary>
    public Dictionary<string, Func<Faker, object?>> AdditionalGenerators { get; } =
        new(StringComparer.OrdinalIgnoreCase);
}

/*
 * Holds image dimensions per property name and, alongside them, the provider chosen for each
 * property, while exposing only the dimensions through the read-only dictionary interface, so an
 * ImageSet can go anywhere image sizes are expected. Image records or replaces both entries for a
 * property and returns the same instance for chaining. Merge lets a node that was given an
 * ImageSet as its sizes recover the providers carried inside it, then lays any separately given
 * providers over them.
 */
namespace RenleTra.Optimizely.ContentSeeder.Definitions;

/// <summary>
/// Image dimensions for the definition's asset properties, keyed by
/// property name, together with the provider chosen for each property.
/// </summary>
public sealed class ImageSet : IReadOnlyDictionary<string, (int Width, int Height)>
{
    /// <summary>
    /// Ordinal keys, so "Hero" and "hero" are two different properties here and in the provider
    /// map.
    /// </summary>
    private readonly Dictionary<string, (int Width, int Height)> _sizes
        = new(StringComparer.Ordinal);

    private readonly Dictionary<string, Options.ImageProvider> _providers
        = new(StringComparer.Ordinal);

    /// <summary>The chosen source per property.</summary>
    public IReadOnlyDictionary<string, Options.ImageProvider> Providers => _providers;

    /// <summary>
    /// Give a property image dimensions, and optionally the service to take
    /// them from. Without a provider, any provider set earlier for the
    /// property is cleared.
    /// </summary>
    public ImageSet Image(string property, int width, int height, Options.ImageProvider? provider = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(property);

        _sizes[property] = (width, height);

        // Keeps the two maps in step: Image("Hero", 800, 600, p) followed by Image("Hero", 400,
        // 300) leaves Hero at 400x300 with no provider, rather than keeping p from the earlier
        // call.
        if (provider is { } chosen)
        {
            _providers[property] = chosen;
        }
        else
        {
            _providers.Remove(property);
        }

        return this;
    }

/// <summary>
/// Combines the providers held by an <see cref="ImageSet"/> passed as sizes
/// with the separately given providers. The separately given ones win on
/// the same property.
/// </summary>
internal static IReadOnlyDictionary<string, Options.ImageProvider>? Merge(
    IReadOnlyDictionary<string, (int Width, int Height)>? sizes,
    IReadOnlyDictionary<string, Options.ImageProvider>? providers)
{
    // Only an ImageSet carries providers. A plain dictionary of sizes, or a set with no providers,
    // falls through and the separately given providers come back unchanged, null included.
    if (sizes is ImageSet imageSet && imageSet.Providers is { Count: > 0 } carried)
    {
        if (providers is not { Count: > 0 })
        {
            return carried;
        }

        // Copies into a new map so the set's own providers are left as they are. For example, a
        // set holding Hero->A and Logo->B merged with Hero->C gives Hero->C and Logo->B.
        var map = new Dictionary<string, Options.ImageProvider>(carried, StringComparer.Ordinal);
        foreach (var (key, value) in providers)
        {
            map[key] = value;
        }

        return map;
    }

    return providers;
}

    /// <inheritdoc />
    public (int Width, int Height) this[string key] => _sizes[key];

    /// <inheritdoc />
    public IEnumerable<string> Keys => _sizes.Keys;

    /// <inheritdoc />
    public IEnumerable<(int Width, int Height)> Values => _sizes.Values;

    /// <inheritdoc />
    public int Count => _sizes.Count;

    /// <inheritdoc />
    public bool ContainsKey(string key) => _sizes.ContainsKey(key);

    /// <inheritdoc />
    public bool TryGetValue(string key, out (int Width, int Height) value) => _sizes.TryGetValue(key, out value);

    /// <inheritdoc />
    public IEnumerator<KeyValuePair<string, (int Width, int Height)>> GetEnumerator() => _sizes.GetEnumerator();

    /// <summary>
    /// The non-generic enumerator forwards to the generic one, so both walk the dimensions.
    /// </summary>
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

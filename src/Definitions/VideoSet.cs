/*
 * Builds, through chained Video calls, a read-only dictionary from property name to VideoSource
 * that can be handed to a SeedNode as its videos. Property names compare ordinally, and every
 * other member forwards to the inner dictionary.
 */
namespace RenleTra.Optimizely.ContentSeeder.Definitions;

/// <summary>
/// Where a definition's video properties take a video from, keyed by
/// property name. What <see cref="SeedNode.Videos"/> reports.
/// </summary>
public sealed class VideoSet : IReadOnlyDictionary<string, VideoSource>
{
    private readonly Dictionary<string, VideoSource> _sources = new(StringComparer.Ordinal);

    /// <summary>Where a video property might look for a video.</summary>
    public VideoSet Video(string property, VideoSource source)
    {
        // A blank property name or a null source is refused before anything is stored.
        ArgumentException.ThrowIfNullOrWhiteSpace(property);
        ArgumentNullException.ThrowIfNull(source);

        // Calling this again for the same property replaces the earlier source.
        _sources[property] = source;
        return this;
    }

    /// <inheritdoc />
    public VideoSource this[string key] => _sources[key];

    /// <inheritdoc />
    public IEnumerable<string> Keys => _sources.Keys;

    /// <inheritdoc />
    public IEnumerable<VideoSource> Values => _sources.Values;

    /// <inheritdoc />
    public int Count => _sources.Count;

    /// <inheritdoc />
    public bool ContainsKey(string key) => _sources.ContainsKey(key);

    /// <inheritdoc />
    public bool TryGetValue(string key, out VideoSource value) => _sources.TryGetValue(key, out value!);

    /// <inheritdoc />
    public IEnumerator<KeyValuePair<string, VideoSource>> GetEnumerator() => _sources.GetEnumerator();

    /// <summary>
    /// The non-generic enumerator forwards to the generic one.
    /// </summary>
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

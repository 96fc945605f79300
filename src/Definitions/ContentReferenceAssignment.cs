/*
 * Pairs a single page reference property with the seed key of the page to link; both values are
 * checked for null, empty and whitespace, and neither is trimmed.
 */
namespace RenleTra.Optimizely.ContentSeeder.Definitions;

/// <summary>
/// Fixed reference assignment for one single content reference property, resolved after all planned pages exist.
/// Keys are seed keys, never CMS ids; a seed only links content it knows about.
/// </summary>
public sealed class ContentReferenceAssignment
{
    /// <summary>
    /// Initializes a reference assignment by seed key.
    /// </summary>
    public ContentReferenceAssignment(string propertyName, string key)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(propertyName);
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        PropertyName = propertyName;
        Key = key;
    }

    /// <summary>
    /// The single page reference property on the seeded page type.
    /// </summary>
    public string PropertyName { get; }

    /// <summary>
    /// The seed key of the page to link.
    /// </summary>
    public string Key { get; }
}

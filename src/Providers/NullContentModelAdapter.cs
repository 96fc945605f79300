/*
 * Stands in for the content model when no CMS connector is registered. It reports no framework
 * properties, content areas or references, returns the runtime type unchanged, and throws if asked
 * to build an asset reference.
 */
using RenleTra.Optimizely.ContentSeeder.Abstractions;

namespace RenleTra.Optimizely.ContentSeeder.Providers;

/// <summary>
/// A content model adapter that recognises nothing, for when no CMS connector is registered.
///
/// It reports no framework properties, no content areas and no content references, and cannot
/// create asset references.
/// </summary>
public sealed class NullContentModelAdapter : IContentModelAdapter
{
    public IReadOnlySet<string> FrameworkPropertyNames { get; } =
        new HashSet<string>(StringComparer.Ordinal);

    public Type GetOriginalType(object content) => content.GetType();

    public bool IsContentArea(Type propertyType) => false;

    public bool IsContentReference(Type propertyType) => false;

    public object FromAsset(Type propertyType, ContentHandle asset) =>
        throw new InvalidOperationException("No CMS connector is registered, so there is no asset reference to create.");
}

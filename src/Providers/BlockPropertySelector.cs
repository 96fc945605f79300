using System.Reflection;
using RenleTra.Optimizely.ContentSeeder.Abstractions;

namespace RenleTra.Optimizely.ContentSeeder.Providers;

/// <summary>
/// Selects the child properties of a block value that are safe to seed.
/// </summary>
internal static class BlockPropertySelector
{
    /// <summary>
    /// Public, settable properties of a child block, minus CMS framework metadata. When
    /// <paramref name="cultureSpecificOnly"/> is set, only the properties the connector reports as
    /// culture-specific are returned.
    /// </summary>
    internal static List<PropertyInfo> WritableBlockProperties(
        this IContentModelAdapter model, Type blockType, bool cultureSpecificOnly) =>
        blockType.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.CanWrite)
            .Where(p => !model.FrameworkPropertyNames.Contains(p.Name))
            .Where(p => !cultureSpecificOnly || model.IsCultureSpecific(p))
            .ToList();
}

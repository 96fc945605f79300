/*
 * Stands in for rich text when no CMS connector is registered. No type counts as rich text,
 * reading HTML gives null, and building a value throws.
 */
using RenleTra.Optimizely.ContentSeeder.Abstractions;

namespace RenleTra.Optimizely.ContentSeeder.Providers;

/// <summary>
/// A rich text converter that recognises nothing, for when no CMS connector is registered.
/// Every scalar is then treated as plain.
/// </summary>
public sealed class NullRichTextConverter : IRichTextConverter
{
    public bool IsRichText(Type propertyType) => false;

    public object FromHtml(string html) =>
        throw new InvalidOperationException("No CMS connector is registered, so there is no rich text value to create.");

    public string? ReadHtml(object value) => null;
}

/*
 * Tests a property type for rich text, builds a value from HTML and reads HTML back.
 */
namespace RenleTra.Optimizely.ContentSeeder.Abstractions;

/// <summary>Converts between HTML and the platform's rich text property values.</summary>
public interface IRichTextConverter
{
    bool IsRichText(Type propertyType);

    object FromHtml(string html);

    string ReadHtml(object value);
}

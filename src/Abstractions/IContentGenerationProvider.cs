/*
 * Defines the contract for filling a content object's properties with generated values for a
 * language, plus an internal extension that picks which overload to call. The interface has two
 * PopulateAsync overloads, and the one taking image providers has a default body that drops the
 * provider map and forwards to the basic overload. Implementations that never use per-bundle image
 * providers therefore need to implement only the basic overload. The extension method routes each
 * call: a non-empty provider map goes to the longer overload, anything else goes to the basic one.
 * An implementation must do nothing when the token is already cancelled on entry.
 */
using System.Reflection;
using RenleTra.Optimizely.ContentSeeder.Options;

namespace RenleTra.Optimizely.ContentSeeder.Abstractions;

/// <summary>
/// Implementations of this interface are responsible for populating the properties of content instances
/// for use in server-side tasks, such as data seeding or automated testing.
/// </summary>
/// <remarks>An implementation MUST be a no-op if ct is cancelled on entry.</remarks>
public interface IContentGenerationProvider
{
  /// <summary>
  /// Populates the properties of the specified content instance using the provided property metadata and language
  /// context.
  /// </summary>
  /// <param name="content">The content instance whose properties are to be populated. Must not be null.</param>
  /// <param name="properties">The collection of properties to populate on the content instance. Each property::Type determines what type
  /// of data the provider understands how to generate and store.</param>
  /// <param name="language">The language code or culture identifier to use for content generation. Cannot be null or empty.</param>
  /// <param name="contentType">The content type in use, providing additional context for established mapping propertiess.</param>
  /// <param name="imageSizes">Published images dimensions per property name.</param>
  /// <param name="ct">A cancellation token that an implementation should use to abort processing.</param>
  /// <returns>A task that represents the asynchronous population operation.</returns>
  Task PopulateAsync(
    object content,
    IEnumerable<PropertyInfo> properties,
    string language,
    Type? contentType = null,
    IReadOnlyDictionary<string, (int Width, int Height)>? imageSizes = default,
    CancellationToken ct = default);

  /// <summary>
  /// Populates the properties of the specified content instance using the provided property metadata and language
  /// context, and optionally specified per-bundle-type third-party image providers.
  /// </summary>
  /// <param name="content">The content instance whose properties are to be populated. Must not be null.</param>
  /// <param name="properties">The collection of properties to populate on the content instance. Each property::Type determines what type
  /// of data the provider understands how to generate and store.</param>
  /// <param name="language">The language code or culture identifier to use for content generation. Cannot be null or empty.</param>
  /// <param name="contentType">The content type in use, providing additional context for established mapping propertiess.</param>
  /// <param name="imageSizes">Published images dimensions per property name.</param>
  /// <param name="imageProviders">Provider names for each property name to use.</param>
  /// <param name="ct">A cancellation token that an implementation should use to abort processing.</param>
  /// <returns>A task that represents the asynchronous population operation.</returns>
  Task PopulateAsync(
    object content,
    IEnumerable<PropertyInfo> properties,
    string language,
    Type? contentType, 
    IReadOnlyDictionary<string, (int Width, int Height)>? imageSizes,
    IReadOnlyDictionary<string, ImageProvider>? imageProviders,
    CancellationToken ct = default)
    => PopulateAsync(content, properties, language, contentType, imageSizes, ct);
}

/// <summary>
/// Internal extensions for <see cref="IContentGenerationProvider"/>.
/// </summary>
internal static class ContentGenerationProviderExtensions
{
  /// <summary>
  /// Populates the content, using image providers if available, otherwise falling back to normal population.
  /// </summary>
  internal static Task PopulateWithImageProvidersAsync(
    this IContentGenerationProvider provider,
    object content,
    IEnumerable<PropertyInfo> properties,
    string language,
    Type? contentType,
    IReadOnlyDictionary<string, (int Width, int Height)>? imageSizes,
    IReadOnlyDictionary<string, ImageProvider>? imageProviders,
    CancellationToken ct)
  {
    // A null map and an empty map are handled the same way, so the longer overload is only reached
    // when at least one bundle type name has a provider entry.
    if (imageProviders is not null && imageProviders.Count > 0)
    {
      // The call is made through the interface, so an implementation that supplies its own body
      // for this overload receives the map. Without one, the default body discards the map and
      // ends up in the basic overload anyway.
      return provider.PopulateAsync(content, properties, language, contentType, imageSizes, imageProviders, ct);
    }
    // Fallback when no providers are given. Content, properties, language, contentType, imageSizes
    // and the token pass through unchanged.
    return provider.PopulateAsync(content, properties, language, contentType, imageSizes, ct);
  }
}

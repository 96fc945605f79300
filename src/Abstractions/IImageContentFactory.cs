using RenleTra.Optimizely.ContentSeeder.Options;

namespace RenleTra.Optimizely.ContentSeeder.Abstractions;

/// <summary>
/// Creates a media asset populated with an image from the configured random provider, and deletes
/// the assets a seed definition created.
/// </summary>
public interface IImageContentFactory
{
    /// <summary>Creates an image asset of the requested dimensions.</summary>
    Task<ContentHandle> CreateImageAsync(int width, int height, CancellationToken ct = default);

    /// <summary>
    /// Creates an image asset from a specific <paramref name="provider"/>. By default the provider
    /// is ignored and the two-argument overload is used.
    /// </summary>
    Task<ContentHandle> CreateImageAsync(int width, int height, ImageProvider? provider, CancellationToken ct = default) =>
        CreateImageAsync(width, height, ct);

    /// <summary>Deletes every image asset seeding created under the given definition id.</summary>
    Task DeleteSeededImagesAsync(string seedDefinitionId, CancellationToken ct = default);
}

/*
 * Turns image bytes from the image-source chain into media files in the CMS. Each image is saved
 * under SeededImagesFolder/<definition id>, the id being the definition currently applied, so
 * that deleting a definition's images is one folder delete.
 */
using Microsoft.Extensions.Options;
using RenleTra.Optimizely.ContentSeeder.Abstractions;
using RenleTra.Optimizely.ContentSeeder.Options;

namespace RenleTra.Optimizely.ContentSeeder.Providers.Media;

/// <summary>
/// Image content factory that stores each fetched or drawn image as a media file.
/// </summary>
public sealed class SeededImageContentFactory(
    IImageSource images,
    IContentWriter writer,
    ISeedDefinitionAccessor accessor,
    IOptions<ContentSeederOptions> options) : IImageContentFactory
{
    /// <inheritdoc />
    public Task<ContentHandle> CreateImageAsync(int width, int height, CancellationToken ct = default) =>
        CreateImageAsync(width, height, null, ct);

    /// <inheritdoc />
    public async Task<ContentHandle> CreateImageAsync(int width, int height, ImageProvider? provider, CancellationToken ct = default)
    {
        GeneratedImage image = await images.GetImageAsync(new ImageRequest(width, height, provider), ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException($"No image source produced a {width}x{height} image.");
        string fileName = $"seeded-{width}x{height}-{Guid.NewGuid():N}{image.Extension}";
        return await writer.SaveMediaAsync(FolderFor(accessor.Current?.Id ?? "unknown"), fileName, image.Bytes, ct).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public Task DeleteSeededImagesAsync(string seedDefinitionId, CancellationToken ct = default) =>
        writer.DeleteFolderAsync(FolderFor(seedDefinitionId), ct);

    /// <summary>The media folder that holds one definition's seeded files.</summary>
    internal string FolderFor(string seedDefinitionId) => $"{options.Value.SeededImagesFolder.TrimEnd('/')}/{seedDefinitionId}";
}

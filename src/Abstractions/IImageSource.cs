/*
 * Declares the contract for fetching image bytes of a requested size, optionally from a named
 * provider, and the record that returns those bytes with a file extension.
 */
namespace RenleTra.Optimizely.ContentSeeder.Abstractions;

/// <summary>
/// A source of image bytes. Every provider resolves to one of these; the factory imports the bytes
/// as a media asset.
/// </summary>
public interface IImageSource
{
    Task<GeneratedImage> GetImageAsync(ImageRequest request, CancellationToken ct = default);
}

/// <summary>The dimensions of the image to produce.</summary>
public sealed record ImageRequest(
    int Width,
    int Height,
    Options.ImageProvider? Provider = null);

/// <summary>The bytes and file extension of a produced image.</summary>
public sealed record GeneratedImage(byte[] Bytes, string Extension = ".jpg");

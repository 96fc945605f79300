/*
 * Downloads an illustration of the requested size over HTTP and returns its bytes as a PNG image,
 * or null when the download fails for any reason other than the caller cancelling. Each call
 * builds a URL from the width, height and an incremented per-instance counter, then fetches it
 * through a named client from the factory under a ten-second limit linked to the caller's token.
 * Returning null rather than throwing is what lets FallbackImageSource treat this source as
 * unavailable.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using RenleTra.Optimizely.ContentSeeder.Abstractions;

using Microsoft.Extensions.Logging;

namespace RenleTra.Optimizely.ContentSeeder.Providers.Media;

/// <summary>
/// Source of placeholder images built from random doodle illustrations, served by
/// doodleipsum.com.
/// </summary>
/// <remarks>
/// <para>
/// Doodle Ipsum produces illustrations rather than photographs, which suits content that
/// should look like it came from a person with a pen rather than a stock-photography session.
/// </para>
/// <para>
/// Because the image is served from the path, a deterministic counter is appended as a query
/// argument. Without it the server is entitled to answer identical requests with identical
/// responses, and a run would reuse one image throughout.
/// </para>
/// </remarks>
public sealed class DoodleIpsumImageSource(IHttpClientFactory httpClientFactory, ILogger<DoodleIpsumImageSource> logger) : IImageSource, IDescribesProvider
{
    /// <summary>
    /// Ceiling on a single download.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Deterministic, per-instance distinguisher appended to each request so identical sizes
    /// still map to distinct images.
    /// </summary>
    private int _counter;

    /// <inheritdoc />
    public ProviderInfo Describe() => new("Doodle Ipsum", "Random doodle illustrations");

    /// <inheritdoc />
    public async Task<GeneratedImage?> GetImageAsync(ImageRequest request, CancellationToken ct = default)
    {
        // Interlocked.Increment keeps the number distinct even when calls overlap; the first call
        // sends n=1, the next n=2.
        string url = $"https://doodleipsum.com/{request.Width}x{request.Height}/flat?bg=random&n={Interlocked.Increment(ref _counter)}";

        try
        {
            using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The linked token fires on either the caller's cancellation or the ten-second limit,
            // whichever comes first.
            timeout.CancelAfter(RequestTimeout);

            HttpClient client = httpClientFactory.CreateClient(ContentSeederNames.HttpClient);
            byte[] data = await client.GetByteArrayAsync(url, timeout.Token).ConfigureAwait(false);
            // The extension is fixed as .png; the response's content type is not inspected.
            return new GeneratedImage(data, ".png");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only the caller's own cancellation propagates; a timeout also raises
            // OperationCanceledException, but with ct still uncancelled it falls through to the
            // general handler and yields null.
            throw;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "ContentSeeder: Failed to download placeholder image from {Url}.", url);
            return null;
        }
    }
}

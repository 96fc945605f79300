/*
 * Downloads a photograph of the requested size over HTTP and returns its bytes as a JPEG image,
 * or null when the download fails for any reason other than the caller cancelling. Each call
 * builds a URL from the width, height and an incremented per-instance counter, then fetches it
 * through the named client under a ten-second limit linked to the caller's token. Returning null
 * rather than throwing is what lets FallbackImageSource treat this source as unavailable.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using RenleTra.Optimizely.ContentSeeder.Abstractions;

using Microsoft.Extensions.Logging;

namespace RenleTra.Optimizely.ContentSeeder.Providers.Media;

/// <summary>
/// Source of random stock photographs, served by picsum.photos; the default image provider.
/// </summary>
/// <remarks>
/// A counter is sent as the <c>random</c> argument, so identical sizes still give distinct
/// photographs rather than one cached answer.
/// </remarks>
public sealed class PicsumImageSource(IHttpClientFactory httpClientFactory, ILogger<PicsumImageSource> logger) : IImageSource, IDescribesProvider
{
    /// <summary>
    /// Ceiling on a single download.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Per-instance distinguisher appended to each request.
    /// </summary>
    private int _counter;

    /// <inheritdoc />
    public ProviderInfo Describe() => new("Picsum", "Random stock photographs");

    /// <inheritdoc />
    public async Task<GeneratedImage?> GetImageAsync(ImageRequest request, CancellationToken ct = default)
    {
        string url = $"https://picsum.photos/{request.Width}/{request.Height}?random={Interlocked.Increment(ref _counter)}";

        try
        {
            using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(RequestTimeout);

            HttpClient client = httpClientFactory.CreateClient(ContentSeederNames.HttpClient);
            byte[] data = await client.GetByteArrayAsync(url, timeout.Token).ConfigureAwait(false);
            return new GeneratedImage(data, ".jpg");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "ContentSeeder: Failed to download placeholder image from {Url}.", url);
            return null;
        }
    }
}

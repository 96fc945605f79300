/*
 * Picks an image source per request by provider identifier, calls it, and on a null result records
 * that provider as unavailable so later requests for it go straight to the fallback. The record is
 * a concurrent dictionary shared by every call on the instance and never cleared, so the switch
 * lasts for the instance's lifetime. Describe resolves the default provider and appends a note
 * about the drawn fallback unless that provider already is the fallback.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using RenleTra.Optimizely.ContentSeeder.Abstractions;
using RenleTra.Optimizely.ContentSeeder.Options;

namespace RenleTra.Optimizely.ContentSeeder.Providers.Media;

/// <summary>
/// Composite image source that tries a primary source first and switches, for good, to a
/// fallback source once the primary reports itself unusable.
/// </summary>
/// <remarks>
/// <para>
/// This is the mechanism behind the seeder's promise that it works without network access. A
/// run of many hundred picture attempts should not pay for hundreds of failed requests, so the first
/// request that comes back empty marks the provider unavailable and every subsequent request
/// goes straight to the fallback.
/// </para>
/// <para>
/// The primary is resolved per call rather than stored. The providers are
/// scoped registrations; resolving one from the root container here would force it to be a
/// singleton and sever it from the services it depends on.
/// </para>
/// </remarks>
public sealed class FallbackImageSource : IImageSource, IDescribesProvider
{
    private readonly Func<ImageProvider, IImageSource> _resolve;
    private readonly ImageProvider _defaultProvider;
    private readonly IImageSource _fallback;
    /// <summary>
    /// Keyed per provider, so one failing provider does not divert requests that name another; only
    /// the presence of a key is read, and the value is always true.
    /// </summary>
    private readonly ConcurrentDictionary<ImageProvider, bool> _unavailable = new();

    /// <summary>
    /// Initializes a two-option composite.
    /// </summary>
    /// <param name="primary"> The preferred source. </param>
    /// <param name="fallback"> The always-available source. </param>
    public FallbackImageSource(IImageSource primary, IImageSource fallback)
        : this(_ => primary, ImageProvider.Picsum, fallback)
    {
    }

    /// <summary>
    /// Initializes a composite that can switch between named alternatives.
    /// </summary>
    /// <param name="resolve"> Returns the source for a provider identifier. </param>
    /// <param name="defaultProvider"> The provider used when a request does not name one. </param>
    /// <param name="fallback"> Source used once the selected provider reports itself unusable. </param>
    public FallbackImageSource(Func<ImageProvider, IImageSource> resolve, ImageProvider defaultProvider, IImageSource fallback)
    {
        ArgumentNullException.ThrowIfNull(resolve);
        ArgumentNullException.ThrowIfNull(fallback);
        _resolve = resolve;
        _defaultProvider = defaultProvider;
        _fallback = fallback;
    }

    /// <inheritdoc />
    public ProviderInfo Describe()
    {
        // Report the provider that will be used first, since that is what a reader most wants
        // to know.
        IImageSource selected = _resolve(_defaultProvider);
        // A source that does not describe itself is reported by its type name.
        ProviderInfo inner = (selected as IDescribesProvider)?.Describe() ?? new ProviderInfo(selected.GetType().Name);
        // Trim removes the leading space that remains when the inner detail is empty.
        return ReferenceEquals(selected, _fallback)
            ? inner
            : inner with { Detail = (inner.Detail + " (drawn in code if unreachable)").Trim() };
    }

    /// <inheritdoc />
    public async Task<GeneratedImage?> GetImageAsync(ImageRequest request, CancellationToken ct = default)
    {
        // A request that names no provider uses the default given at construction.
        ImageProvider provider = request.Provider ?? _defaultProvider;
        IImageSource primary = _resolve(provider);
        // When the resolved source is the fallback itself, it is called directly, so it is never
        // marked unavailable or asked twice.
        if (ReferenceEquals(primary, _fallback))
        {
            return await primary.GetImageAsync(request, ct).ConfigureAwait(false);
        }

        // Requests that start before the first failure is recorded each still try the primary.
        if (!_unavailable.ContainsKey(provider))
        {
            GeneratedImage? image = await primary.GetImageAsync(request, ct).ConfigureAwait(false);
            if (image is not null)
            {
                return image;
            }

            // A single null result is enough to stop using this provider.
            _unavailable[provider] = true;
        }

        // The fallback's result is passed on as it is, null included.
        return await _fallback.GetImageAsync(request, ct).ConfigureAwait(false);
    }
}

using RenleTra.Optimizely.ContentSeeder.Definitions;

namespace RenleTra.Optimizely.ContentSeeder.Abstractions;

/// <summary>
/// Resolves a <see cref="VideoSource"/> to something a content area can embed, either a hosted
/// link or an uploaded file.
/// </summary>
public interface IVideoProvider
{
    /// <summary>
    /// Returns a video the caller can embed. The caller never needs to know whether
    /// the result is a link out to another site or a file in the Media folder.
    /// </summary>
    Task<ResolvedVideo> ResolveAsync(VideoSource source, CancellationToken ct = default);
}

/// <summary>
/// One video, ready to drop into a video content area: either a hosted <see cref="Url"/> or an
/// uploaded <see cref="Asset"/>.
/// </summary>
public sealed record ResolvedVideo(
    string? Url,
    ContentHandle? Asset,
    string? Title);

/*
 * Resolves a video source to a value for a video property. A URL list gives one of its links. The
 * YouTube and Vimeo kinds read the site's public feed (Atom for YouTube, RSS for Vimeo) through
 * the named client and pick one entry with its title; when the feed cannot be read or is empty,
 * one of the source's fallback links is used. Uploaded downloads its url, or SampleVideoUrl, and
 * stores it as a media file beside the definition's seeded images; a failed download gives an
 * empty result that the caller skips.
 */
using System.Xml.Linq;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using RenleTra.Optimizely.ContentSeeder.Abstractions;
using RenleTra.Optimizely.ContentSeeder.Definitions;
using RenleTra.Optimizely.ContentSeeder.Options;

namespace RenleTra.Optimizely.ContentSeeder.Providers.Media;

/// <summary>
/// Video provider over the public YouTube and Vimeo feeds and plain downloads.
/// </summary>
public sealed class VideoProvider(
    IHttpClientFactory httpClientFactory,
    IContentWriter writer,
    ISeedDefinitionAccessor accessor,
    IOptions<ContentSeederOptions> options,
    ILogger<VideoProvider> logger) : IVideoProvider
{
    private static readonly XNamespace Atom = "http://www.w3.org/2005/Atom";

    /// <inheritdoc />
    public async Task<ResolvedVideo> ResolveAsync(VideoSource source, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        return source.Kind switch
        {
            VideoSourceKind.UrlList => new ResolvedVideo(Pick(source.Links), null, null),
            VideoSourceKind.Uploaded => await UploadAsync(source.Links.FirstOrDefault() ?? options.Value.SampleVideoUrl, ct).ConfigureAwait(false),
            _ => await FromFeedAsync(source, ct).ConfigureAwait(false),
        };
    }

    /// <summary>Reads the site's feed and takes one entry, or a fallback link when that fails.</summary>
    private async Task<ResolvedVideo> FromFeedAsync(VideoSource source, CancellationToken ct)
    {
        VideoSite site = source.Kind is VideoSourceKind.YouTubeChannel or VideoSourceKind.YouTubePlaylist
            ? VideoSite.YouTube
            : VideoSite.Vimeo;
        string id = Uri.EscapeDataString(source.Id!);
        string url = source.Kind switch
        {
            VideoSourceKind.YouTubeChannel => $"https://www.youtube.com/feeds/videos.xml?channel_id={id}",
            VideoSourceKind.YouTubePlaylist => $"https://www.youtube.com/feeds/videos.xml?playlist_id={id}",
            VideoSourceKind.VimeoChannel => $"https://vimeo.com/channels/{id}/videos/rss",
            _ => $"https://vimeo.com/{id}/videos/rss",
        };

        try
        {
            string xml = await httpClientFactory.CreateClient(ContentSeederNames.HttpClient).GetStringAsync(url, ct).ConfigureAwait(false);
            XElement root = XDocument.Parse(xml).Root!;
            var entries = site == VideoSite.YouTube
                ? root.Elements(Atom + "entry").Select(e => (
                    Url: (string?)e.Elements(Atom + "link").FirstOrDefault(l => (string?)l.Attribute("rel") == "alternate")?.Attribute("href"),
                    Title: (string?)e.Element(Atom + "title")))
                : root.Elements("channel").Elements("item").Select(e => (Url: (string?)e.Element("link"), Title: (string?)e.Element("title")));
            var found = entries.Where(e => !string.IsNullOrWhiteSpace(e.Url)).ToList();
            if (found.Count > 0)
            {
                var entry = found[Random.Shared.Next(found.Count)];
                return new ResolvedVideo(entry.Url, null, entry.Title);
            }
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            logger.LogWarning(ex, "ContentSeeder: Could not read the {Site} feed {Url}; using the fallback.", site, url);
        }

        return new ResolvedVideo(Pick(source.Fallback), null, null);
    }

    /// <summary>Downloads a video file and stores it as media; an empty result when that fails.</summary>
    private async Task<ResolvedVideo> UploadAsync(string url, CancellationToken ct)
    {
        try
        {
            byte[] data = await httpClientFactory.CreateClient(ContentSeederNames.HttpClient).GetByteArrayAsync(url, ct).ConfigureAwait(false);
            string fileName = Path.GetFileName(new Uri(url).LocalPath);
            string folder = $"{options.Value.SeededImagesFolder.TrimEnd('/')}/{accessor.Current?.Id ?? "unknown"}";
            ContentHandle asset = await writer.SaveMediaAsync(folder, fileName, data, ct).ConfigureAwait(false);
            return new ResolvedVideo(null, asset, Path.GetFileNameWithoutExtension(fileName));
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            logger.LogWarning(ex, "ContentSeeder: Could not download the video {Url}; the property is left empty.", url);
            return new ResolvedVideo(null, null, null);
        }
    }

    private static string? Pick(IReadOnlyList<string> links) => links.Count == 0 ? null : links[Random.Shared.Next(links.Count)];
}

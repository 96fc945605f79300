/*
 * Describes where a video property takes its video from. The constructor is private, so instances
 * come only from the static factories; each factory fixes the Kind, and the ones taking an
 * identifier refuse a blank one and trim it. The constructor turns missing lists into empty ones
 * and a blank title property into null. Describe joins the kind, the id or the comma-joined links,
 * the title property and the comma-joined fallback with colons. For example, YouTube("abc",
 * "Title", ["x", "y"]) gives text ending ":abc:Title:x,y", and Urls("a", "b") gives text ending
 * ":a,b::".
 */
namespace RenleTra.Optimizely.ContentSeeder.Definitions;

/// <summary>
/// Where a video property might take a video from: an uploaded video, a
/// channel or playlist on a video service, or a list of links, with an
/// optional title property and fallback text.
/// </summary>
public sealed class VideoSource
{
    /// <summary>Which of the VideoSource factories built this.</summary>
    public VideoSourceKind Kind { get; }

    /// <summary>The channel or playlist to read, where there is one.</summary>
    public string? Id { get; }

    /// <summary>The videos to choose between, where they are named one by one.</summary>
    public IReadOnlyList<string> Links { get; }

    /// <summary>The name of the property the video's own title would be read from.</summary>
    public string? TitleProperty { get; }

    /// <summary>What to use when the source fails, in place of the video's own title.</summary>
    public IReadOnlyList<string> Fallback { get; }

    /// <summary>
    /// Construct a VideoSource. See the VideoSource factories for
    /// the documentation of each individual parameter.
    /// </summary>
    /// <param name="kind">The kind of VideoSource.</param>
    /// <param name="id">The channel, playlist or user to read.</param>
    /// <param name="urls">The inline list of URLs that can be chosen.</param>
    /// <param name="titleProperty">The name of the title property.</param>
    /// <param name="fallback">The fallback text to use if the lookup for the video fails.</param>
    private VideoSource(VideoSourceKind kind, string? id, IReadOnlyList<string>? urls, string? titleProperty,
        IReadOnlyList<string>? fallback)
    {
        Kind = kind;
        Id = id;
        // Links is never null; sources without links report an empty list, and that empty list
        // joins to nothing in Describe.
        Links = urls ?? [];
        // Null, "" and "  " are all stored as null, so Describe writes an empty segment for each
        // of them.
        TitleProperty = string.IsNullOrWhiteSpace(titleProperty) ? null : titleProperty;
        Fallback = fallback ?? [];
    }

    /// <summary>
    /// An uploaded video, optionally from the given address.
    /// </summary>
    public static VideoSource Uploaded(string? url = null) =>
        new(VideoSourceKind.Uploaded, id: null, urls: url is null ? null : [url],
            titleProperty: null, fallback: null);

    /// <summary>A video from a YouTube channel.</summary>
    public static VideoSource YouTube(string channelId, string? titleProperty = null,
        IReadOnlyList<string>? fallback = null)
    {
        // Only the channel id is trimmed; the title property and the fallback are passed through
        // as given.
        ArgumentException.ThrowIfNullOrWhiteSpace(channelId);
        return new VideoSource(VideoSourceKind.YouTubeChannel, channelId.Trim(), urls: null,
            titleProperty: titleProperty, fallback: fallback);
    }

    /// <summary>A video from a YouTube playlist.</summary>
    public static VideoSource YouTubePlaylist(string playlistId, string? titleProperty = null,
        IReadOnlyList<string>? fallback = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(playlistId);
        return new VideoSource(VideoSourceKind.YouTubePlaylist, playlistId.Trim(), urls: null,
            titleProperty: titleProperty, fallback: fallback);
    }

    /// <summary>A video from a Vimeo channel.</summary>
    public static VideoSource Vimeo(string channel, string? titleProperty = null,
        IReadOnlyList<string>? fallback = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(channel);
        // Vimeo and VimeoUser share this shape and differ only in the Kind they record.
        return new VideoSource(VideoSourceKind.VimeoChannel, channel.Trim(), urls: null,
            titleProperty: titleProperty, fallback: fallback);
    }

    /// <summary>A video among a user's own, asked of Vimeo.</summary>
    public static VideoSource VimeoUser(string user, string? titleProperty = null,
        IReadOnlyList<string>? fallback = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(user);
        return new VideoSource(VideoSourceKind.VimeoUser, user.Trim(), urls: null, titleProperty: titleProperty,
            fallback: fallback);
    }

    /// <summary>Some videos, chosen between.</summary>
    public static VideoSource Urls(params string[] urls)
    {
        ArgumentNullException.ThrowIfNull(urls);

        // A single blank entry rejects the whole list, so Urls("a", "") throws, while entries that
        // are not blank are stored untrimmed.
        if (urls.Length == 0 || urls.Any(string.IsNullOrWhiteSpace))
        {
            throw new ArgumentException("Provide at least one non-empty URL.", nameof(urls));
        }

        // A URL list never carries a title property or fallback text.
        return new VideoSource(VideoSourceKind.UrlList, null, urls, null, null);
    }

    /// <summary>A text that identifies this source by its kind, target, title property and fallback.</summary>
    public string Describe()
        => string.Join(':', Kind, Id ?? string.Join(',', Links), TitleProperty,
            string.Join(',', Fallback));
}

/*
 * Names video origins: uploads, a URL list, or YouTube and Vimeo feeds.
 */
namespace RenleTra.Optimizely.ContentSeeder.Definitions;

/// <summary>
/// Where a definition takes its videos from.
/// </summary>
public enum VideoSourceKind
{
    Uploaded,
    YouTubeChannel,
    YouTubePlaylist,
    VimeoChannel,
    VimeoUser,
    UrlList,
}

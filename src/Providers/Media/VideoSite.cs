/*
 * Tells which of two sites, YouTube or Vimeo, hosts a video.
 */
namespace RenleTra.Optimizely.ContentSeeder.Providers.Media;

/// <summary>The site a video lives on.</summary>
public enum VideoSite
{
    YouTube,
    Vimeo,
}

/*
 * Lists three image sources a seed run can choose between.
 */
namespace RenleTra.Optimizely.ContentSeeder.Options;

/// <summary>Where seeded images come from.</summary>
public enum ImageProvider
{
    Picsum,
    DoodleIpsum,
    Generated,
}

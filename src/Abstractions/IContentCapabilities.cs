/*
 * Exposes one flag telling callers whether the platform supports sections.
 */
namespace RenleTra.Optimizely.ContentSeeder.Abstractions;

/// <summary>What the content platform in use supports.</summary>
public interface IContentCapabilities
{
    bool SupportsSections { get; }
}

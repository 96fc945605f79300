namespace RenleTra.Optimizely.ContentSeeder.Abstractions;

/// <summary>
/// Runtime-discovered capabilities of the active CMS adapter.
/// </summary>
/// <param name="SupportsSections">Whether the adapter supports content sections.</param>
public sealed record ContentCapabilities(bool SupportsSections) : IContentCapabilities;

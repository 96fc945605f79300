/*
 * Lets a provider return a ProviderInfo describing its name and detail.
 */
namespace RenleTra.Optimizely.ContentSeeder.Abstractions;

/// <summary>A provider that can describe itself for the dashboard and startup banner.</summary>
public interface IDescribesProvider
{
    ProviderInfo Describe();
}

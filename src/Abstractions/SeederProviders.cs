namespace RenleTra.Optimizely.ContentSeeder.Abstractions;

/// <summary>
/// Groups the active editorial text provider and image provider for a seeding operation.
/// </summary>
public sealed record SeederProviders(
    // The provider supplying editorial text.
    ProviderInfo Text,

    // The provider supplying images.
    ProviderInfo Images
);

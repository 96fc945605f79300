namespace RenleTra.Optimizely.ContentSeeder.Abstractions;

/// <summary>What a provider is, for the dashboard and startup banner.</summary>
/// <param name="Name">Human-readable provider name, such as "Picsum".</param>
/// <param name="Detail">Smaller parenthetical detail shown after the name, such as the model in use. May be <see langword="null"/>.</param>
/// <param name="IsAi">
/// <see langword="true"/> when the provider makes a call during the seed run, so the dashboard can
/// count its usage alongside the AI authors.
/// </param>
public sealed record ProviderInfo(string Name, string? Detail = null, bool IsAi = false);

/*
 * Forwards the built-in generator table, the name lookup and the type lookup to one shared
 * property map instance, so static callers get the same answers as an injected map with no
 * additional generators.
 */
using Bogus;
using Microsoft.Extensions.Options;

namespace RenleTra.Optimizely.ContentSeeder.Providers.Bogus;

/// <summary>
/// Static accessor for the heuristic property map, backed by a process-wide
/// <see cref="DefaultBogusPropertyMap"/> so the lookup logic and the generator
/// catalogue have a single implementation. DI consumers should resolve
/// <see cref="DefaultBogusPropertyMap"/> (typically through the injected
/// <c>IBogusPropertyMap</c>) so <see cref="BogusGeneratorMapOptions"/> flow through;
/// this static instance always uses the empty, base-map-only options.
/// </summary>
internal static class BogusHeuristicMap
{
    private static readonly DefaultBogusPropertyMap _instance = new DefaultBogusPropertyMap(
        Microsoft.Extensions.Options.Options.Create(new BogusGeneratorMapOptions()));

    public static IReadOnlyDictionary<string, Func<Faker, object?>> Map
        => _instance.BuiltInMap;

    public static Func<Faker, object?>? Resolve(string propertyName, string? contentTypeName = null)
        => _instance.Resolve(propertyName, contentTypeName);

    public static object? ResolveByType(Type type, Faker faker)
        => _instance.ResolveByType(type, faker);
}

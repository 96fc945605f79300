using Bogus;

namespace RenleTra.Optimizely.ContentSeeder.Providers.Bogus;

/// <summary>
/// Maps content property names to Bogus faker factory functions.
/// </summary>
public interface IBogusPropertyMap
{
    /// <summary>Resolve a property name with optional content type context.</summary>
    Func<Faker, object?> Resolve(string propertyName, string? contentTypeName = null);

    /// <summary>Resolve a value by property type.</summary>
    object? ResolveByType(Type type, Faker faker);
}

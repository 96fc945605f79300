namespace RenleTra.Optimizely.ContentSeeder.Abstractions;

/// <summary>
/// Provider-neutral reference to content managed by the seeder.
/// Providers return a <c>ContentHandle</c> from
/// <see cref="IBlockDefinition{TDto}.CreateAsync"/> so the resolver can track
/// created items without coupling to Optimizely SDK references.
/// </summary>
public readonly record struct ContentHandle(
    string Id
)
{
    /// <summary>
    /// An empty handle used as the default / sentinel <c>ContentHandle</c>.
    /// </summary>
    public static ContentHandle Empty { get; } = new(string.Empty);

    /// <summary>
    /// <see langword="true"/> when <see cref="Id"/> is null or empty,
    /// indicating the provider returned no content reference (e.g. dry-run).
    /// </summary>
    public bool IsEmpty => string.IsNullOrEmpty(Id);
}

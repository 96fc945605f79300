/*
 * Normalises instance names so scoped generators and definitions can compare them by exact string.
 */
namespace RenleTra.Optimizely.ContentSeeder.Definitions;

/// <summary>
/// Trims the author-chosen instance name; null stays null (unscoped) and a blank name is rejected.
/// </summary>
internal static class DefinitionInstance
{
    internal static string? Normalise(string? instance)
    {
        if (instance is null)
        {
            return null;
        }

        // A blank but non-null name throws; " hero " becomes "hero".
        ArgumentException.ThrowIfNullOrWhiteSpace(instance);
        return instance.Trim();
    }
}

/*
 * Carries a string tag through awaited calls: Enter sets it, the returned object restores the
 * earlier tag, and Current reads it, which is null outside any scope.
 */
namespace RenleTra.Optimizely.ContentSeeder.Abstractions;

/// <summary>
/// Which slice of the run is on the stack right now, as a string.
///
/// AsyncLocal, not a plain static, so the value follows an awaited scope down through the calls
/// made inside it.
/// </summary>
public static class SeedInstanceScope
{
    static readonly AsyncLocal<string?> Holder = new();

    /// <summary>The instance tag above, or null when nothing set one.</summary>
    public static string? Current => Holder.Value;

    /// <param name="instance">The tag of the slice being applied.</param>
    public static IDisposable Enter(string instance)
    {
        // Example: Enter("a") then Enter("b"); disposing the inner scope restores "a", and
        // disposing the outer one restores null.
        var previous = Holder.Value;
        Holder.Value = instance;
        return new Restore(previous);
    }

    sealed class Restore : IDisposable
    {
        readonly string? previous;

        public Restore(string? previous) => this.previous = previous;

        public void Dispose() => Holder.Value = previous;
    }
}

/*
 * Sets an async-local flag for the length of a using block and puts back the earlier value on
 * dispose, so nested scopes unwind in order.
 */
namespace RenleTra.Optimizely.ContentSeeder.Abstractions;

/// <summary>
/// Flags whether work currently on the stack is creating a content version other than the
/// original language, so callers can tell without carrying the language through every call site.
/// </summary>
public static class LanguageVersionScope
{
    static readonly AsyncLocal<bool> Holder = new();

    /// <summary>
    /// True while the stack this is called on is filling a language version rather than laying down
    /// the original.
    ///
    /// AsyncLocal and not a plain static, so the value follows the awaited calls made inside the scope.
    /// </summary>
    public static bool IsActive => Holder.Value;

    public static IDisposable Enter()
    {
        // Saving the earlier value instead of resetting to false means that when an inner Enter
        // ends inside an outer one, the flag stays true until the outer scope is disposed.
        var previous = Holder.Value;
        Holder.Value = true;
        return new Restore(previous);
    }

    sealed class Restore : IDisposable
    {
        readonly bool previous;

        public Restore(bool previous) => this.previous = previous;

        public void Dispose() => Holder.Value = previous;
    }
}

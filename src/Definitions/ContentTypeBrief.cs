/*
 * Holds the guidance recorded for one content type, optionally bound to a named instance. The
 * generic subclass records entries through fluent methods that name properties by lambda
 * expression and store them under the property name. The non-generic base exposes the same
 * dictionaries and sets read-only to AiWritingBrief for merging. Within one brief a property is
 * blank or generated, never both, and a later call for the same property replaces the earlier
 * entry.
 */
using System.Linq.Expressions;
using System.Reflection;

namespace RenleTra.Optimizely.ContentSeeder.Definitions;

/// <summary>
/// Writing guidance for one content type.
/// </summary>
public abstract class ContentTypeBrief
{
    /// <summary>
    /// Keys are property names from PropertyName, compared case-sensitively. The private protected
    /// members mean subclasses can only come from this assembly.
    /// </summary>
    private protected readonly Dictionary<string, string> _guidance = new(StringComparer.Ordinal);
    private protected readonly Dictionary<string, PropertyLimit> _limits = new(StringComparer.Ordinal);
    private protected readonly HashSet<string> _blank = new(StringComparer.Ordinal);
    private protected readonly HashSet<string> _generated = new(StringComparer.Ordinal);

    private protected ContentTypeBrief(string? instance = null)
    {
        Instance = instance;
    }

    internal abstract Type ContentType { get; }

    internal string? Instance { get; }

    /// <summary>
    /// Null until Prompt is called. A later call replaces the earlier text.
    /// </summary>
    internal string? PromptText { get; private protected set; }

    internal IReadOnlyDictionary<string, string> PropertyGuidance => _guidance;

    internal IReadOnlyDictionary<string, PropertyLimit> PropertyLimits => _limits;

    internal IReadOnlyCollection<string> BlankProperties => _blank;

    internal IReadOnlyCollection<string> GeneratedProperties => _generated;
}

/// <summary>
/// Writing guidance for one content type, closed over that type.
/// <typeparamref name="T"/> may be a concrete content type, a shared interface,
/// or <c>object</c> for site-wide default guidance.
/// </summary>
public sealed class ContentTypeBrief<T> : ContentTypeBrief where T : class
{
    public ContentTypeBrief() : this(null)
    {
    }

    internal ContentTypeBrief(string? instance) : base(instance)
    {
    }

    internal override Type ContentType => typeof(T);

    /// <summary>Overall instruction for this type.</summary>
    public ContentTypeBrief<T> Prompt(string prompt)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(prompt);
        PromptText = prompt;
        return this;
    }

    /// <summary>
    /// Instruction for one property, named by expression so guidance follows
    /// a rename. Optional word and character limits are recorded alongside it.
    /// </summary>
    public ContentTypeBrief<T> Property(Expression<Func<T, object?>> property, string guidance, int? maxWords = null, int? maxCharacters = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(guidance);
        // Limits are optional, but each limit given must be at least 1. Zero or negative values
        // throw before anything is recorded.
        if (maxWords is < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(maxWords), maxWords, "maxWords must be at least 1.");
        }

        if (maxCharacters is < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(maxCharacters), maxCharacters, "maxCharacters must be at least 1.");
        }

        var name = PropertyName(property);
        _guidance[name] = guidance;
        // Guidance without any limit removes a limit recorded earlier for the same property.
        // Property(x => x.Heading, "...", maxWords: 10) followed by Property(x => x.Heading,
        // "...") leaves Heading unlimited.
        if (maxWords is not null || maxCharacters is not null)
        {
            _limits[name] = new PropertyLimit(maxWords, maxCharacters);
        }
        else
        {
            _limits.Remove(name);
        }

        return this;
    }

    /// <summary>
    /// Marks a property to be left blank rather than written.
    /// </summary>
    public ContentTypeBrief<T> Blank(Expression<Func<T, object?>> property)
    {
        // Blanking removes the property from the generated set, so whichever of Blank and
        // UseGenerator is called last wins.
        var name = PropertyName(property);
        _blank.Add(name);
        _generated.Remove(name);
        return this;
    }

    /// <summary>
    /// Marks a property as filled by a property generator rather than
    /// written by the model.
    /// </summary>
    public ContentTypeBrief<T> UseGenerator(Expression<Func<T, object?>> property)
    {
        var name = PropertyName(property);
        _generated.Add(name);
        _blank.Remove(name);
        return this;
    }

    private static string PropertyName(Expression<Func<T, object?>> expression)
    {
        ArgumentNullException.ThrowIfNull(expression);

        // Value-type results are boxed by conversion to object; step through
        // that before looking for the member access itself.
        var body = expression.Body is UnaryExpression { NodeType: ExpressionType.Convert } unary
            ? unary.Operand
            : expression.Body;
        // A chain such as x => x.Teaser.Heading yields only the last name, Heading. Method calls,
        // fields and indexers fall through to the exception.
        if (body is MemberExpression { Member: PropertyInfo property })
        {
            return property.Name;
        }

        throw new ArgumentException($"Expression '{expression}' must select a property, e.g. x => x.Heading.", nameof(expression));
    }
}

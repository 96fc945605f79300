/*
 * Collects per-content-type property generators and resolves which one produces a property's
 * value. ForContentType builds a ContentTypeGenerators<T>, lets the caller add plain, blank,
 * rich-text or language-tagged rules, and appends it to one shared list. Resolve and IsKitchenSink
 * scan that list for registrations whose type is assignable from the requested type and prefer the
 * deepest class, with interfaces lowest and the later registration winning ties. An instance name
 * is tried first against rules scoped to it, then unscoped rules; within one registration a
 * language tag is trimmed subtag by subtag before the neutral rule applies.
 */
using System.Linq.Expressions;
using System.Reflection;
using Bogus;

namespace RenleTra.Optimizely.ContentSeeder.Definitions;

/// <summary>
/// The set of per-type generators a definition's faker uses. Rules are keyed by concrete CLR content type and
/// property name, so two page types stay apart even when only one needs a custom prompt; definitions register any
/// content their seeds create (pages, blocks, media) the same way. <see cref="Resolve"/> walks the rules most derived
/// concrete type first, so an exact concrete-type match wins over a rule on an implemented interface; more types are
/// a config change, not a new engine.
/// </summary>
/// <example>
/// Use the KitchenSink body on a page and pin fields on blocks:
/// <code>generators
///     .ForContentType&lt;IBasicPage&gt;(page =&gt; page.KitchenSink(x =&gt; x.MainBody))
///     .ForContentType&lt;IMediaBlock&gt;(block =&gt; block.Property(x =&gt; x.Title, faker =&gt; faker.Lorem.Sentence(3)))
///     .ForContentType&lt;SpacerBlock&gt;(spacer =&gt; spacer.Property(x =&gt; x.SelectedSpacerSize, _ =&gt; "small"));</code></example>
public sealed class ContentGenerators
{
    /// <summary>
    /// Registrations in call order; order matters because the later of two equally deep matches
    /// wins.
    /// </summary>
    private readonly System.Collections.Generic.List<ContentTypeGenerators> _contentTypes = new();

    /// <summary>Adds property generators for a content type.</summary>
    public ContentGenerators ForContentType<T>(Action<ContentTypeGenerators<T>> configure) where T : class
    {
        ArgumentNullException.ThrowIfNull(configure);

        var generators = new ContentTypeGenerators<T>();
        // configure runs before the registration is added, so an exception in it leaves the list
        // unchanged.
        configure(generators);
        _contentTypes.Add(generators);

        return this;
    }

    /// <summary>
    /// Adds property generators for a content type restricted to definitions whose instance matches.
    /// </summary>
    public ContentGenerators ForContentType<T>(string instance, Action<ContentTypeGenerators<T>> configure) where T : class
    {
        ArgumentNullException.ThrowIfNull(configure);

        // Normalise trims the name and throws on a blank one; a null name makes this registration
        // unscoped, like the overload above.
        var generators = new ContentTypeGenerators<T>(DefinitionInstance.Normalise(instance));
        configure(generators);
        _contentTypes.Add(generators);

        return this;
    }

    /// <summary>
    /// Resolves the generator for a property: rules for the content type, its interfaces, then inheritance, most derived
    /// type first. With a language, a locale-tagged rule for that language joins the chain at the depth of the
    /// type's own rule, so it wins only where an author added one and otherwise trims to the bare rule. An
    /// instance-scoped definition can inherit an override pinned to its instance over the unscoped catalogue.
    /// </summary>
    public System.Func<Faker, object?>? Resolve(Type contentType, string propertyName, string? language = null, string? instance = null)
    {
        ArgumentNullException.ThrowIfNull(contentType);
        ArgumentException.ThrowIfNullOrWhiteSpace(propertyName);

        // Scoped rules are searched on their own first, so a scoped hit wins even over an unscoped
        // rule on a more derived type, e.g. a scoped rule on an interface beats an unscoped rule
        // on the concrete class.
        if (instance is not null)
        {
            var scoped = FindRule(contentType, propertyName, language, instance);
            if (scoped is not null)
            {
                return scoped;
            }
        }

        // Only unscoped registrations take part here; scoped ones never answer an unscoped lookup.
        return FindRule(contentType, propertyName, language, null);
    }

    /// <summary>
    /// Returns false when no registration defines a neutral rule for the property, so a property
    /// with only language-tagged rules is never reported as KitchenSink.
    /// </summary>
    internal bool IsKitchenSink(Type contentType, string propertyName, string? instance = null)
    {
        ArgumentNullException.ThrowIfNull(contentType);

        // A scoped registration that defines the property decides outright, even when its answer
        // is false.
        if (instance is not null && FindKitchenSink(contentType, propertyName, instance) is { } scoped)
        {
            return scoped;
        }

        return FindKitchenSink(contentType, propertyName, null) ?? false;
    }

    /// <summary>
    /// Instance names are compared by exact string, so the caller must pass a normalised name to
    /// match trimmed registrations.
    /// </summary>
    internal bool HasInstance(Type contentType, string instance)
    {
        // Any rule suffices: an instance scope applies per property, not per content type.
        return _contentTypes.Any(r => r.Instance == instance && r.ContentType.IsAssignableFrom(contentType));
    }

    private System.Func<Faker, object?>? FindRule(Type contentType, string propertyName, string? language, string? instance)
    {
        System.Func<Faker, object?>? best = null;
        var bestDepth = -1;

        foreach (var registered in _contentTypes)
        {
            // A null instance matches only null, so scoped and unscoped passes never mix;
            // IsAssignableFrom admits rules on the type itself, its base classes and its
            // interfaces.
            if (registered.Instance != instance || !registered.ContentType.IsAssignableFrom(contentType))
            {
                continue;
            }

            // Each registration applies its own language fallback first, so a deeper registration
            // with only a neutral rule still beats a shallower one with an exact language match.
            var generate = registered.Find(propertyName, language);
            if (generate is null)
            {
                continue;
            }

            var depth = InheritanceDepth(registered.ContentType);
            // Using >= lets a later registration at the same depth replace an earlier one, e.g.
            // two ForContentType<IBasicPage> calls that both set Title resolve to the second.
            if (depth >= bestDepth)
            {
                best = generate;
                bestDepth = depth;
            }
        }

        return best;
    }

    private bool? FindKitchenSink(Type contentType, string propertyName, string? instance)
    {
        ContentTypeGenerators? owner = null;
        var bestDepth = -1;

        foreach (var registered in _contentTypes)
        {
            // Rules holds only neutral entries, so the owner is the deepest registration with a
            // Property, Blank or RichText rule for the name.
            if (registered.Instance != instance
                || !registered.ContentType.IsAssignableFrom(contentType)
                || !registered.Rules.ContainsKey(propertyName))
            {
                continue;
            }

            var depth = InheritanceDepth(registered.ContentType);
            if (depth >= bestDepth)
            {
                owner = registered;
                bestDepth = depth;
            }
        }

        // The owner's own flag decides, so a deeper Property rule on the same name hides a
        // shallower KitchenSink rule; null means no registration defines it.
        return owner?.IsKitchenSink(propertyName);
    }

    // Classes rank by their distance from object, so a more derived class wins; interfaces rank 0, below any
    // class. Equal depths go to the later registration.
    private static int InheritanceDepth(Type type)
    {
        if (type.IsInterface)
        {
            return 0;
        }

        var depth = 0;
        // Counts the type and each base up to and including object: object gives 1, a class
        // deriving directly from object gives 2, its subclass 3.
        for (Type? walk = type; walk is not null; walk = walk.BaseType)
        {
            depth++;
        }

        return depth;
    }
}

/// <summary>
/// Property generators for one content type. Non-generic base so the rule walk can hold the generators of any
/// content type (<see cref="ContentTypeGenerators{T}"/>).
/// </summary>
public abstract class ContentTypeGenerators
{
    /// <summary>
    /// Neutral rules by case-sensitive property name; Property, Blank and RichText all write the
    /// same slot, so the last call for a name wins.
    /// </summary>
    private protected readonly Dictionary<string, System.Func<Faker, object?>> _rules =
        new(StringComparer.Ordinal);

    // Locale-tagged refinements keyed by property name, then by language tag (case-insensitively). A tag's lookup
    // chain trims subtags from the end: "en-GB", then "en".
    private protected readonly Dictionary<string, Dictionary<string, System.Func<Faker, object?>>> _localized =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Tracks whether the current neutral rule came from a KitchenSink RichText call; every other
    /// neutral setter removes the name.
    /// </summary>
    private protected readonly HashSet<string> _kitchenSink = new(StringComparer.Ordinal);

    private protected ContentTypeGenerators(string? instance = null)
    {
        Instance = instance;
    }

    /// <summary>
    /// The content type these generators apply to.
    /// </summary>
    internal abstract Type ContentType { get; }

    /// <summary>
    /// Optional author scope. When set, these generators apply only to definitions with the same instance name.
    /// </summary>
    internal string? Instance { get; }

    internal bool IsKitchenSink(string propertyName) => _kitchenSink.Contains(propertyName);

    internal IReadOnlyDictionary<string, System.Func<Faker, object?>> Rules => _rules;

    // An exact locale tag wins over a less specific tag, which wins over the neutral rule; the last registered
    // wins within one tag. Without a matching tag the neutral rule, if any, applies.
    internal System.Func<Faker, object?>? Find(string propertyName, string? language)
    {
        // Tagged rules are consulted only when a language is given and the property has at least
        // one; otherwise the neutral rule is returned directly.
        if (language is not null && _localized.TryGetValue(propertyName, out var byLanguage))
        {
            // For "zh-Hant-TW" this tries "zh-Hant-TW", "zh-Hant", then "zh" and stops at the
            // empty string; an empty language skips the loop, and the map ignores case.
            for (var tag = language; tag.Length > 0; tag = TrimLastSubtag(tag))
            {
                if (byLanguage.TryGetValue(tag, out var generate))
                {
                    return generate;
                }
            }
        }

        // Null when the property has no neutral rule, even if tagged rules exist for other
        // languages.
        return _rules.GetValueOrDefault(propertyName);
    }

    private static string TrimLastSubtag(string tag)
    {
        var cut = tag.LastIndexOf('-');
        // No hyphen, or one at index 0, ends the chain: both "en" and "-x" become empty.
        return cut <= 0 ? string.Empty : tag[..cut];
    }
}

/// <summary>Property generators for one content type <typeparamref name="T"/>.</summary>
public sealed class ContentTypeGenerators<T> : ContentTypeGenerators where T : class
{
    /// <summary>Creates generators for content type <typeparamref name="T"/>.</summary>
    public ContentTypeGenerators()
        : this(null)
    {
    }

    internal ContentTypeGenerators(string? instance)
        : base(instance)
    {
    }

    internal override Type ContentType => typeof(T);

    /// <summary>Generates one property's value for every instance of the type.</summary>
    public ContentTypeGenerators<T> Property(Expression<Func<T, object?>> property, System.Func<Faker, object?> generate)
    {
        ArgumentNullException.ThrowIfNull(generate);

        var name = PropertyName(property);
        // Replaces any earlier neutral or Blank rule and clears the KitchenSink flag; tagged rules
        // for the name are kept and still win for their languages.
        _rules[name] = generate;
        _kitchenSink.Remove(name);
        return this;
    }

    /// <summary>
    /// Leaves one property (a required reference, say) empty during content generation.
    /// </summary>
    public ContentTypeGenerators<T> Blank(Expression<Func<T, object?>> property)
    {
        var name = PropertyName(property);
        // A rule that returns null rather than no rule, so Resolve finds it and it hides any
        // shallower generator for the property.
        _rules[name] = _ => null;
        _kitchenSink.Remove(name);
        return this;
    }

    /// <summary>
    /// Rich-text property built by <see cref="RichTextGenerator"/> from the configured options.
    /// </summary>
    public ContentTypeGenerators<T> RichText(Expression<Func<T, object?>> property, Action<RichTextOptions> configure)
    {
        ArgumentNullException.ThrowIfNull(configure);

        var name = PropertyName(property);
        var options = new RichTextOptions();
        configure(options);
        // configure has already run, so if it threw the previous rule remains; the same options
        // object serves every call of the rule.
        _rules[name] = faker => RichTextGenerator.Build(faker, options);

        // The flag follows the latest RichText call, so a non-KitchenSink configuration on the
        // same name clears it.
        if (options.IsKitchenSink)
        {
            _kitchenSink.Add(name);
        }
        else
        {
            _kitchenSink.Remove(name);
        }

        return this;
    }

    /// <summary>
    /// Use the shared KitchenSink body mix for one rich-text property.
    /// </summary>
    public ContentTypeGenerators<T> KitchenSink(Expression<Func<T, object?>> property) => RichText(property, o => o.KitchenSink());

    /// <summary>
    /// A locale-tagged refinement of an existing rule: <paramref name="language"/> is matched exactly first and
    /// then with tag subtags trimmed from the end ("en-GB", "en"). Use it to regenerate free text for a second
    /// locale without restating the rules that stay the same.
    /// </summary>
    public ContentTypeGenerators<T> Property(Expression<Func<T, object?>> property, string language, System.Func<Faker, object?> generate)
    {
        ArgumentNullException.ThrowIfNull(generate);
        ArgumentException.ThrowIfNullOrWhiteSpace(language);

        var name = PropertyName(property);
        if (!_localized.TryGetValue(name, out var byLanguage))
        {
            // Each property gets its own case-insensitive map, so "EN-gb" and "en-GB" overwrite
            // each other; the key is stored trimmed.
            _localized[name] = byLanguage = new Dictionary<string, System.Func<Faker, object?>>(StringComparer.OrdinalIgnoreCase);
        }

        byLanguage[language.Trim()] = generate;
        return this;
    }

    private static string PropertyName(Expression<Func<T, object?>> expression)
    {
        ArgumentNullException.ThrowIfNull(expression);

        // Value properties lift the member access into a boxing conversion; reference lambdas do not.
        Expression body = expression.Body is UnaryExpression { NodeType: ExpressionType.Convert } lifted
            ? lifted.Operand
            : expression.Body;

        // A field or method call throws; a chained access returns its last property, so x =>
        // x.Hero.Title yields "Title".
        if (body is not MemberExpression { Member: PropertyInfo property })
        {
            throw new ArgumentException(
                $"Expression '{expression}' must select a property, e.g. x => x.Heading.", nameof(expression));
        }

        return property.Name;
    }
}

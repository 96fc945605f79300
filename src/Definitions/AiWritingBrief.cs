/*
 * Collects writing briefs per content type and merges them into one resolved brief for a requested
 * type. Each ForContentType call appends a ContentTypeBrief to one list. Resolve picks the briefs
 * whose type the requested type is assignable to and sorts them so more specific classes come
 * later. It then folds them in order: later guidance, limits and blank-or-generated markings
 * override earlier ones, while prompts accumulate. Briefs registered under a named instance are
 * folded in a second pass after the type-wide ones.
 */
namespace RenleTra.Optimizely.ContentSeeder.Definitions;

/// <summary>
/// A writing brief that steers the AI generator across a whole seed definition.
///
/// Guidance accumulates as content types are declared rather than being
/// replaced: a brief on an interface applies to everything implementing it,
/// and a brief on <c>object</c> applies site-wide. Resolve a content type to
/// its full brief when preparing a generation request.
/// </summary>
public sealed class AiWritingBrief
{
    /// <summary>Overall prompt for the generator.</summary>
    public string? Prompt { get; init; }

    /// <summary>Tone of voice the content should be written in.</summary>
    public string? ToneOfVoice { get; init; }

    /// <summary>Intended audience of the content.</summary>
    public string? Audience { get; init; }

    /// <summary>Further instructions for the generator.</summary>
    public string? Instructions { get; init; }

    /// <summary>
    /// Registers guidance for a content type, with its inheritance and
    /// interface implementers counted among the applicable types.
    /// </summary>
    public AiWritingBrief ForContentType<T>(Action<ContentTypeBrief<T>> configure) where T : class
    {
        // The brief is configured before it is stored. Each call appends, so two calls for the
        // same type both apply, in registration order.
        ArgumentNullException.ThrowIfNull(configure);
        var brief = new ContentTypeBrief<T>();
        configure(brief);
        _briefs.Add(brief);
        return this;
    }

    /// <summary>
    /// Registers guidance for a named instance of a content type. An instanced
    /// brief applies only to definitions bound to the same instance, and is
    /// applied after the type-wide briefs, so its guidance wins.
    /// </summary>
    public AiWritingBrief ForContentType<T>(string instance, Action<ContentTypeBrief<T>> configure) where T : class
    {
        ArgumentNullException.ThrowIfNull(configure);
        // The instance name is normalised once here. Resolve and HasInstance then compare it with
        // plain equality.
        var brief = new ContentTypeBrief<T>(DefinitionInstance.Normalise(instance));
        configure(brief);
        _briefs.Add(brief);
        return this;
    }

    /// <summary>Resolves the accumulated guidance for the unbound use of a content type.</summary>
    public ResolvedContentTypeBrief Resolve(Type contentType) => Resolve(contentType, instance: null);

    /// <summary>
    /// Resolves the accumulated guidance for a content type, bound to a named
    /// instance. When <paramref name="instance"/> is not null, briefs registered
    /// for that instance are applied after the type-wide ones.
    /// </summary>
    public ResolvedContentTypeBrief Resolve(Type contentType, string? instance)
    {
        ArgumentNullException.ThrowIfNull(contentType);

        // Type-wide briefs are those with a null Instance. For an unbound request, instanceMatches
        // stays empty and only this pass runs.
        var matches = Applicable(contentType, null);
        var instanceMatches = instance is null ? new List<ContentTypeBrief>() : Applicable(contentType, instance);
        var prompts = new List<string>();
        var guidance = new Dictionary<string, string>(StringComparer.Ordinal);
        var limits = new Dictionary<string, PropertyLimit>(StringComparer.Ordinal);
        var blank = new HashSet<string>(StringComparer.Ordinal);
        var generated = new HashSet<string>(StringComparer.Ordinal);

        foreach (var brief in matches)
        {
            AddPrompt(prompts, brief);
            foreach (var (property, text) in brief.PropertyGuidance)
            {
                // Later briefs overwrite earlier guidance and limits property by property. A later
                // brief that gives guidance without limits leaves an earlier limit in place.
                guidance[property] = text;
            }

            foreach (var (property, limit) in brief.PropertyLimits)
            {
                limits[property] = limit;
            }

            Fold(brief, blank, generated);
        }

        // Instance briefs apply after the type-wide guidance, so they win.
        foreach (var brief in instanceMatches)
        {
            AddPrompt(prompts, brief);
            foreach (var (property, text) in brief.PropertyGuidance)
            {
                // As in the type-wide pass, guidance without limits keeps an inherited limit.
                guidance[property] = text;
            }

            foreach (var (property, limit) in brief.PropertyLimits)
            {
                limits[property] = limit;
            }

            Fold(brief, blank, generated);
        }

        return new ResolvedContentTypeBrief(prompts, guidance, limits, blank, generated);
    }

    /// <summary>Whether guidance has been registered for a named instance of a content type.</summary>
    internal bool HasInstance(Type contentType, string instance) =>
        _briefs.Any(b => b.Instance == instance && b.ContentType.IsAssignableFrom(contentType));

    /// <summary>
    /// OrderBy is stable, so briefs at equal depth keep registration order. Interfaces sort first,
    /// then object, then each class below it.
    /// </summary>
    private List<ContentTypeBrief> Applicable(Type contentType, string? instance) =>
        _briefs
            .Where(b => b.Instance == instance && b.ContentType.IsAssignableFrom(contentType))
            .OrderBy(b => InheritanceDepth(b.ContentType))
            .ToList();

    private static void AddPrompt(List<string> prompts, ContentTypeBrief brief)
    {
        if (!string.IsNullOrWhiteSpace(brief.PromptText))
        {
            prompts.Add(brief.PromptText);
        }
    }

    /// <summary>
    /// The blank and generated sets stay disjoint, because marking a property one way removes it
    /// from the other set. The last brief to mention a property decides.
    /// </summary>
    private static void Fold(ContentTypeBrief brief, HashSet<string> blank, HashSet<string> generated)
    {
        foreach (var property in brief.BlankProperties)
        {
            blank.Add(property);
            generated.Remove(property);
        }

        foreach (var property in brief.GeneratedProperties)
        {
            generated.Add(property);
            blank.Remove(property);
        }
    }

    /// <summary>
    /// Depth of a type in the class hierarchy; interfaces count as zero.
    /// Briefs for deeper types are applied later, so their guidance wins.
    /// </summary>
    private static int InheritanceDepth(Type type)
    {
        // Interfaces rank below every class, object included.
        if (type.IsInterface)
        {
            return 0;
        }

        var depth = 0;
        // Counts the type itself and each ancestor. object gives 1, a class A deriving from object
        // gives 2, and B : A gives 3, so B's brief overrides A's, which overrides object's.
        for (var cursor = type; cursor is not null; cursor = cursor.BaseType)
        {
            depth++;
        }

        return depth;
    }

    /// <summary>
    /// Holds every registered brief in registration order. It is only appended to, never cleared.
    /// </summary>
    private readonly List<ContentTypeBrief> _briefs = [];

    /// <summary>Phrases to steer content away from.</summary>
    public IReadOnlyList<string> AvoidPhrases { get; init; } = [];

    /// <summary>Upper bound on how much text the generator should produce.</summary>
    public int MaxParagraphs { get; init; } = 4;
}

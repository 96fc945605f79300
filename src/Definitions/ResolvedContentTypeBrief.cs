namespace RenleTra.Optimizely.ContentSeeder.Definitions;

/// <summary>
/// A container-neutral content type brief: copy guidance and free-text property hints for
/// drafting, already resolved for the target. Deliberately carries no schema names or CMS
/// handles, so consumers can map it onto their own model.
/// </summary>
public sealed record ResolvedContentTypeBrief(
    IReadOnlyList<string> Prompts,
    IReadOnlyDictionary<string, string> PropertyGuidance,
    IReadOnlyDictionary<string, PropertyLimit> PropertyLimits,
    IReadOnlySet<string> BlankProperties,
    IReadOnlySet<string> GeneratedProperties
);

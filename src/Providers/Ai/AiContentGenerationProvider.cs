/*
 * Layers language-model prose over Bogus placeholders for one content item and its nested blocks,
 * or translates that prose from another language version of the item. Both public paths resolve
 * the writing brief, let the fallback fill placeholders, clear blank properties, then walk the
 * item and up to three levels of inline blocks and block lists to collect prose fields under
 * flattened names. One request per item goes through the subclass's GenerateJsonAsync, and the
 * reply is parsed, held to its length limits and written back onto each field's owner. A
 * configuration error sets _disabledReason, which this instance shares across all later calls, and
 * from then on they make no model requests.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using RenleTra.Optimizely.ContentSeeder.Abstractions;
using RenleTra.Optimizely.ContentSeeder.Definitions;
using RenleTra.Optimizely.ContentSeeder.Options;
using RenleTra.Optimizely.ContentSeeder.Providers.Bogus;

namespace RenleTra.Optimizely.ContentSeeder.Providers.Ai;

/// <summary>
/// Base class for the language-model content providers.
///
/// The provider is a layer over the Bogus one rather than a replacement for it. Bogus fills the
/// writable properties first, and the model is then asked only for the prose. A property the model
/// does not write keeps what Bogus produced; when the provider is switched off, fails, or returns
/// nothing for an item, that item keeps its generated placeholders and the run carries on.
///
/// Two language-model operations are offered. Generation writes an item together with the text in
/// its inline blocks and block lists in one request. Translation works from the copy already written
/// in another language: shareable values and blocks are copied across, and the text is the model's
/// translation of the source.
///
/// Each provider speaks its own wire protocol through <see cref="GenerateJsonAsync"/> and reports its
/// own <see cref="ProviderName"/>; everything else — the prompt, the parsing, the limits, the
/// fallbacks — is shared here so the providers behave the same.
/// </summary>
public abstract class AiContentGenerationProvider : IContentGenerationProvider, IContentTranslationProvider, IDescribesProvider
{
    /// <summary>
    /// Runs before any model request, so every property the model leaves unwritten keeps the
    /// placeholder it produced.
    /// </summary>
    private readonly BogusContentGenerationProvider _fallback;
    private readonly ISeedDefinitionAccessor _definitionAccessor;
    private readonly IRichTextConverter _richText;
    private readonly ILogger _logger;
    private readonly IContentModelAdapter _model;
    /// <summary>
    /// Used when the current seed definition is not an IAiSeedDefinition or gives no brief, so the
    /// rest of the code never handles a null brief.
    /// </summary>
    private static readonly AiWritingBrief _emptyBrief = new();

    /// <summary>
    /// A property whose name ends in one of these (ordinal, case-sensitive) is not treated as prose
    /// unless the brief gives it guidance; for example "ButtonUrl" and "ProductSku" are skipped,
    /// while "Heading" is kept.
    /// </summary>
    private static readonly string[] _nonProseSuffixes = new[]
    {
        "Url", "Uri", "Href", "Link", "Email", "Phone", "Telephone", "Color", "Colour",
        "Id", "Key", "Code", "Sku", "Slug", "Path", "Icon", "CssClass", "Class", "Target", "Template"
    };

    /// <summary>
    /// Non-null once a configuration error has been seen; only its null check is read, and it is
    /// never reset on this instance.
    /// </summary>
    private string? _disabledReason;

    protected AiContentGenerationProvider(
        BogusContentGenerationProvider fallback,
        ISeedDefinitionAccessor definitionAccessor,
        IRichTextConverter richText,
        ILogger logger,
        IContentModelAdapter? contentModel = null)
    {
        _fallback = fallback;
        _definitionAccessor = definitionAccessor;
        _richText = richText;
        _logger = logger;
        // Without an adapter a null one is used, so every _model call below has an object to go
        // to.
        _model = contentModel ?? new NullContentModelAdapter();
    }

    /// <summary>Names the provider in the log entries and in <see cref="Describe"/>.</summary>
    protected abstract string ProviderName { get; }

    /// <summary>
    /// The model the calls are made to, reported by <see cref="Describe"/>. Providers that do not
    /// know return nothing.
    /// </summary>
    protected virtual string? ModelName => null;

    /// <summary>Describes this provider and the model it uses.</summary>
    public ProviderInfo Describe() => new(ProviderName, ModelName, true);

    /// <summary>
    /// Sends a request and returns the JSON object the provider's model replied with, or null when it
    /// did not and the fallback should keep the item. Throws on a configuration problem the provider
    /// wants to surface (for example an API key rejected once per run).
    /// </summary>
    protected abstract Task<string?> GenerateJsonAsync(AiContentRequest request, CancellationToken ct);

    /// <summary>
    /// True when <paramref name="exception"/> means the provider cannot do its job at all — a rejected
    /// API key, an unknown model — so after it the run stops trying and uses generated content.
    /// </summary>
    protected virtual bool IsConfigurationError(Exception exception) => false;

    /// <summary>
    /// Forwards to the full overload with no image providers.
    /// </summary>
    public Task PopulateAsync(object content, IEnumerable<PropertyInfo> properties, string language,
        Type? contentType = null, IReadOnlyDictionary<string, (int Width, int Height)>? imageSizes = null, CancellationToken ct = default)
        => PopulateAsync(content, properties, language, contentType, imageSizes, imageProviders: null, ct);

    public async Task PopulateAsync(object content, IEnumerable<PropertyInfo> properties, string language,
        Type? contentType, IReadOnlyDictionary<string, (int Width, int Height)>? imageSizes,
        IReadOnlyDictionary<string, ImageProvider>? imageProviders, CancellationToken ct = default)
    {
        // Materialised once because the list is enumerated by the fallback, by ClearBlank and by
        // CollectTargets.
        var props = properties as IReadOnlyList<PropertyInfo> ?? properties.ToList();
        var brief = (_definitionAccessor.Current as IAiSeedDefinition)?.WritingBrief ?? _emptyBrief;
        var type = contentType ?? content.GetType();
        var typeBrief  = brief.Resolve(type, SeedInstanceScope.Current);

        // Placeholders are written first and unconditionally, so the item is complete even when
        // every later step returns early.
        await _fallback.PopulateAsync(content, props, language, contentType, imageSizes, imageProviders, ct).ConfigureAwait(false);

        // Runs before the disabled check, so properties the brief marks blank end up empty whether
        // or not the model is used.
        ClearBlank(content, props, typeBrief.BlankProperties);
        if (_disabledReason is not null)
        {
            return;
        }

        // Top-level targets have no source; nested owners are found by walking the blocks that the
        // fallback has just populated.
        var targets = CollectTargets(content, null, props, type, brief, typeBrief, prefix: "", depth: 0, languageVersion: LanguageVersionScope.IsActive);
        if (targets.Count == 0)
        {
            return;
        }

        var typeName = type.Name;
        // A single request carries every field, nested ones under their prefixed names.
        var request = AiPromptBuilder.BuildRequest(typeName, language, targets.Select(t => t.Field).ToList(), brief, typeBrief);
        var json = await RequestJsonAsync(request, typeName, ct).ConfigureAwait(false);

        if (json is not null)
        {
            await ApplyAsync(targets, json, language, brief, typeName, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Copies shareable values and blocks from the source, gives everything else placeholders, then
    /// asks the model to translate the source's prose into the target item; if that fails, the
    /// target keeps placeholders in the target language.
    /// </summary>
    public async Task TranslateAsync(object source, object target, IEnumerable<PropertyInfo> properties,
        string sourceLanguage, string targetLanguage, Type? contentType = null, CancellationToken ct = default)
    {
        var props = properties as IReadOnlyList<PropertyInfo> ?? properties.ToList();
        var brief = (_definitionAccessor.Current as IAiSeedDefinition)?.WritingBrief ?? _emptyBrief;
        var type = contentType ?? target.GetType();
        var typeBrief = brief.Resolve(type, SeedInstanceScope.Current);

        // These properties are translated rather than copied; the loop below keeps them out of the
        // copying.
        var translatable = SelectTextProperties(props, typeBrief, _definitionAccessor.Current?.Generators, type);
        var translatableNames = translatable.Select(t => t.Property.Name).ToHashSet(StringComparer.Ordinal);

        var remainder = new List<PropertyInfo>();
        foreach (var prop in props)
        {
            if (!prop.CanWrite || translatableNames.Contains(prop.Name))
            {
                continue;
            }
            // Non-prose strings such as a slug pass here and are copied unchanged, because they
            // were not selected as translatable.
            if (IsShareable(prop.PropertyType))
            {
                prop.SetValue(target, prop.GetValue(source));
            }
            else if (prop.CanRead && IsBlockProperty(prop.PropertyType))
            {
                CopyBlockProperty(source, target, prop, depth: 0, languageVersion: LanguageVersionScope.IsActive);
            }
            else
            {
                // Properties that are neither shareable nor blocks, for example a content area,
                // get placeholders instead of a copy.
                remainder.Add(prop);
            }
        }
        // Translatable properties also get placeholders, so they are filled even if the
        // translation is never applied.
        remainder.AddRange(translatable.Select(t => t.Property));

        await _fallback.PopulateAsync(target, remainder, targetLanguage, type, null, ct).ConfigureAwait(false);
        ClearBlank(target, props, typeBrief.BlankProperties);

        // Passing the source pairs each target with the object its text is read from; block list
        // items are matched by index.
        var targets = CollectTargets(target, source, props, type, brief, typeBrief, prefix: "", depth: 0, languageVersion: LanguageVersionScope.IsActive);
        // Copied blocks hold the source-language text, so each nested field is refilled with a
        // placeholder; otherwise a failed translation would leave untranslated text in the target.
        foreach (var nested in targets.Where(t => !ReferenceEquals(t.Owner, target)))
        {
            await _fallback.PopulateAsync(nested.Owner!, [nested.Property], targetLanguage, _model.GetOriginalType(nested.Owner!), null, ct).ConfigureAwait(false);
        }

        if (_disabledReason is not null)
        {
            return;
        }

        var fields = new List<AiTextField>();
        var sentTargets = new List<Target>();
        foreach (var t in targets)
        {
            // A target with no source counterpart, such as a list item past the end of the source
            // list, keeps its placeholder.
            if (t.Source is null)
            {
                continue;
            }
            var sourceValue = t.Property.GetValue(t.Source);
            // Rich text is sent to the model as its HTML.
            var sourceText = sourceValue as string ?? _richText.ReadHtml(sourceValue);
            if (string.IsNullOrWhiteSpace(sourceText))
            {
                continue;
            }
            fields.Add(t.Field with { SourceText = sourceText });
            // Kept alongside fields, so ApplyAsync writes only the fields that were actually sent.
            sentTargets.Add(t);
        }
        if (fields.Count == 0)
        {
            return;
        }

        var typeName = type.Name;
        var request = AiPromptBuilder.BuildTranslationRequest(typeName, sourceLanguage, targetLanguage, fields, brief);
        var json = await RequestJsonAsync(request, typeName, ct).ConfigureAwait(false);

        if (json is not null)
        {
            await ApplyAsync(sentTargets, json, targetLanguage, brief, typeName, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Wraps GenerateJsonAsync with timing, logging and failure handling; every outcome except
    /// caller cancellation becomes a JSON string or null.
    /// </summary>
    private async Task<string?> RequestJsonAsync(AiContentRequest request, string typeName, CancellationToken ct)
    {
        string? json;
        try
        {
            _logger.LogDebug("{Provider}: writing {ContentType} ({Language})…", ProviderName, typeName, request.Language);
            var started = Stopwatch.StartNew();
            json = await GenerateJsonAsync(request, ct).ConfigureAwait(false);
            var seconds = started.Elapsed.TotalSeconds;
            // Replies taking 20 seconds or more are logged at information level with hints on the
            // likely cause; faster ones go to debug.
            if (seconds >= 20)
            {
                _logger.LogInformation(
                    "{Provider}: {ContentType} ({Language}) took {Seconds:0.0}s. That includes time spent queued when several requests share a model that answers one at a time (see MaxParallelGeneration and OLLAMA_NUM_PARALLEL); a reasoning model thinking before it answers also adds to it (see ChatClientProviderOptions.Effort).",
                    ProviderName, typeName, request.Language, seconds);
            }
            else
            {
                _logger.LogDebug("{Provider}: wrote {ContentType} ({Language}) in {Seconds:0.0}s.", ProviderName, typeName, request.Language, seconds);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex) when (IsConfigurationError(ex))
        {
            // From here on the public methods and EnforceLimitsAsync skip their model requests.
            _disabledReason = ex.Message;
            _logger.LogError(ex,
                "{Provider} rejected the request for {ContentType}. AI generation is switched off for the rest of this run and generated placeholder values are used instead. Check the provider's API key, model and settings.",
                ProviderName, typeName);
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "{Provider} failed to generate content for {ContentType}. Keeping generated placeholder values for this item.", ProviderName, typeName);
            return null;
        }

        // An empty or whitespace reply is handled like a failed call, so the item keeps its
        // placeholders.
        if (string.IsNullOrWhiteSpace(json))
        {
            _logger.LogWarning("{Provider} returned no content for {ContentType}. Keeping generated placeholder values for this item.", ProviderName, typeName);
            return null;
        }

        return json;
    }

    /// <summary>
    /// Value types, strings and content references are copied across languages by assignment rather
    /// than translated.
    /// </summary>
    private bool IsShareable(Type type)
        => type.IsValueType || type == typeof(string) || _model.IsContentReference(type);

    private static void ClearBlank(object content, IEnumerable<PropertyInfo> properties, IReadOnlySet<string> blank)
    {
        // Most types have no blank properties, so the loop is skipped.
        if (blank.Count == 0)
        {
            return;
        }
        foreach (var prop in properties)
        {
            if (prop.CanWrite && blank.Contains(prop.Name))
            {
                // Reference types and strings accept null, so the placeholder is dropped to nothing.
                // A non-nullable value type cannot be null; give it its default instead.
                var nonNullable = prop.PropertyType.IsValueType && Nullable.GetUnderlyingType(prop.PropertyType) is null;
                prop.SetValue(content, nonNullable ? Activator.CreateInstance(prop.PropertyType) : null);
            }
        }
    }

    /// <summary>
    /// Recursively gathers prose targets from an owner and its blocks; names are flattened with
    /// prefixes, so a "Title" on the second item of list "Cards" inside inline block "Hero" becomes
    /// "Hero_Cards_2_Title".
    /// </summary>
    private List<Target> CollectTargets(
        object owner,
        object? source,
        IReadOnlyList<PropertyInfo> props,
        Type type,
        AiWritingBrief brief,
        ResolvedContentTypeBrief typeBrief,
        string prefix,
        int depth,
        bool languageVersion)
    {
        // Nested owners are cleared here; the top-level owner was already cleared by the caller.
        if (depth > 0)
        {
            ClearBlank(owner, props, typeBrief.BlankProperties);
        }
        var targets = SelectTextProperties(props, typeBrief, _definitionAccessor.Current?.Generators, type)
            .Select(t => t with { Field = t.Field with { Name = prefix + t.Field.Name }, Owner = owner, Source = source })
            .ToList();

        // Depth 0 is the item itself, so text is collected down to depth 3 but no blocks deeper
        // than that are walked.
        if (depth >= BogusContentGenerationProvider.MaxBlockDepth)
        {
            return targets;
        }

        foreach (var prop in props)
        {
            // A block property the brief marks blank is not walked, so nothing is written inside
            // it.
            if (!prop.CanRead || typeBrief.BlankProperties.Contains(prop.Name))
            {
                continue;
            }

            if (_model.TryGetBlockListItemType(prop.PropertyType, out var blockItemType))
            {
                if (prop.GetValue(owner) is not System.Collections.IList liveList)
                {
                    continue;
                }
                // Source list items are paired by position; with no source every nested target
                // gets a null Source.
                var originalList = source is null ? null : prop.GetValue(source) as System.Collections.IList;
                // Block list items use the non-language-version property set, while inline blocks
                // keep the caller's flag.
                var itemProps = BlockPropertySelector.WritableBlockProperties(_model, blockItemType, false);
                var itemBrief = brief.Resolve(blockItemType, SeedInstanceScope.Current);
                for (var i = 0; i < liveList.Count; i++)
                {
                    var item = liveList[i];
                    if (item is null)
                    {
                        continue;
                    }
                    var sourceItem = originalList is not null && i < originalList.Count ? originalList[i] : null;
                    // The index in the name is 1-based: the first item gives "Cards_1_".
                    targets.AddRange(CollectTargets(item, sourceItem, itemProps, blockItemType, brief, itemBrief, $"{prefix}{prop.Name}_{i + 1}_", depth + 1, languageVersion: false));
                }
                continue;
            }

            // Only inline blocks are walked; other property types carry no nested prose.
            if (!_model.IsLocalBlock(prop.PropertyType))
            {
                continue;
            }
            var blockOwner = prop.GetValue(owner);
            if (blockOwner is null)
            {
                continue;
            }
            var blockSource = source is null ? null : prop.GetValue(source);
            var blockBrief = brief.Resolve(prop.PropertyType, SeedInstanceScope.Current);
            targets.AddRange(CollectTargets(blockOwner, blockSource, BlockPropertySelector.WritableBlockProperties(_model, prop.PropertyType, languageVersion), prop.PropertyType, brief, blockBrief, $"{prefix}{prop.Name}_", depth + 1, languageVersion));
        }
        return targets;
    }

    private bool IsBlockProperty(Type type)
        => _model.IsLocalBlock(type) || _model.TryGetBlockListItemType(type, out _);

    /// <summary>
    /// Copies an inline block or a block list from source to target; a list is rebuilt from copies
    /// of its items, and a source value that is not a list sets the target to null.
    /// </summary>
    private void CopyBlockProperty(object source, object target, PropertyInfo prop, int depth, bool languageVersion)
    {
        var value = prop.GetValue(source);
        if (_model.TryGetBlockListItemType(prop.PropertyType, out var itemType))
        {
            if (value is not System.Collections.IList list)
            {
                prop.SetValue(target, null);
                return;
            }
            // A fresh List of the item type, so the target never shares the source's list
            // instance.
            var copy = (System.Collections.IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(itemType))!;
            foreach (var original in list)
            {
                if (original is not null)
                {
                    // Each item is a new block; null items are dropped from the copy.
                    copy.Add(CopyBlock(original, itemType, null, depth + 1, languageVersion: false));
                }
            }
            prop.SetValue(target, copy);
            return;
        }
        // A missing inline block on the source leaves the target's block as it was.
        if (value is null)
        {
            return;
        }
        var existing = prop.GetValue(target);
        var block = CopyBlock(value, prop.PropertyType, existing, depth + 1, languageVersion);
        // An existing target block was filled in place, so it only needs assigning when one was
        // created.
        if (existing is null)
        {
            prop.SetValue(target, block);
        }
    }

    /// <summary>
    /// Copies a block's writable values into existing, or into a new block when existing is null,
    /// skipping content areas and copying nested blocks only while depth is under 3.
    /// </summary>
    private object CopyBlock(object source, Type type, object? existing, int depth, bool languageVersion)
    {
        var block = existing ?? _model.CreateBlock(type);
        foreach (var prop in BlockPropertySelector.WritableBlockProperties(_model, type, languageVersion))
        {
            if (!prop.CanRead || _model.IsContentArea(prop.PropertyType))
            {
                continue;
            }
            if (IsBlockProperty(prop.PropertyType))
            {
                if (depth < BogusContentGenerationProvider.MaxBlockDepth)
                {
                    CopyBlockProperty(source, block, prop, depth, languageVersion);
                }
                continue;
            }
            var value = prop.GetValue(source);
            if (value is not null && _richText.IsRichText(prop.PropertyType))
            {
                // Rich text is rebuilt from its HTML, giving the target its own rich-text value;
                // other values are assigned as they are.
                value = _richText.FromHtml(_richText.ReadHtml(value) ?? "");
            }
            prop.SetValue(block, value);
        }
        return block;
    }

    /// <summary>
    /// Keeps writable string and rich-text properties, leaving out kitchen-sink, blank and
    /// definition-generated ones, and names with a non-prose suffix that have no guidance; limits
    /// from the brief are attached to each field.
    /// </summary>
    private List<Target> SelectTextProperties(IReadOnlyList<PropertyInfo> properties, ResolvedContentTypeBrief typeBrief, ContentGenerators? generators, Type type)
    {
        var result = new List<Target>();
        foreach (var prop in properties)
        {
            if (!prop.CanWrite || generators?.IsKitchenSink(type, prop.Name, SeedInstanceScope.Current) == true)
            {
                continue;
            }

            AiTextFieldKind kind;
            if (prop.PropertyType == typeof(string))
            {
                kind = AiTextFieldKind.ShortText;
            }
            else if (_richText.IsRichText(prop.PropertyType))
            {
                kind = AiTextFieldKind.RichText;
            }
            else
            {
                continue;
            }
            if (typeBrief.BlankProperties.Contains(prop.Name))
            {
                continue;
            }
            // A property the definition generates itself is left to Bogus even when the type
            // carries prose guidance for it.
            if (typeBrief.GeneratedProperties.Contains(prop.Name))
            {
                continue;
            }

            var guidance = typeBrief.PropertyGuidance.GetValueOrDefault(prop.Name);
            // Guidance outranks the suffix rule, so a "LinkText" property with guidance is written
            // by the model.
            if (guidance is null && IsNonProse(prop.Name))
            {
                continue;
            }

            var limit = typeBrief.PropertyLimits.GetValueOrDefault(prop.Name);
            // SourceText starts null; translation and shortening fill it in with a copy of the
            // field.
            result.Add(new Target(prop, new AiTextField(prop.Name, kind, guidance, null, limit?.MaxWords, limit?.MaxCharacters)));
        }
        return result;
    }

    private static bool IsNonProse(string propertyName)
        => _nonProseSuffixes.Any(suffix => propertyName.EndsWith(suffix, StringComparison.Ordinal));

    /// <summary>
    /// Owner is the object the property is set on; Source is its other-language counterpart, or
    /// null when generating.
    /// </summary>
    private sealed record Target(PropertyInfo Property, AiTextField Field)
    {
        public object? Owner { get; init; }
        public object? Source { get; init; }
    }

    /// <summary>
    /// Parses the reply, enforces limits, then writes each returned value onto its owner; fields
    /// missing from the reply keep their placeholders.
    /// </summary>
    private async Task ApplyAsync(List<Target> targets, string json, string language, AiWritingBrief brief, string typeName, CancellationToken ct)
    {
        var values = ParseReply(json, targets, typeName);
        if (values is null)
        {
            return;
        }

        await EnforceLimitsAsync(values, targets, language, typeName, ct).ConfigureAwait(false);

        foreach (var target in targets)
        {
            if (!values.TryGetValue(target.Field.Name, out var text))
            {
                continue;
            }
            try
            {
                // Rich text becomes HTML capped by the brief's MaxParagraphs and then a rich-text
                // value; short text is assigned as plain text.
                target.Property.SetValue(target.Owner, target.Field.Kind == AiTextFieldKind.RichText
                    ? _richText.FromHtml(AiTextFormatting.ToHtml(text, brief.MaxParagraphs))
                    : text);
            }
            catch (Exception ex)
            {
                // A failed assignment affects only this field; the remaining targets are still
                // written.
                _logger.LogWarning(ex, "Failed to set {PropertyName} on {ContentType} from {Provider}. Keeping the generated placeholder value.",
                    target.Field.Name, typeName, ProviderName);
            }
        }
    }

    /// <summary>
    /// Returns null only when the JSON is invalid or its root is not an object; otherwise it
    /// returns a possibly empty map from field name to text.
    /// </summary>
    private Dictionary<string, string>? ParseReply(string json, IReadOnlyList<Target> targets, string typeName)
    {
        using var document = ParseJson(json, typeName);
        if (document is null)
        {
            return null;
        }
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var target in targets)
        {
            // Missing keys, non-string values and blank strings are skipped, so those fields keep
            // their placeholders.
            if (!root.TryGetProperty(target.Field.Name, out var element)
                || element.ValueKind != JsonValueKind.String
                || string.IsNullOrWhiteSpace(element.GetString()))
            {
                continue;
            }
            var text = element.GetString()!.Trim();
            // Short text is stripped of markdown and then of tags; rich text is only trimmed,
            // because it is turned into HTML later.
            values[target.Field.Name] = target.Field.Kind == AiTextFieldKind.RichText
                ? text
                : AiTextFormatting.StripTags(AiTextFormatting.StripMarkdown(text));
        }
        return values;
    }

    /// <summary>
    /// Only short text is checked; all over-long fields go in one shortening request, and any still
    /// over their limit afterwards are trimmed locally.
    /// </summary>
    private async Task EnforceLimitsAsync(Dictionary<string, string> values, List<Target> targets, string language, string typeName, CancellationToken ct)
    {
        // Reads the current values, so calling it again after shortening sees the new text.
        bool IsTooLong(Target t) => t.Field.Kind == AiTextFieldKind.ShortText && values.TryGetValue(t.Field.Name, out var v) && AiTextFormatting.Exceeds(t.Field, v);

        var tooLong = targets.Where(IsTooLong).ToList();
        if (tooLong.Count == 0)
        {
            return;
        }

        if (_disabledReason is null)
        {
            var fields = tooLong
                .Select(t => t.Field with { SourceText = values[t.Field.Name] })
                .ToList();
            // This request can itself hit a configuration error and switch the provider off; the
            // trimming below runs either way.
            var json = await RequestJsonAsync(AiPromptBuilder.BuildShortenRequest(typeName, language, fields), typeName, ct).ConfigureAwait(false);
            // Parsed against the over-long targets only, so the reply can replace only those
            // fields.
            var shortened = json is null ? null : ParseReply(json, tooLong, typeName);
            if (shortened is not null)
            {
                foreach (var (name, text) in shortened)
                {
                    values[name] = text;
                }
            }
        }

        // Re-evaluated after shortening: a field the model brought within its limit is left alone,
        // and the rest are cut by TrimToLimit.
        foreach (var target in targets.Where(IsTooLong))
        {
            _logger.LogWarning("{Provider} wrote {Property} on {ContentType} longer than its limit; trimming it to fit.",
                ProviderName, target.Field.Name, typeName);
            values[target.Field.Name] = AiTextFormatting.TrimToLimit(values[target.Field.Name], target.Field);
        }
    }

    /// <summary>
    /// Returns null on malformed JSON after logging it; the caller owns and disposes the document
    /// it returns.
    /// </summary>
    private JsonDocument? ParseJson(string json, string typeName)
    {
        try
        {
            return JsonDocument.Parse(json);
        }
        catch (JsonException ex)
        {
            _logger.LogWarning(ex, "{Provider} returned invalid JSON for {ContentType}. Keeping generated placeholder values for this item.", ProviderName, typeName);
            return null;
        }
    }
}

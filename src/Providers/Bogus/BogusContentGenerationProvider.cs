/*
 * Fills a content object's writable properties with generated values from a Bogus Faker built for
 * the item's language, and recurses into local blocks and block lists. PopulateAsync enters
 * PopulateCoreAsync at depth zero. That method then sends each property one of several ways: it
 * skips it, gives it an image from the image factory, or hands it to a block helper that calls
 * PopulateCoreAsync again one level deeper. Otherwise the property gets a value from a
 * seed-definition rule, the rich text converter or the property map. Image sizes and providers are
 * keyed by dotted property paths and are narrowed with ChildMap at each block level. Locale
 * resolution falls back through parent tags, then the master language, then 'en', and shares one
 * set of already-reported languages across all calls.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Reflection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using RenleTra.Optimizely.ContentSeeder.Abstractions;
using RenleTra.Optimizely.ContentSeeder.Options;
using RenleTra.Optimizely.ContentSeeder.Definitions;
using BogusFaker = Bogus.Faker;

namespace RenleTra.Optimizely.ContentSeeder.Providers.Bogus;

public sealed class BogusContentGenerationProvider : IContentGenerationProvider, IDescribesProvider
{
    private readonly IImageContentFactory                                       _imageContentFactory;
    private readonly IBogusPropertyMap                                          _propertyMap;
    private readonly IOptions<ContentSeederOptions>                             _options;
    private readonly ILogger<BogusContentGenerationProvider>                    _logger;
    private readonly ISeedDefinitionAccessor?                                   _definitionAccessor;
    /// <summary>
    /// Only the result of TryAdd matters and the stored value is never read; keys compare
    /// case-insensitively, so 'de-CH' and 'DE-ch' count as one language.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool>                         _reportedLanguages;
    private readonly IRichTextConverter                                         _richText;
    private readonly IContentModelAdapter                                       _model;

    public BogusContentGenerationProvider(
        IImageContentFactory imageContentFactory,
        IBogusPropertyMap propertyMap,
        IOptions<ContentSeederOptions> options,
        ILogger<BogusContentGenerationProvider> logger,
        ISeedDefinitionAccessor? definitionAccessor = null,
        IRichTextConverter? richText = null,
        IContentModelAdapter? contentModel = null)
    {
        _imageContentFactory = imageContentFactory;
        _propertyMap         = propertyMap;
        _options             = options;
        _logger              = logger;
        _definitionAccessor  = definitionAccessor;
        // When no converter or model adapter is injected, these defaults are used instead, so
        // later code calls _richText and _model without null checks.
        _richText            = richText ?? new NullRichTextConverter();
        _model               = contentModel ?? new NullContentModelAdapter();

        // Each missing language is reported at most once; a large site saves
        // thousands of content items per run and must not flood the log.
        _reportedLanguages   = new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
    }

    public ProviderInfo Describe() => new("Bogus", "Generated placeholder text", false);

    /// <summary>
    /// Forwards with no image providers, so every configured image goes through the factory's
    /// overload that takes no provider.
    /// </summary>
    public Task PopulateAsync(
        object content,
        IEnumerable<PropertyInfo> properties,
        string language,
        Type? contentType = null,
        IReadOnlyDictionary<string, (int Width, int Height)>? imageSizes = null,
        CancellationToken ct = default)
        => PopulateAsync(content, properties, language, contentType, imageSizes, null, ct);

    /// <summary>
    /// The language-version flag is read once from LanguageVersionScope here and passed down by
    /// value; block lists override it with false for their items.
    /// </summary>
    public async Task PopulateAsync(
        object content,
        IEnumerable<PropertyInfo> properties,
        string language,
        Type? contentType,
        IReadOnlyDictionary<string, (int Width, int Height)>? imageSizes,
        IReadOnlyDictionary<string, ImageProvider>? imageProviders,
        CancellationToken ct = default)
        => await PopulateCoreAsync(
                content, properties, language, contentType, imageSizes, imageProviders,
                depth: 0, LanguageVersionScope.IsActive, ct)
            .ConfigureAwait(false);

    private async Task PopulateCoreAsync(
        object content,
        IEnumerable<PropertyInfo> properties,
        string language,
        Type? contentType,
        IReadOnlyDictionary<string, (int Width, int Height)>? imageSizes,
        IReadOnlyDictionary<string, ImageProvider>? imageProviders,
        int depth,
        bool languageVersion,
        CancellationToken ct)
    {
        // imageProviders names properties that are absent from imageSizes. Images are
        // only created for properties in imageSizes, so such a provider would never be
        // used. Warn once, at the top level.
        if (imageProviders is not null && depth == 0)
        {
            foreach (var propertyName in imageProviders.Keys)
            {
                if (imageSizes is null || !imageSizes.ContainsKey(propertyName))
                {
                    _logger.LogWarning(
                        "ContentSeeder: imageProviders names {PropertyName} on {ContentType}, but imageSizes does not, so no image is created for it.",
                        propertyName, contentType?.Name ?? content.GetType().Name);
                }
            }
        }

        // A new Faker is built on every call, so each nested block gets its own Faker for the same
        // language; a block list's item count comes from the caller's Faker.
        var faker = CreateFaker(language);
        var typeName = contentType?.Name;

        foreach (var prop in properties)
        {
            ct.ThrowIfCancellationRequested();

            // Leaves untouched any property that is not writable, any name the model adapter lists
            // as a framework property, and any content area.
            if (!prop.CanWrite || _model.FrameworkPropertyNames.Contains(prop.Name) || _model.IsContentArea(prop.PropertyType))
                continue;

            // Image properties: a content reference, filled only when image sizes are configured.
            if (_model.IsContentReference(prop.PropertyType))
            {
                // A content reference with no entry in imageSizes keeps its current value, and the
                // continue below still keeps it away from the value generators.
                if (imageSizes is not null && imageSizes.TryGetValue(prop.Name, out var dims))
                {
                    try
                    {
                        // A per-property provider wins over the library default.
                        var handle = imageProviders is not null && imageProviders.TryGetValue(prop.Name, out var imageProvider)
                            ? await _imageContentFactory.CreateImageAsync(dims.Width, dims.Height, imageProvider, ct).ConfigureAwait(false)
                            : await _imageContentFactory.CreateImageAsync(dims.Width, dims.Height, ct).ConfigureAwait(false);

                        // An empty handle means no asset was produced, so the property is left
                        // unset.
                        if (!handle.IsEmpty)
                        {
                            prop.SetValue(content, _model.FromAsset(prop.PropertyType, handle));
                        }
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        // A failed image only skips this property; the loop goes on with the next
                        // one. A cancellation goes on to the caller.
                        _logger.LogWarning(ex,
                            "Failed to create image asset for {PropertyName} on {ContentType}. Skipping.",
                            prop.Name, content.GetType().Name);
                    }
                }
                continue;
            }

            // Block properties, in both of their shapes: a block list, whose item
            // type the model adapter reports, or a local block.
            if (_model.TryGetBlockListItemType(prop.PropertyType, out var blockListItemType)
                || _model.IsLocalBlock(prop.PropertyType))
            {
                // A seed-definition entry for this block is a generator
                // override, which would be dropped once this branch
                // returned. Fall through to the rule branch below so the
                // definition wins, which is what an operator reading their
                // own seed definition reasonably expects.
                var nestedGeneratorRule = _definitionAccessor?.Current?.Generators?.Resolve(
                    contentType ?? _model.GetOriginalType(content),
                    prop.Name,
                    language,
                    SeedInstanceScope.Current);
                // With a rule present, control drops to the try block below, which resolves the
                // same rule again and assigns its value to the whole block property.
                if (nestedGeneratorRule is null)
                {
                    // Narrows the image maps to this property's dotted prefix, so 'Hero.Image'
                    // under property 'Hero' is looked up as 'Image' on the block's type.
                    var nested = new NestedImages(ChildMap(imageSizes, prop.Name), ChildMap(imageProviders, prop.Name));

                    // A null item type here means the IsLocalBlock check matched instead of the
                    // block-list check.
                    if (blockListItemType is not null)
                    {
                        await PopulateBlockListAsync(content, prop, blockListItemType, faker, language,
                                nested, depth, ct)
                            .ConfigureAwait(false);
                    }
                    else
                    {
                        await PopulateLocalBlockAsync(content, prop, language, nested, depth, languageVersion, ct).ConfigureAwait(false);
                    }

                    continue;
                }
            }

            try
            {
                // Rules are looked up by the declared content type when one is given, otherwise by
                // the model adapter's original type of the object, together with the property
                // name, the language and the current seed instance scope.
                var generatorRule = _definitionAccessor?.Current?.Generators?.Resolve(
                    contentType ?? _model.GetOriginalType(content),
                    prop.Name,
                    language,
                    SeedInstanceScope.Current);
                // A rule's output passes through RuleValue for rich text handling; without a rule,
                // ResolveValue's built-in lookup applies.
                var value = generatorRule is not null
                    ? RuleValue(generatorRule(faker), prop)
                    : ResolveValue(prop, faker, typeName);

                // A null value leaves the property as it was rather than clearing it.
                if (value is not null)
                {
                    prop.SetValue(content, value);
                }
            }
            catch (Exception ex)
            {
                // A failure in rule evaluation, conversion or assignment skips only this property.
                _logger.LogWarning(ex,
                    "Failed to set property {PropertyName} on {ContentType}. Skipping.",
                    prop.Name, content.GetType().Name);
            }
        }
    }

    // Extracts the portion of a flat image-size map that names a property inside
    // a nested block or element, keyed by the path relative to that block. The
    // dotted prefix is stripped, so "MainBlock.Image" nested under the "MainBlock"
    // property is looked up as "Image" when the block's own type is entered.
    //
    // A property literally named "MainBlock.Image" on the block's own type is not
    // reachable this way; that is an accepted limitation, since the dot makes the
    // two indistinguishable and ordinary CLR names never contain one.
    internal static IReadOnlyDictionary<string, T>? ChildMap<T>(
        IReadOnlyDictionary<string, T>? map, string propertyName)
    {
        // A null map stays null, so nested levels see no image configuration.
        if (map is null)
        {
            return null;
        }

        var prefix = propertyName + ".";
        Dictionary<string, T>? child = null;

        foreach (var (key, value) in map)
        {
            // A key equal to the bare prefix, such as 'Hero.', has nothing after the dot and is
            // skipped; matching is ordinal and therefore case-sensitive.
            if (key.Length <= prefix.Length || !key.StartsWith(prefix, StringComparison.Ordinal))
            {
                continue;
            }

            (child ??= new Dictionary<string, T>(StringComparer.Ordinal))[key[prefix.Length..]] = value;
        }

        // Returns null, not an empty map, when no key matches; every property under this block
        // then counts as having no image configured.
        return child;
    }

    /// <summary>
    /// Carries the narrowed sizes and providers for one block level into the block helpers.
    /// </summary>
    private sealed record NestedImages(
        IReadOnlyDictionary<string, (int Width, int Height)>? Sizes,
        IReadOnlyDictionary<string, ImageProvider>? Providers);

    private async Task PopulateLocalBlockAsync(
        object content,
        PropertyInfo prop,
        string language,
        NestedImages images,
        int depth,
        bool languageVersion,
        CancellationToken ct)
    {
        // Depth counts block levels below the top content: a block held by content at depth 3 is
        // neither created nor filled, so at most three block levels are seeded.
        if (depth >= MaxBlockDepth)
        {
            return;
        }

        try
        {
            // Reuse an existing block so its invariant language values survive;
            // create one when the content was generated without this property set.
            var block = prop.CanRead ? prop.GetValue(content) : null;
            // Only a block created here is assigned back; an existing one is filled through the
            // reference the getter returned.
            var created = block is null;
            block ??= _model.CreateBlock(prop.PropertyType);

            // Entering the block's own type, with the same language versioning as
            // the content that holds it.
            await PopulateCoreAsync(block, BlockPropertySelector.WritableBlockProperties(_model, prop.PropertyType,
                        languageVersion),
                    language, prop.PropertyType, images.Sizes, images.Providers, depth + 1, languageVersion, ct)
                .ConfigureAwait(false);

            if (created)
            {
                prop.SetValue(content, block);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is excluded from the filter so that it reaches the caller; any other
            // failure is logged and the outer loop moves on.
            _logger.LogWarning(ex,
                "Failed to populate local block {PropertyName} on {ContentType}. Skipping.",
                prop.Name, content.GetType().Name);
        }
    }

    private async Task PopulateBlockListAsync(
        object content,
        PropertyInfo prop,
        Type itemType,
        BogusFaker faker,
        string language,
        NestedImages images,
        int depth,
        CancellationToken ct)
    {
        // Same depth limit as for local blocks; at the limit the list property is left untouched.
        if (depth >= MaxBlockDepth)
        {
            return;
        }

        try
        {
            // Bounds come from validation attributes on the property, and the item count is drawn
            // at random between them using the caller's Faker.
            var (minimum, maximum) = BlockListBounds(prop);
            var count = faker.Random.Int(minimum, maximum);

            // The list is filled and assigned wholesale.
            // Items get the generic (invariant) populator; a block list has no language versioning.
            var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(itemType))!;
            // Computed once and reused for every item, with language versioning turned off.
            var itemProperties = BlockPropertySelector.WritableBlockProperties(_model, itemType, false);

            for (var i = 0; i < count; i++)
            {
                // Each item is a fresh block filled one level deeper; all items share the same
                // narrowed image maps, so each item gets its own images for the configured paths.
                var item = _model.CreateBlock(itemType);
                await PopulateCoreAsync(item, itemProperties, language, itemType, images.Sizes, images.Providers,
                        depth + 1, false, ct)
                    .ConfigureAwait(false);
                list.Add(item);
            }

            prop.SetValue(content, list);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A failure in any item discards the whole list, because the assignment is never
            // reached, and the property keeps its earlier value.
            _logger.LogWarning(ex,
                "Failed to create block list items for {PropertyName} on {ContentType}. Skipping.",
                prop.Name, content.GetType().Name);
        }
    }

    // Reads the length bounds that validation attributes attach to a block list
    // property, defaulting to one to three items. The attribute types are matched
    // by name rather than resolved from an assembly, so seeding does not depend on
    // a package that validates content.
    internal static (int minimum, int maximum) BlockListBounds(PropertyInfo prop)
    {
        int? minimum = null;
        int? maximum = null;

        foreach (var attribute in prop.GetCustomAttributesData())
        {
            var name = attribute.AttributeType.Name;
            // Only int-typed constructor arguments count; named arguments are not read, so a bound
            // set through a named property is ignored.
            var arguments = attribute.ConstructorArguments
                .Where(a => a.ArgumentType == typeof(int) && a.Value is int)
                .Select(a => (int)a.Value!)
                .ToArray();

            // When several attributes set the same bound, the one read last overwrites the earlier
            // ones.
            switch (name)
            {
                case "MinElementsAttribute":
                case "MinLengthAttribute":
                case "MinItemsAttribute":
                    if (arguments.Length > 0)
                    {
                        minimum = arguments[0];
                    }
                    break;
                case "MaxElementsAttribute":
                case "MaxLengthAttribute":
                case "MaxItemsAttribute":
                    if (arguments.Length > 0)
                    {
                        maximum = arguments[0];
                    }
                    break;
                // LengthAttribute is used only when it has both a minimum and a maximum argument.
                case "LengthAttribute":
                    if (arguments.Length > 1)
                    {
                        minimum = arguments[0];
                        maximum = arguments[1];
                    }
                    break;
            }
        }

        // A missing, zero or negative minimum becomes 1, so a list always gets at least one item.
        var min = Math.Max(1, minimum ?? 1);

        // A list should hold a handful of items, so an unbounded property is capped.
        // A cap below the minimum is discarded: honouring the minimum is the more
        // faithful reading than a list that would fail its own validation.
        var max = maximum is > 0
            ? Math.Min(maximum.Value, Math.Max(min, DefaultMaxBlockListItems))
            : Math.Max(min, DefaultMaxBlockListItems);

        // Worked cases: no attributes give (1, 3), MaxLength(10) gives (1, 3), MinLength(5) gives
        // (5, 5), and MinLength(2) with MaxLength(1) gives a max of 1 that is lifted here to (2,
        // 2); a maximum of zero or less counts as absent.
        return (min, Math.Max(min, max));
    }

    // Converts the plain value of a seed-definition rule through the rich text
    // converter when the target property is rich text; a RichTextValue supplies
    // its HTML directly and is skipped for a property that is not rich text.
    private object? RuleValue(object? value, PropertyInfo prop)
    {
        // A RichTextValue is only ever converted, never assigned raw; returning null leaves the
        // property unchanged.
        if (value is RichTextValue rich)
        {
            if (_richText.IsRichText(prop.PropertyType))
            {
                return _richText.FromHtml(rich.Html);
            }

            _logger.LogWarning(
                "Rich text rule for {PropertyName} on {ContentType} skipped: the property is not a rich text property.",
                prop.Name, prop.DeclaringType?.Name);
            return null;
        }

        // A plain string on a rich text property is passed to the converter as HTML, so any markup
        // in it is kept.
        if (value is string text && _richText.IsRichText(prop.PropertyType))
        {
            return _richText.FromHtml(text);
        }

        // Any other value is returned unchanged; a type mismatch fails in SetValue, and the caller
        // logs it.
        return value;
    }

    private object? ResolveValue(PropertyInfo prop, BogusFaker faker, string? typeName)
    {
        // HTML rich text gets generated paragraphs; other properties go to the
        // property map by name, then by type.
        if (_richText.IsRichText(prop.PropertyType))
        {
            // Generated lorem text is wrapped in a single paragraph element before conversion.
            return _richText.FromHtml("<p>" + faker.Lorem.Paragraph(3) + "</p>");
        }

        // The name lookup also receives the content-type name, which is null when the caller gave
        // no contentType.
        var generator = _propertyMap.Resolve(prop.Name, typeName);
        if (generator is not null)
        {
            return generator(faker);
        }

        // The final step picks a generator by the property's type; a null result leaves the
        // property unset.
        return _propertyMap.ResolveByType(prop.PropertyType, faker);
    }

    private BogusFaker CreateFaker(string language)
    {
        var locale = ResolveLocale(language);
        LocalizedLorem.Ensure(locale);
        return new BogusFaker(locale);
    }

    internal string ResolveLocale(string language)
    {
        // Resolution order: exact tag, then nearest parent tag, then the
        // nearest parent of the master language (a master language with no
        // map entry is no reason to emit Latin), then 'en'. All but an exact
        // match are reported once per language; parent substitutions at
        // information level, the master language and 'en' fallbacks as
        // warnings, since they point at a configuration gap.
        var map = _options.Value.LocaleMap;

        // An exact match is returned without any logging.
        if (map.TryGetValue(language, out var locale))
        {
            return locale;
        }

        // Walks shorter tags in turn: 'de-CH-1996' tries 'de-CH' and then 'de'.
        foreach (var parent in ParentTags(language))
        {
            if (map.TryGetValue(parent, out var parentLocale))
            {
                // A language is recorded on its first fallback of any kind, so later calls for it
                // log nothing at any level.
                if (_reportedLanguages.TryAdd(language, true))
                {
                    _logger.LogInformation(
                        "Language '{Language}' is not in ContentSeederOptions.LocaleMap; using the locale for '{Parent}' ('{Locale}').",
                        language, parent, parentLocale);
                }

                return parentLocale;
            }
        }

        // The current seed definition's master language takes precedence over the one in options.
        var master = _definitionAccessor?.Current?.MasterLanguage ?? _options.Value.MasterLanguage;

        if (!string.IsNullOrWhiteSpace(master))
        {
            // The master tag itself is tried first, then its parents, so 'fr-CA' tries 'fr-CA' and
            // then 'fr'.
            foreach (var candidate in ParentTags(master).Prepend(master))
            {
                if (map.TryGetValue(candidate, out var masterLocale))
                {
                    if (_reportedLanguages.TryAdd(language, true))
                    {
                        _logger.LogWarning(
                            "Language '{Language}' (or its base language) is not in ContentSeederOptions.LocaleMap. Using the master language's locale '{Locale}'. Add an entry to LocaleMap to generate it in its own locale.",
                            language, masterLocale);
                    }

                    return masterLocale;
                }
            }
        }

        if (_reportedLanguages.TryAdd(language, true))
        {
            _logger.LogWarning(
                "Language '{Language}' not found in ContentSeederOptions.LocaleMap. Falling back to 'en'.",
                language);
        }

        // The final fallback needs no map entry.
        return "en";
    }

    private static IEnumerable<string> ParentTags(string tag)
    {
        // Stops when no hyphen remains or the only one is at index 0, so '-x' yields nothing and
        // 'a-b-c' yields 'a-b' and then 'a'.
        while (tag.LastIndexOf('-') is > 0 and var index)
        {
            yield return tag = tag[..index];
        }
    }

    /// <summary>Default upper bound on items created in a block list property.</summary>
    private const int DefaultMaxBlockListItems = 3;

    /// <summary>
    /// Compared with the depth passed to the block helpers, where top-level content is depth 0.
    /// </summary>
    internal const int MaxBlockDepth = 3;
}

/*
 * Runs the seed definitions registered in DI against the CMS through IContentWriter and records
 * every item it writes through ISeedTracker. A seed builds and validates the tree, then writes the
 * shared blocks, the pages level by level (children beneath each node's first instance), the
 * content areas and references once every node exists, and last the language versions. Content
 * generation runs up to MaxParallelGeneration items at a time; saves and records stay sequential
 * and in tree order. Each item's record is inserted as partial before its write and completed
 * after, and a failed or cancelled run marks its rows partial before the exception goes on. The
 * tree's fingerprint, a SHA-256 over everything that shapes the output, is stored after a seed and
 * compared by the dry run and the changed-definitions query.
 */
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using RenleTra.Optimizely.ContentSeeder.Abstractions;
using RenleTra.Optimizely.ContentSeeder.Definitions;
using RenleTra.Optimizely.ContentSeeder.Options;

namespace RenleTra.Optimizely.ContentSeeder.Orchestration;

/// <summary>
/// Seeds, reseeds, previews and removes the registered <see cref="ISeedDefinition"/> trees.
/// </summary>
internal sealed class SeedOrchestrator(
    IEnumerable<ISeedDefinition> definitions,
    IContentWriter writer,
    IContentModelAdapter model,
    IContentGenerationProvider generator,
    ISeedTracker tracker,
    ISeedDefinitionAccessor accessor,
    IVideoProvider videos,
    IOptions<ContentSeederOptions> options,
    ILogger<SeedOrchestrator> logger,
    IImageContentFactory? images = null) : ISeedOrchestrator
{
    /// <summary>
    /// The registered definitions are copied to a list once, so every lookup and run below works
    /// over the same definitions in the same order.
    /// </summary>
    private readonly IReadOnlyList<ISeedDefinition> _definitions = definitions.ToList();

    /// <inheritdoc />
    public IReadOnlyList<string> DefinitionIds => _definitions.Select(d => d.Id).ToList();

    /// <inheritdoc />
    public Task SeedAsync(CancellationToken ct = default) => SeedRunAsync(_definitions, ct);

    /// <inheritdoc />
    public Task SeedAsync(string seedDefinitionId, CancellationToken ct = default) => SeedRunAsync([Find(seedDefinitionId)], ct);

    /// <inheritdoc />
    public async Task ReseedAsync(CancellationToken ct = default)
    {
        // Each definition is deleted before any is seeded again; SeedRunAsync skips every
        // definition that still has records, so without the delete step nothing would be written.
        foreach (var definition in _definitions)
        {
            await DeleteDefinitionAsync(definition, ct).ConfigureAwait(false);
        }
        await SeedRunAsync(_definitions, ct).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task ReseedAsync(string seedDefinitionId, CancellationToken ct = default)
    {
        // Find throws for an unknown id before anything is deleted, so a mistyped id leaves
        // existing content untouched.
        var definition = Find(seedDefinitionId);
        await DeleteDefinitionAsync(definition, ct).ConfigureAwait(false);
        await SeedRunAsync([definition], ct).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task DeleteAllAsync(CancellationToken ct = default)
    {
        // The per-definition deletes come first because each one reads that definition's records
        // to find the content ids; clearing the tracker first would leave nothing to delete by.
        foreach (var definition in _definitions)
        {
            await DeleteDefinitionAsync(definition, ct).ConfigureAwait(false);
        }
        await tracker.TruncateAsync(ct).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public Task DeleteAllAsync(string seedDefinitionId, CancellationToken ct = default) =>
        DeleteDefinitionAsync(Find(seedDefinitionId), ct);

    /// <inheritdoc />
    public async Task<DryRunResult> DryRunAsync(CancellationToken ct = default)
    {
        // Definitions are previewed one after another, in registration order, and the result lists
        // them in that order.
        var results = new List<DryRunDefinitionResult>();
        foreach (var definition in _definitions)
        {
            results.Add(await DryRunDefinitionAsync(definition, ct).ConfigureAwait(false));
        }
        return new DryRunResult(results);
    }

    /// <inheritdoc />
    public async Task<DryRunResult> DryRunAsync(string seedDefinitionId, CancellationToken ct = default) =>
        new([await DryRunDefinitionAsync(Find(seedDefinitionId), ct).ConfigureAwait(false)]);

    /// <inheritdoc />
    public async Task<IReadOnlyList<string>> GetChangedDefinitionsAsync(CancellationToken ct = default)
    {
        var changed = new List<string>();
        foreach (var definition in _definitions)
        {
            // A definition that was never seeded has no stored fingerprint and is therefore never
            // reported as changed.
            if (await IsChangedAsync(definition, Prepare(definition), ct).ConfigureAwait(false))
            {
                changed.Add(definition.Id);
            }
        }
        return changed;
    }

    /// <summary>The registered definition with this id; an unknown id names itself in the error.</summary>
    private ISeedDefinition Find(string seedDefinitionId) =>
        _definitions.FirstOrDefault(d => d.Id == seedDefinitionId)
        ?? throw new InvalidOperationException($"No seed definition with the id '{seedDefinitionId}' is registered.");

    /// <summary>Builds and validates the tree, and resolves its languages.</summary>
    private (SeedTree Tree, SeedLanguages Languages) Prepare(ISeedDefinition definition)
    {
        // Validate runs before any languages are resolved or content is written, so its checks
        // apply to seeds, dry runs and change checks alike.
        var tree = definition.Build();
        tree.Validate();
        return (tree, SeedLanguages.Resolve(definition, options.Value));
    }

    /// <summary>True when a stored fingerprint exists and differs from the tree's current one.</summary>
    private async Task<bool> IsChangedAsync(ISeedDefinition definition, (SeedTree Tree, SeedLanguages Languages) prepared, CancellationToken ct)
    {
        // A missing fingerprint counts as unchanged; that is also the case after a failed run,
        // because the fingerprint is stored only at the end of a successful seed.
        var stored = await tracker.GetDefinitionFingerprintAsync(definition.Id, ct).ConfigureAwait(false);
        return stored is not null && stored != Fingerprint(prepared.Tree, prepared.Languages);
    }

    /// <summary>
    /// Seeds each definition that has no records yet, under one run id. A failure or cancel marks
    /// the run's rows partial and rethrows.
    /// </summary>
    private async Task SeedRunAsync(IReadOnlyList<ISeedDefinition> toSeed, CancellationToken ct)
    {
        // One run id covers every definition in this call, so a failure in a later definition also
        // marks the rows of earlier, finished definitions as partial.
        var seedRunId = Guid.NewGuid();
        try
        {
            foreach (var definition in toSeed)
            {
                // Cancellation is checked between definitions; inside a definition it travels
                // through the token passed to each step.
                ct.ThrowIfCancellationRequested();
                // Any record counts, partial ones included, so a definition whose run failed stays
                // skipped until it is reseeded or deleted.
                if ((await tracker.GetByDefinitionAsync(definition.Id, ct).ConfigureAwait(false)).Count > 0)
                {
                    logger.LogInformation("ContentSeeder: {Definition} is already seeded; skipped.", definition.Id);
                    continue;
                }

                var (tree, languages) = Prepare(definition);
                accessor.Current = definition;
                // Block ids and node keys share the Handles map of this run, which later steps use
                // to resolve content areas and references.
                var run = new Run(definition.Id, seedRunId, languages);
                // The order matters: blocks exist before pages so areas can point at them, and
                // assignment waits until every page exists because a reference may target a page
                // created later in the tree. For example, in a tree where the start page links to
                // a "contact" child, that child is created after its parent. Language versions
                // come last so they are copied from the finished master.
                await SeedBlocksAsync(run, tree.Blocks, ct).ConfigureAwait(false);
                await SeedPagesAsync(run, tree.Nodes, writer.PagesRoot, ct).ConfigureAwait(false);
                await AssignAsync(run, ct).ConfigureAwait(false);
                await SeedLanguageVersionsAsync(run, ct).ConfigureAwait(false);
                // The fingerprint is stored only after every step has succeeded, so a stored value
                // always describes a complete seed.
                await tracker.SetDefinitionFingerprintAsync(definition.Id, Fingerprint(tree, languages), ct).ConfigureAwait(false);
                logger.LogInformation("ContentSeeder: seeded {Definition}, {Count} items in {Languages}.",
                    definition.Id, run.Items.Count, string.Join(", ", languages.All));
            }
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "ContentSeeder: seed run {SeedRunId} stopped; its records stay partial.", seedRunId);
            // CancellationToken.None lets the rows be marked even when the run stopped because its
            // own token was cancelled; the bare throw keeps the original exception and stack.
            await tracker.MarkRunPartialAsync(seedRunId, CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>Creates the shared blocks in the seeded blocks folder, reusing recorded ones.</summary>
    private async Task SeedBlocksAsync(Run run, IReadOnlyList<BlockDefinition> blocks, CancellationToken ct)
    {
        // The folder is looked up, or created, even when every block is reused or the tree has no
        // blocks.
        var folder = await writer.GetFolderAsync(options.Value.SeededBlocksFolder, ct).ConfigureAwait(false);
        var toCreate = new List<BlockDefinition>();
        foreach (var block in blocks)
        {
            // The lookup is by block id and master language, not by definition, so a block
            // recorded by another definition is reused. A reused block gets no record, no language
            // versions and no item in this run.
            var existing = await tracker.GetBlockByDefinitionIdAsync(block.Id, run.Languages.Master, ct).ConfigureAwait(false);
            if (existing is not null)
            {
                run.Handles[block.Id] = Handle(existing.ContentId);
            }
            else
            {
                toCreate.Add(block);
            }
        }

        var items = await GenerateAsync(toCreate, async (block, token) =>
        {
            var item = new Item(writer.Create(block.Type, folder, Guid.NewGuid()), block.Type, block.Instance,
                block.ImageSizes, block.ImageProviders, block.Videos, block.Id);
            await PopulateAsync(item, run.Languages.Master, token).ConfigureAwait(false);
            // Configure runs after generation so its values override generated ones; the index is
            // the block's position among the blocks being created. For example, if the first of
            // two blocks is reused, the second gets index 0.
            block.Configure?.Invoke(item.Content, toCreate.IndexOf(block));
            return item;
        }, ct).ConfigureAwait(false);

        foreach (var item in items)
        {
            // Saves happen one at a time in the blocks' order, whatever order generation finished
            // in; SaveTrackedAsync sets the handle read on the next line.
            await SaveTrackedAsync(run, item, item.Content, run.Languages.Master, ct).ConfigureAwait(false);
            run.Handles[item.BlockId!] = item.Handle;
        }
    }

    /// <summary>
    /// Creates every instance of each node beneath <paramref name="parent"/>, then each node's
    /// children beneath its first instance.
    /// </summary>
    private async Task SeedPagesAsync(Run run, IReadOnlyList<SeedNode> nodes, ContentHandle parent, CancellationToken ct)
    {
        // Each node becomes one plan entry per instance. For example, nodes [A with count 3, B
        // with count 1] give (A,0), (A,1), (A,2), (B,0).
        var planned = nodes.SelectMany(node => Enumerable.Range(0, node.Count).Select(index => (Node: node, Index: index))).ToList();
        var items = await GenerateAsync(planned, async (plan, token) =>
        {
            var item = new Item(writer.Create(plan.Node.Type, parent, Guid.NewGuid()), plan.Node.Type, plan.Node.Instance,
                plan.Node.ImageSizes, plan.Node.ImageProviders, plan.Node.Videos, null, plan.Node);
            await PopulateAsync(item, run.Languages.Master, token).ConfigureAwait(false);
            // The index is the instance number within its node, which lets Configure tell
            // instances apart.
            plan.Node.Configure?.Invoke(item.Content, plan.Index);
            return item;
        }, ct).ConfigureAwait(false);

        // Siblings are saved in plan order, so the order in which they are saved follows the
        // definition even when generation runs in parallel.
        foreach (var item in items)
        {
            await SaveTrackedAsync(run, item, item.Content, run.Languages.Master, ct).ConfigureAwait(false);
        }

        // A node with count 0 has no instance, so its children are not created and its key gets no
        // handle; a reference to that key then fails with KeyNotFoundException during assignment.
        foreach (var node in nodes.Where(n => n.Count > 0))
        {
            // Children go beneath the first instance only; the other instances of a node stay
            // without children.
            var first = items.First(i => i.Node == node).Handle;
            if (node.Key is not null)
            {
                run.Handles[node.Key] = first;
            }
            await SeedPagesAsync(run, node.Children, first, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Fills content areas and references on the master pages once every block and keyed page
    /// exists, and saves the pages that changed.
    /// </summary>
    private async Task AssignAsync(Run run, CancellationToken ct)
    {
        // Only pages whose node asks for content areas or references are reopened; blocks and
        // other pages are left as saved.
        foreach (var item in run.Items.Where(i => i.Node is { } n && (n.ContentAreaAssignments.Count > 0 || n.References.Count > 0)))
        {
            // The saved master is read back from the writer, and that object is the one changed
            // and saved again.
            var content = writer.Get(item.Handle, run.Languages.Master)!;
            foreach (var assignment in item.Node!.ContentAreaAssignments)
            {
                var property = item.Type.GetProperty(assignment.PropertyName);
                if (property is null || !model.IsContentArea(property.PropertyType))
                {
                    logger.LogWarning("ContentSeeder: {Type}.{Property} is not a content area; skipped.", item.Type.Name, assignment.PropertyName);
                    continue;
                }
                // A content area value is a list that takes one adapter item per entry.
                var area = (IList)(property.GetValue(content) ?? Activator.CreateInstance(property.PropertyType)!);
                // Clearing makes the assignment replace whatever generation put into the area
                // instead of adding to it.
                area.Clear();
                foreach (var id in assignment.BlockIds)
                {
                    // The indexer throws KeyNotFoundException for a block id with no handle in
                    // this run.
                    area.Add(model.FromAsset(property.PropertyType, run.Handles[id]));
                }
                property.SetValue(content, area);
            }

            foreach (var reference in item.Node.References)
            {
                var property = item.Type.GetProperty(reference.PropertyName);
                if (property is null || !model.IsContentReference(property.PropertyType))
                {
                    logger.LogWarning("ContentSeeder: {Type}.{Property} is not a content reference; skipped.", item.Type.Name, reference.PropertyName);
                    continue;
                }
                property.SetValue(content, model.FromAsset(property.PropertyType, run.Handles[reference.Key]));
            }

            // The page is saved even when every assignment on it was skipped. This save writes no
            // tracker record; the record from the first save stays.
            await writer.SaveAsync(content, run.Languages.Master, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Writes each created item in every additional language: translated when the text provider
    /// translates, otherwise with its culture-specific properties generated again.
    /// </summary>
    private async Task SeedLanguageVersionsAsync(Run run, CancellationToken ct)
    {
        // Whether the provider translates is decided once per run, and then applies to every
        // language and item.
        var translator = generator as IContentTranslationProvider;
        foreach (var language in run.Languages.Additional)
        {
            // Only items created in this run are included, pages and blocks alike; reused blocks
            // are not in run.Items.
            var versions = await GenerateAsync(run.Items.ToList(), async (item, token) =>
            {
                var version = writer.CreateLanguageVersion(item.Handle, language);
                using (LanguageVersionScope.Enter())
                using (SeedInstanceScope.Enter(item.Instance!))
                {
                    // The master is read inside both scopes and handed to the translator as the
                    // text to translate.
                    var source = writer.Get(item.Handle, run.Languages.Master)!;
                    if (translator is not null)
                    {
                        await translator.TranslateAsync(source, version, Properties(item.Type), run.Languages.Master, language, item.Type, token).ConfigureAwait(false);
                    }
                    else
                    {
                        // The video URL and title properties are kept out of regeneration, so the
                        // version keeps the values copied from the master.
                        var videoProperties = item.Videos.SelectMany(v => new[] { v.Key, v.Value.TitleProperty }).ToHashSet();
                        // Only culture-specific properties are generated again; the others keep
                        // the values copied from the master.
                        await generator.PopulateAsync(version, Properties(item.Type).Where(p => model.IsCultureSpecific(p) && !videoProperties.Contains(p.Name)), language, item.Type, null, token).ConfigureAwait(false);
                    }
                }
                return (Item: item, Version: version);
            }, ct).ConfigureAwait(false);

            foreach (var (item, version) in versions)
            {
                // The item already has a handle here, so the record gets the master's content id
                // and the item is not added to run.Items again.
                await SaveTrackedAsync(run, item, version, language, ct).ConfigureAwait(false);
            }
        }
    }

    /// <summary>Generates the item's properties, then resolves its videos.</summary>
    private async Task PopulateAsync(Item item, string language, CancellationToken ct)
    {
        // The instance scope covers only text and image generation; videos are resolved after it
        // is disposed.
        using (SeedInstanceScope.Enter(item.Instance!))
        {
            await generator.PopulateWithImageProvidersAsync(item.Content, Properties(item.Type), language, item.Type,
                item.ImageSizes, item.ImageProviders, ct).ConfigureAwait(false);
        }

        foreach (var (name, source) in item.Videos)
        {
            var property = item.Type.GetProperty(name);
            // The video is resolved before the property is checked, so a missing property still
            // costs a resolve call.
            var video = await videos.ResolveAsync(source, ct).ConfigureAwait(false);
            if (property is null)
            {
                continue;
            }
            // An asset wins when the property takes a content reference; otherwise a URL is
            // written to a string property. In the sample, VideoUrl is a string and so receives
            // the URL.
            if (video.Asset is { } asset && model.IsContentReference(property.PropertyType))
            {
                property.SetValue(item.Content, model.FromAsset(property.PropertyType, asset));
            }
            else if (video.Url is not null && property.PropertyType == typeof(string))
            {
                property.SetValue(item.Content, video.Url);
            }
            // The title is written whichever branch ran; GetProperty with ?. ignores a title
            // property name the type lacks.
            if (source.TitleProperty is not null && video.Title is not null)
            {
                item.Type.GetProperty(source.TitleProperty)?.SetValue(item.Content, video.Title);
            }
        }
    }

    /// <summary>Records the item as partial, saves it, then completes the record.</summary>
    private async Task SaveTrackedAsync(Run run, Item item, object content, string language, CancellationToken ct)
    {
        // For a new item the content id is 0 until the save returns; for a language version it is
        // the master's id.
        var record = new ContentSeederRecord
        {
            Id = Guid.NewGuid(),
            SeedDefinitionId = run.DefinitionId,
            BlockDefinitionId = item.BlockId!,
            ContentType = item.BlockId is null ? ContentSeederRecord.ContentTypes.Page : ContentSeederRecord.ContentTypes.Block,
            ContentGuid = item.Guid,
            ContentId = item.Handle.IsEmpty ? 0 : ContentId(item.Handle),
            Language = language,
            CreatedUtc = DateTime.UtcNow,
            UpdatedUtc = DateTime.UtcNow,
            SeedRunId = run.SeedRunId,
            IsPartial = true,
        };
        // The row is inserted as partial before the save, so a save that throws leaves a partial
        // row that the dry run reports and the run-level catch also marks.
        await tracker.InsertAsync(record, ct).ConfigureAwait(false);
        var handle = await writer.SaveAsync(content, language, ct).ConfigureAwait(false);
        // An empty handle means this is the item's first save, in the master language; only then
        // is the item added to run.Items.
        if (item.Handle.IsEmpty)
        {
            item.Handle = handle;
            run.Items.Add(item);
        }
        await tracker.MarkCompleteAsync(record.Id, ContentId(handle), ct).ConfigureAwait(false);
    }

    /// <summary>Deletes the recorded content, the seeded images, then the records.</summary>
    private async Task DeleteDefinitionAsync(ISeedDefinition definition, CancellationToken ct)
    {
        var records = await tracker.GetByDefinitionAsync(definition.Id, ct).ConfigureAwait(false);
        // Language-version records share their master's content id, so Distinct deletes each item
        // once; rows still at id 0 never got content and are skipped.
        foreach (var contentId in records.Where(r => r.ContentId != 0).Select(r => r.ContentId).Distinct())
        {
            await writer.DeleteAsync(Handle(contentId), ct).ConfigureAwait(false);
        }
        // The image factory is optional; without one, seeded images are not removed here.
        if (images is not null)
        {
            await images.DeleteSeededImagesAsync(definition.Id, ct).ConfigureAwait(false);
        }
        // Records go last, so a failure partway through leaves them in place and a later delete
        // can try again.
        await tracker.DeleteDefinitionAsync(definition.Id, ct).ConfigureAwait(false);
    }

    /// <summary>Reports what a seed of this definition would create and skip, changing nothing.</summary>
    private async Task<DryRunDefinitionResult> DryRunDefinitionAsync(ISeedDefinition definition, CancellationToken ct)
    {
        var prepared = Prepare(definition);
        var languages = prepared.Languages.All;
        var records = await tracker.GetByDefinitionAsync(definition.Id, ct).ConfigureAwait(false);
        var seeded = records.Count > 0;

        // Pages are counted once per language. For example, one root page with children of count 3
        // and 1 gives 5 pages; with two languages, 10 are planned.
        int pagesPlanned = CountPages(prepared.Tree.Nodes) * languages.Count;
        // Only completed rows count as seeded; partial rows are reported through the last field
        // instead.
        int pagesSeeded = records.Count(r => r.ContentType == ContentSeederRecord.ContentTypes.Page && !r.IsPartial);
        int blocksPlanned = prepared.Tree.Blocks.Count * languages.Count;
        int blocksSeeded = records.Count(r => r.ContentType == ContentSeederRecord.ContentTypes.Block && !r.IsPartial);
        // The block check only applies to a definition that has never been seeded, because a
        // seeded one would create nothing anyway.
        if (!seeded)
        {
            // Blocks another definition already recorded are reused rather than created.
            foreach (var block in prepared.Tree.Blocks)
            {
                if (await tracker.GetBlockByDefinitionIdAsync(block.Id, prepared.Languages.Master, ct).ConfigureAwait(false) is not null)
                {
                    blocksSeeded += languages.Count;
                }
            }
        }

        // For example, with 2 blocks of which 1 was reused and 2 languages, blocks are planned 4,
        // seeded 2 and would create 2.
        DryRunKindCount[] kinds =
        [
            new(DryRunKinds.Pages, pagesPlanned, pagesSeeded, seeded ? 0 : pagesPlanned),
            new(DryRunKinds.Blocks, blocksPlanned, blocksSeeded, seeded ? 0 : blocksPlanned - blocksSeeded),
        ];
        // Everything planned that would not be created is reported as skipped, on the next lines.
        int wouldCreate = kinds.Sum(k => k.WouldCreate);
        return new DryRunDefinitionResult(
            definition.Id,
            wouldCreate,
            pagesPlanned + blocksPlanned - wouldCreate,
            await IsChangedAsync(definition, prepared, ct).ConfigureAwait(false),
            kinds,
            languages.Count > 1 ? languages : [],
            records.Any(r => r.IsPartial));
    }

    /// <summary>Runs <paramref name="body"/> over the items, at most MaxParallelGeneration at once, keeping their order.</summary>
    private async Task<IReadOnlyList<TResult>> GenerateAsync<TSource, TResult>(
        IReadOnlyList<TSource> source, Func<TSource, CancellationToken, Task<TResult>> body, CancellationToken ct)
    {
        // Results go into a slot per input index, so the output keeps the input order however the
        // tasks finish.
        var results = new TResult[source.Count];
        // Math.Max turns 0 or a negative setting into one at a time; 0 is rejected by
        // ParallelOptions, and -1 would otherwise mean no limit.
        var parallel = new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, options.Value.MaxParallelGeneration), CancellationToken = ct };
        // An exception in one body stops the remaining ones and propagates from this await.
        await Parallel.ForEachAsync(Enumerable.Range(0, source.Count), parallel,
            async (index, token) => results[index] = await body(source[index], token).ConfigureAwait(false)).ConfigureAwait(false);
        return results;
    }

    /// <summary>The writable content properties of a type, framework properties left out.</summary>
    private List<PropertyInfo> Properties(Type type) =>
        type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.CanWrite && !model.FrameworkPropertyNames.Contains(p.Name))
            .ToList();

    /// <summary>
    /// Children are counted once per node, not per instance, matching SeedPagesAsync, which creates
    /// them only beneath the first instance; nodes with count 0 add nothing.
    /// </summary>
    private static int CountPages(IReadOnlyList<SeedNode> nodes) =>
        nodes.Sum(n => n.Count + (n.Count > 0 ? CountPages(n.Children) : 0));

    /// <summary>
    /// Content ids travel as decimal strings in invariant culture.
    /// </summary>
    private static ContentHandle Handle(int contentId) => new(contentId.ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// An id that does not parse gives 0, which the delete step treats as having no content.
    /// </summary>
    private static int ContentId(ContentHandle handle) =>
        int.TryParse(handle.Id, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) ? id : 0;

    /// <summary>
    /// A SHA-256 hex digest of everything in the tree that shapes what a seed writes.
    /// </summary>
    internal static string Fingerprint(SeedTree tree, SeedLanguages languages)
    {
        // Configure delegates are not part of the text, so changing only a Configure body leaves
        // the fingerprint the same.
        var text = new StringBuilder();
        // Languages are joined in their resolved order, so reordering them changes the
        // fingerprint.
        text.Append("languages:").AppendJoin(',', languages.All).Append('\n');
        foreach (var block in tree.Blocks)
        {
            text.Append("block:").Append(block.Id).Append(':').Append(block.Type.FullName).Append(':').Append(block.Instance);
            AppendMedia(text, block.ImageSizes, block.ImageProviders, block.Videos);
        }
        AppendNodes(text, tree.Nodes, 0);
        // The result is 64 lowercase hex characters.
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text.ToString())));
    }

    private static void AppendNodes(StringBuilder text, IReadOnlyList<SeedNode> nodes, int depth)
    {
        foreach (var node in nodes)
        {
            // The depth prefix separates identical nodes placed at different levels of the tree.
            text.Append(depth).Append(":node:").Append(node.Type.FullName).Append(':').Append(node.Count)
                .Append(':').Append(node.Key).Append(':').Append(node.Instance);
            foreach (var area in node.ContentAreaAssignments)
            {
                text.Append(":area:").Append(area.PropertyName).Append('=').AppendJoin(',', area.BlockIds);
            }
            foreach (var reference in node.References)
            {
                text.Append(":ref:").Append(reference.PropertyName).Append('=').Append(reference.Key);
            }
            AppendMedia(text, node.ImageSizes, node.ImageProviders, node.Videos);
            AppendNodes(text, node.Children, depth + 1);
        }
    }

    private static void AppendMedia(StringBuilder text, IReadOnlyDictionary<string, (int Width, int Height)>? sizes,
        IReadOnlyDictionary<string, ImageProvider>? providers, IReadOnlyDictionary<string, VideoSource> videoSources)
    {
        // Null size and provider maps are treated as empty; entries are written in the order the
        // dictionaries enumerate them.
        foreach (var (name, size) in sizes ?? new Dictionary<string, (int Width, int Height)>())
        {
            text.Append(":image:").Append(name).Append('=').Append(size.Width).Append('x').Append(size.Height);
        }
        foreach (var (name, provider) in providers ?? new Dictionary<string, ImageProvider>())
        {
            text.Append(":provider:").Append(name).Append('=').Append(provider);
        }
        foreach (var (name, source) in videoSources)
        {
            text.Append(":video:").Append(name).Append('=').Append(source.Describe());
        }
        // Each block and node entry ends with a newline, so neighbouring entries cannot run
        // together.
        text.Append('\n');
    }

    /// <summary>One definition's pass: its ids, languages, created items and the handles by key.</summary>
    private sealed record Run(string DefinitionId, Guid SeedRunId, SeedLanguages Languages)
    {
        /// <summary>
        /// Holds items newly created in this run, in the order they were first saved.
        /// </summary>
        public List<Item> Items { get; } = [];

        /// <summary>
        /// Ordinal comparison makes keys case-sensitive, so "Contact" and "contact" are different
        /// keys.
        /// </summary>
        public Dictionary<string, ContentHandle> Handles { get; } = new(StringComparer.Ordinal);
    }

    /// <summary>One created page or block, with the settings it was generated from.</summary>
    private sealed record Item(
        object Content,
        Type Type,
        string? Instance,
        IReadOnlyDictionary<string, (int Width, int Height)>? ImageSizes,
        IReadOnlyDictionary<string, ImageProvider>? ImageProviders,
        IReadOnlyDictionary<string, VideoSource> Videos,
        string? BlockId,
        SeedNode? Node = null)
    {
        /// <summary>
        /// A fresh guid per item, written as ContentGuid into every record of that item, master and
        /// language versions alike.
        /// </summary>
        public Guid Guid { get; } = Guid.NewGuid();

        /// <summary>
        /// Empty until the first save; SaveTrackedAsync uses that emptiness to tell a new item from
        /// a language version.
        /// </summary>
        public ContentHandle Handle { get; set; }
    }
}

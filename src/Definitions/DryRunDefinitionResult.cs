/*
 * Immutable summary of one seed definition's dry run: counts to create and skip, flags for a
 * changed definition or an interrupted batch, and optional per-kind and language lists. Only the
 * id is validated; counts are stored as given, and missing lists become empty arrays so Kinds and
 * Languages are never null.
 */
namespace RenleTra.Optimizely.ContentSeeder.Definitions;

/// <summary>
/// What a seed definition would do if executed: the durable-ledger count and, for multi-type or multi-culture definitions,
/// a per-kind breakdown. The per-kind rows name the CLR content type as a string because the definitions layer
/// has no CMS model to reference directly.
/// </summary>
public sealed class DryRunDefinitionResult
{
    /// <summary>Initializes a result with computed totals and per-kind breakdown.</summary>
    public DryRunDefinitionResult(
        string seedDefinitionId,
        int wouldCreate,
        int wouldSkip,
        bool definitionChanged = false,
        IReadOnlyList<DryRunKindCount>? kinds = null,
        IReadOnlyList<string>? languages = null,
        bool hasPartialRun = false
    )
    {
        // Negative counts, or a WouldCreate that differs from the sum of the per-kind rows, pass
        // through unchanged.
        ArgumentException.ThrowIfNullOrWhiteSpace(seedDefinitionId);

        SeedDefinitionId = seedDefinitionId;
        WouldCreate = wouldCreate;
        WouldSkip = wouldSkip;
        // DefinitionChanged and HasPartialRun default to false, so a result built from counts
        // alone reports neither a changed definition nor an interrupted run.
        DefinitionChanged = definitionChanged;
        // Array.Empty returns a shared instance, so an absent breakdown allocates nothing.
        Kinds = kinds ?? Array.Empty<DryRunKindCount>();
        Languages = languages ?? Array.Empty<string>();
        HasPartialRun = hasPartialRun;
    }

    /// <summary>The batch/definition identifier that would be activated.</summary>
    public string SeedDefinitionId { get; }

    /// <summary>How many entries would be created on execute (manifest rows to write).</summary>
    public int WouldCreate { get; }

    /// <summary>How many planned entries already have a durable ledger row and would be skipped.</summary>
    public int WouldSkip { get; }

    /// <summary>
    /// True when stored work was thrown away because the definition's content changed: re-executing would re-import content.
    /// </summary>
    public bool DefinitionChanged { get; }

    /// <summary>Per content-type breakdown, in plan order. Empty when none was supplied.</summary>
    public IReadOnlyList<DryRunKindCount> Kinds { get; }

    /// <summary>Planned cultures, in seed order: two or more when the definition is multilingual, otherwise empty.</summary>
    public IReadOnlyList<string> Languages { get; }

    /// <summary>
    /// True when this batch has stored work that pausing interrupted (import or enrichment). False for new and
    /// completed batches and definition changes that cleared their work.
    /// </summary>
    public bool HasPartialRun { get; }
}

/// <summary>Durable-ledger planned vs pre-seeded row for one planned kind key (<c>PageData</c>, <c>ArtImageFileModel</c>, …).</summary>
public sealed record DryRunKindCount(
    string Kind,
    int Planned,
    int AlreadySeeded,
    int WouldCreate
);

namespace RenleTra.Optimizely.ContentSeeder.Abstractions;

/// <summary>
/// Snapshot of the seeded content tracked in the database for a seeding operation.
/// </summary>
/// <param name="SeedDefinitionId">Identifier of the seed definition.</param>
/// <param name="PageCount">Number of pages tracked.</param>
/// <param name="BlockCount">Number of blocks tracked.</param>
/// <param name="SectionCount">Number of sections tracked.</param>
/// <param name="LastSeededUtc">Timestamp of the most recent seeding in UTC.</param>
/// <param name="HasPartialRun">Whether a partial run has been detected (Run is NULL).</param>
/// <param name="ModifiedSinceSeeded">Whether the Optimizely content for this seed definition has been modified outside of the seeder.</param>
public sealed record SeedDefinitionStatus(
  string SeedDefinitionId,
  int PageCount,
  int BlockCount,
  int SectionCount,
  DateTime? LastSeededUtc,
  bool HasPartialRun,
  bool ModifiedSinceSeeded = false);

/// <summary>
/// Snapshot of the overall content seeded by the seeding service.
/// </summary>
public sealed record ContentSeederStatus
{
  /// <summary>
  /// Creates an empty status snapshot with no definitions.
  /// </summary>
  public ContentSeederStatus()
  {
  }

  /// <summary>Per-seed-definition status rows scoped to the current environment.</summary>
  public IReadOnlyList<SeedDefinitionStatus> Definitions { get; init; } = Array.Empty<SeedDefinitionStatus>();

  /// <summary>Number of pages tracked in SeedRuns for this environment.</summary>
  public int TrackedPageCount { get; init; }

  /// <summary>Number of blocks tracked in SeedRuns for this environment.</summary>
  public int TrackedBlockCount { get; init; }

  /// <summary>Number of sections tracked in SeedRuns for this environment.</summary>
  public int TrackedSectionCount { get; init; }

  /// <summary>Timestamp of the most recent seeding in UTC.</summary>
  public DateTime? LastSeededUtc { get; init; }

  /// <summary>Whether seeding runs automatically on startup.</summary>
  public bool SeedOnStartup { get; init; }

  /// <summary>Whether section tracking is supported for this store.</summary>
  public bool SupportsSections { get; init; } = true;

  /// <summary>Locales content is seeded for (included in the version identifier).</summary>
  public string[] Languages { get; init; } = Array.Empty<string>();

  /// <summary>Whether any partial runs have been detected (Run is NULL).</summary>
  public bool HasPartialRun { get; init; }

  /// <summary>Seed definition identifiers whose Optimizely content has been modified outside of the seeder.</summary>
  public string[] ChangedDefinitions { get; init; } = Array.Empty<string>();

  /// <summary>Configured content generation and image providers, including availability.</summary>
  public SeederProviders Providers { get; init; } = new SeederProviders(
    new ProviderInfo("Unknown", null, false),
    new ProviderInfo("Unknown", null, false));

  /// <summary>The current or most recent seeding operation state.</summary>
  public SeedOperationSnapshot Operation { get; init; } = SeedOperationSnapshot.Idle;
}

/// <summary>
/// Snapshot of a seeding operation's lifecycle state.
/// </summary>
/// <param name="Name">The operation name (e.g. "Seed", "Reseed").</param>
/// <param name="IsRunning">Whether an operation is currently in progress.</param>
/// <param name="StartedUtc">When the operation started.</param>
/// <param name="CompletedUtc">When the operation finished (null if still running).</param>
/// <param name="Succeeded">Whether the operation completed successfully (null if running or not started).</param>
/// <param name="Error">Error message from the operation (null if successful or not started).</param>
/// <param name="IsCancelling">Whether the operation has been requested to cancel and is awaiting stoppage.</param>
/// <param name="Cancelled">Whether the operation was stopped by a cancel request.</param>
public sealed record SeedOperationSnapshot(
  string? Name,
  bool IsRunning,
  DateTime? StartedUtc,
  DateTime? CompletedUtc,
  bool? Succeeded,
  string? Error,
  bool IsCancelling = false,
  bool Cancelled = false)
{
  /// <summary>
  /// Gets an idle snapshot representing no operation in progress.
  /// </summary>
  public static SeedOperationSnapshot Idle { get; } = new(
    null,
    false,
    null,
    null,
    null,
    null,
    false,
    false);
}

namespace RenleTra.Optimizely.ContentSeeder.Application;

/// <summary>
/// Returned by <see cref="SeedCommand"/>, <see cref="ReseedCommand"/>, and
/// <see cref="DeleteAllCommand"/> after the operation has finished.
/// Carries no domain-specific payload.
/// </summary>
public sealed record OperationCompleted;

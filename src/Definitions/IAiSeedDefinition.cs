/*
 * Extends a seed definition with the brief an AI provider writes from.
 */
namespace RenleTra.Optimizely.ContentSeeder.Definitions;

/// <summary>A seed definition whose text is written by an AI provider from a brief.</summary>
public interface IAiSeedDefinition : ISeedDefinition
{
    AiWritingBrief WritingBrief { get; }
}

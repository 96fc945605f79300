/*
 * Pairs one content area property with the ordered block ids to stack in it; the constructor
 * rejects a blank property name and a null list, but accepts an empty list and does not check the
 * ids.
 */
namespace RenleTra.Optimizely.ContentSeeder.Definitions;

/// <summary>
/// Fixed content for one content area property. <see cref="BlockIds"/> names the block types to stack, ordered
/// and repeatable; ids must be ones the assigned blocks catalogue may pick.
/// </summary>
public sealed class ContentAreaAssignment
{
    /// <summary>
    /// Initializes an assignment for one content area property.
    /// </summary>
    public ContentAreaAssignment(string propertyName, IReadOnlyList<string> blockIds)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(propertyName);
        ArgumentNullException.ThrowIfNull(blockIds);
        PropertyName = propertyName;
        // The list is stored as given, so its order and any duplicates become the stacking order.
        BlockIds = blockIds;
    }

    /// <summary>
    /// The property on the seeded page type to fill.
    /// </summary>
    public string PropertyName { get; }

    /// <summary>
    /// The block ids to stack in the area, in order and repeatable, e.g. OptimizelyCms.Studio.Block.Spacer.
    /// </summary>
    public IReadOnlyList<string> BlockIds { get; }
}

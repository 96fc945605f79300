/*
 * Holds a definition's shared blocks and its top-level nodes, and Validate checks the names used
 * throughout the tree before anything is written. Validation runs in a fixed order. It first
 * collects the block ids, refusing duplicates. It then walks the whole tree to collect page keys,
 * refusing a key on a node whose count is not one, a key equal to a block id, and a repeated key.
 * Only then does it check content area assignments and references, since either may point at a
 * node declared later or deeper in the tree. Every set compares ordinally, and the first problem
 * found throws InvalidOperationException.
 */
namespace RenleTra.Optimizely.ContentSeeder.Definitions;

/// <summary>
/// The root of a content tree. Holds shared blocks and one or more root nodes.
/// </summary>
public class SeedTree
{
    /// <summary>
    /// Reusable block definitions. Any node can reference a block by <see cref="BlockDefinition.Id"/>
    /// via <see cref="ContentAreaAssignment"/>, and multiple nodes can reference the same block to
    /// seed shared content into multiple content areas.
    /// </summary>
    public IReadOnlyList<BlockDefinition> Blocks { get; }

    /// <summary>Top-level nodes seeded beneath the content root.</summary>
    public IReadOnlyList<SeedNode> Nodes { get; }

    /// <summary>Groups blocks and root nodes into a content tree.</summary>
    public SeedTree(IReadOnlyList<BlockDefinition>? blocks = null, IReadOnlyList<SeedNode>? nodes = null)
    {
        // A tree with no blocks and no nodes is valid; Validate walks nothing and returns.
        Blocks = blocks ?? [];
        Nodes = nodes ?? [];
    }

    /// <summary>
    /// Validates that all <see cref="ContentAreaAssignment"/> block references declared
    /// anywhere in the tree resolve to a known <see cref="BlockDefinition.Id"/>.
    /// Called by the seeder before it begins writing any content.
    /// </summary>
    /// <exception cref="InvalidOperationException">
    /// A node references a block ID that is not declared in
    /// <see cref="Blocks"/>.
    /// </exception>
    public virtual void Validate()
    {
        var blockIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var block in Blocks)
        {
            // Add returns false on a repeat, so a second block with the id "hero" throws, while
            // "Hero" and "hero" can both exist.
            if (!blockIds.Add(block.Id))
            {
                throw new InvalidOperationException(
                    $"Duplicate BlockDefinition.Id '{block.Id}' found in SeedTree.Blocks. Each block ID must be unique.");
            }
        }

        // A page key and a block id occupy the same namespace: a reference's
        // target is found in whichever owns it, so neither may be ambiguous with
        // the other.
        var pageKeys = new HashSet<string>(StringComparer.Ordinal);
        // Keys are gathered across the whole tree before any lookup happens, so a reference from a
        // root node to a key on a grandchild still resolves.
        CollectKeys(Nodes, blockIds, pageKeys);

        // Content area assignments are checked before references, so a content area error is
        // reported first when both kinds of error are present.
        ValidateContentAreas(Nodes, blockIds, pageKeys);
        ValidateReferences(Nodes, blockIds, pageKeys);
    }

    /// <summary>
    /// Gathers every page key in the tree, refusing a key on a node whose
    /// count is not one, and a key that is also a block's ID or repeated.
    /// </summary>
    private static void CollectKeys(
        IReadOnlyList<SeedNode> nodes,
        HashSet<string> blockIds,
        HashSet<string> pageKeys)
    {
        // The walk is depth-first, taking a node's key before those of its children.
        foreach (var node in nodes)
        {
            var key = node.Key;
            if (key is not null)
            {
                // Refused rather than quietly ignored, because ignoring it
                // would let several pages answer to the one name.
                if (node.Count != 1)
                {
                    // A count of zero is refused here too, not only counts above one.
                    throw new InvalidOperationException(
                        $"Page '{node.Type.Name}' has the key '{key}' but a count of {node.Count}. "
                        + "A keyed page must have a count of 1.");
                }

                // The block ids are complete before this runs, so the clash is caught whichever of
                // the two was declared first.
                if (blockIds.Contains(key))
                {
                    throw new InvalidOperationException(
                        $"Page key '{key}' on '{node.Type.Name}' is also a BlockDefinition.Id. "
                        + "Page keys and block IDs must be different.");
                }

                if (!pageKeys.Add(key))
                {
                    throw new InvalidOperationException(
                        $"Duplicate page key '{key}' found in the SeedTree. Each page key must be unique.");
                }
            }

            CollectKeys(node.Children, blockIds, pageKeys);
        }
    }

    /// <summary>
    /// Checks that every reference names a page key or a block ID in the tree.
    /// </summary>
    private static void ValidateReferences(
        IReadOnlyList<SeedNode> nodes,
        HashSet<string> blockIds,
        HashSet<string> pageKeys)
    {
        foreach (var node in nodes)
        {
            foreach (var reference in node.References)
            {
                // A reference resolves against either namespace, so it can target a block as well
                // as a keyed page.
                if (!pageKeys.Contains(reference.Key) && !blockIds.Contains(reference.Key))
                {
                    throw new InvalidOperationException(
                        $"ContentReferenceAssignment on '{node.Type.Name}.{reference.PropertyName}' references unknown key '{reference.Key}'. "
                        + "Give the target page that key, or declare a block with that ID in SeedTree.Blocks.");
                }
            }

            ValidateReferences(node.Children, blockIds, pageKeys);
        }
    }

    /// <summary>
    /// Checks every id named by a content area assignment against both sets, recursing into
    /// children in the same way as the other walks.
    /// </summary>
    private static void ValidateContentAreas(
        IReadOnlyList<SeedNode> nodes,
        HashSet<string> blockIds,
        HashSet<string> pageKeys)
    {
        foreach (var node in nodes)
        {
            foreach (var assignment in node.ContentAreaAssignments)
            {
                foreach (var blockId in assignment.BlockIds)
                {
                    // A content area entry may also name a page key, which lets a keyed page be
                    // placed in a content area.
                    if (!blockIds.Contains(blockId) && !pageKeys.Contains(blockId))
                    {
                        throw new InvalidOperationException(
                            $"ContentAreaAssignment on '{node.Type.Name}.{assignment.PropertyName}' references unknown BlockId '{blockId}'. "
                            + "Declare a block with this ID in SeedTree.Blocks, or give the target page this key.");
                    }
                }
            }

            ValidateContentAreas(node.Children, blockIds, pageKeys);
        }
    }
}

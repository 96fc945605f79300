/*
 * Describes one node of the seed tree: a content type, how many instances to create, an optional
 * configurator, and per-property instructions for content areas, images, videos and references,
 * along with child nodes. Every value is set once, in the public constructor. The constructor
 * checks the type, the count and the key, and replaces absent lists and the video map with empty
 * ones so that readers need not test them for null. Rules that span nodes, such as unique keys and
 * resolvable references, are checked by SeedTree.Validate.
 */
using RenleTra.Optimizely.ContentSeeder.Options;

namespace RenleTra.Optimizely.ContentSeeder.Definitions;

/// <summary>
/// A single node in the content tree. Creates <see cref="Count"/> instances of
/// <see cref="Type"/>, calling <see cref="Configure"/> on each before writing.
/// </summary>
public class SeedNode
{
    /// <summary>The content type this node creates.</summary>
    public Type Type { get; }

    /// <summary>How many instances of this node to create.</summary>
    public int Count { get; }

    /// <summary>
    /// Which content areas should have items assigned, and to which items.
    /// </summary>
    public IReadOnlyList<ContentAreaAssignment> ContentAreaAssignments { get; }

    /// <summary>
    /// An optional configurator called with the created page and its 0-based
    /// index before it is saved.
    /// </summary>
    public Action<object, int>? Configure { get; }

    /// <summary>
    /// Image dimensions keyed by property name. When set, the content model
    /// initialises those asset properties to placeholder images of the given
    /// size rather than leaving them null.
    /// </summary>
    public IReadOnlyDictionary<string, (int Width, int Height)>? ImageSizes { get; }

    /// <summary>
    /// The service each image takes from, where a definition said so.
    /// </summary>
    public IReadOnlyDictionary<string, ImageProvider>? ImageProviders { get; }

    /// <summary>
    /// Video sources keyed by property name, where a definition said so.
    /// </summary>
    public IReadOnlyDictionary<string, VideoSource>? Videos { get; }

    /// <summary>Child nodes seeded relative to this node's first resolved content.</summary>
    public IReadOnlyList<SeedNode> Children { get; }

    /// <summary>
    /// What distinguishes nodes of one type that have nothing else different
    /// about them, so <c>Needs&lt;T&gt;</c> can be told them apart.
    /// </summary>
    public string? Instance { get; }

    /// <summary>
    /// The key that other content refers to this page by, where a definition
    /// declared one.
    /// </summary>
    public string? Key { get; }

    /// <summary>
    /// Content references the seeder writes into this page's properties once
    /// every node in the tree has been placed. The page they point at need not
    /// exist when this node is declared.
    /// </summary>
    public IReadOnlyList<ContentReferenceAssignment> References { get; }

    /// <summary>Creates a node from its parts. The one place that checks they hang together.</summary>
    public SeedNode(Type type, int count = 1, IReadOnlyList<ContentAreaAssignment>? contentAreaAssignments = null,
        Action<object, int>? configure = null, IReadOnlyDictionary<string, (int Width, int Height)>? imageSizes = null,
        IReadOnlyList<SeedNode>? children = null, IReadOnlyDictionary<string, VideoSource>? videos = null,
        string? instance = null, IReadOnlyDictionary<string, ImageProvider>? imageProviders = null, string? key = null,
        IReadOnlyList<ContentReferenceAssignment>? references = null)
    {
        ArgumentNullException.ThrowIfNull(type);

        // Zero is allowed here. A keyed node must have a count of exactly one, which
        // SeedTree.Validate enforces rather than this constructor.
        if (count < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(count), "Count must be >= 0.");
        }

        // Null means the node is unkeyed, but an empty or all-space key is refused. Keys are not
        // trimmed, so " home" and "home" are different keys under the ordinal comparison used
        // later.
        if (key is not null && string.IsNullOrWhiteSpace(key))
        {
            throw new ArgumentException("A page key cannot be blank.", nameof(key));
        }

        Key = key;
        References = references ?? [];
        Type = type;
        Count = count;
        ContentAreaAssignments = contentAreaAssignments ?? [];
        Configure = configure;
        // The sizes are kept as given, null included, unlike the collections that are defaulted
        // around this line.
        ImageSizes = imageSizes;
        // When imageSizes is an ImageSet, the providers set on it are combined with
        // imageProviders, and imageProviders wins on the same property. The result is null when
        // neither source supplies any providers.
        ImageProviders = ImageSet.Merge(imageSizes, imageProviders);
        Children = children ?? [];
        // Videos is never null; an absent map becomes an empty one.
        Videos = videos ?? new Dictionary<string, VideoSource>();
        Instance = DefinitionInstance.Normalise(instance);
    }
}

/*
 * Holds one validated block declaration: a required registration id and model type, plus an
 * optional configure hook, image and video slots and instance name. The constructor rejects a
 * blank id or a null type, builds the image providers by merging the sizes with any pinned
 * providers, swaps a missing video map for an empty one and normalises the instance name so
 * generators scoped to it can match.
 */
using RenleTra.Optimizely.ContentSeeder.Options;

namespace RenleTra.Optimizely.ContentSeeder.Definitions;

/// <summary>
/// Declares a block type the import layer may create: its registration id, the model type, and an optional
/// per-instance hook that sets configuration before the block is persisted.
/// </summary>
public sealed class BlockDefinition
{
    /// <summary>
    /// Initializes a block declaration.
    /// </summary>
    public BlockDefinition(
        string id,
        Type type,
        Action<object, int>? configure = null,
        IReadOnlyDictionary<string, (int Width, int Height)>? imageSizes = null,
        IReadOnlyDictionary<string, VideoSource>? videos = null,
        string? instance = null,
        IReadOnlyDictionary<string, ImageProvider>? imageProviders = null
    )
    {
        // A null, empty or whitespace-only id throws ArgumentException, so every definition
        // carries a usable registration id.
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        ArgumentNullException.ThrowIfNull(type);

        Id = id;
        Type = type;
        Configure = configure;
        ImageSizes = imageSizes;
        // ImageSizes keeps the caller's value, which may be null, while ImageProviders is built
        // from both inputs, so consumers should read providers from here rather than from the raw
        // sizes.
        ImageProviders = ImageSet.Merge(imageSizes, imageProviders);
        // Unlike ImageSizes, Videos is never null: an absent map becomes an empty one, so callers
        // can enumerate it without a check.
        Videos = videos ?? new Dictionary<string, VideoSource>();
        // A null instance stays unscoped, a blank one throws, and surrounding whitespace is
        // trimmed so " hero " matches rules registered for "hero".
        Instance = DefinitionInstance.Normalise(instance);
    }

    /// <summary>
    /// The CMS registration id (the value of <c>[ContentType(GUID = ...)]</c>).
    /// </summary>
    public string Id { get; }

    /// <summary>
    /// The CLR model type used to instantiate and persist the block.
    /// </summary>
    public Type Type { get; }

    /// <summary>
    /// Optional hook to configure each block instance before publish (e.g. setting the selected body type).
    /// </summary>
    public Action<object, int>? Configure { get; }

    /// <summary>
    /// Optional image slots on this block: slot name to dimensions for the image placed at that slot.
    /// </summary>
    public IReadOnlyDictionary<string, (int Width, int Height)>? ImageSizes { get; }

    /// <summary>
    /// The sample-image provider of each image slot, merged from the image sizes and any pinned providers.
    /// </summary>
    public IReadOnlyDictionary<string, ImageProvider> ImageProviders { get; }

    /// <summary>
    /// Optional video slots on this block: slot name to video source for the video placed at that slot.
    /// </summary>
    public IReadOnlyDictionary<string, VideoSource> Videos { get; }

    /// <summary>
    /// Optional author-chosen instance name, so generators can target this definition alone.
    /// </summary>
    public string? Instance { get; }
}

/*
 * Stands in for the CMS (content repository, content model and rich text), which no package
 * registry serves. Content lives in memory: every item has an int id counted from 1, a parent and
 * one content object per language, and folders and media files are items too. A page root and an
 * assets root are made at construction. The small types first in this file take the place of the
 * CMS's reference, content area, rich text and content base types.
 */
using System.Globalization;
using System.Reflection;
using RenleTra.Optimizely.ContentSeeder.Abstractions;

namespace RenleTra.Optimizely.ContentSeeder.Stubs;

/// <summary>Reference to stored content by its id, used for images, videos and page links.</summary>
public sealed record ContentReference(int Id);

/// <summary>An ordered list of referenced content.</summary>
public sealed class ContentArea : List<ContentReference>;

/// <summary>Rich text held as HTML.</summary>
public sealed record XhtmlString(string Html);

/// <summary>Base of every content object, carrying the framework properties the seeder skips.</summary>
public abstract class ContentData
{
    /// <summary>The item's own reference, set on save.</summary>
    public ContentReference? ContentLink { get; set; }

    /// <summary>The item the content lives beneath.</summary>
    public ContentReference? ParentLink { get; set; }

    /// <summary>The item's guid.</summary>
    public Guid ContentGuid { get; set; }

    /// <summary>The language of this version, set on save.</summary>
    public string? Language { get; set; }

    /// <summary>The item's name.</summary>
    public string? Name { get; set; }
}

/// <summary>Base of page types.</summary>
public class PageData : ContentData;

/// <summary>Base of block types.</summary>
public class BlockData : ContentData;

/// <summary>A stored media file.</summary>
public sealed class MediaFile : ContentData
{
    /// <summary>The file's bytes.</summary>
    public byte[] Data { get; set; } = [];
}

/// <summary>A folder of assets.</summary>
public sealed class ContentFolder : ContentData;

/// <summary>
/// An in-memory content store serving as content writer, content model adapter, rich text
/// converter and capabilities at once; one lock guards its state, as generation may run in parallel.
/// </summary>
public sealed class InMemoryCms : IContentWriter, IContentModelAdapter, IRichTextConverter, IContentCapabilities
{
    private const string Invariant = "";
    private static readonly MethodInfo CloneMethod =
        typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic)!;

    private readonly object _gate = new();
    private readonly Dictionary<int, Item> _items = [];
    private readonly Dictionary<object, int> _pendingParents = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<object, int> _ids = new(ReferenceEqualityComparer.Instance);
    private readonly int _assetsRoot;
    private int _lastId;

    /// <summary>Creates the store with its page root (id 1) and assets root folder (id 2).</summary>
    public InMemoryCms()
    {
        PagesRoot = Handle(AddNew(0, new PageData { Name = "Root", ContentGuid = Guid.NewGuid() }, Invariant));
        _assetsRoot = AddNew(0, new ContentFolder { Name = "Assets", ContentGuid = Guid.NewGuid() }, Invariant);
    }

    /// <inheritdoc />
    public ContentHandle PagesRoot { get; }

    /// <inheritdoc />
    public bool SupportsSections => false;

    /// <inheritdoc />
    public IReadOnlySet<string> FrameworkPropertyNames { get; } =
        typeof(ContentData).GetProperties().Select(p => p.Name).ToHashSet(StringComparer.Ordinal);

    /// <inheritdoc />
    public Task<ContentHandle> GetFolderAsync(string path, CancellationToken ct = default)
    {
        lock (_gate) return Task.FromResult(Handle(Folder(path, create: true)));
    }

    /// <inheritdoc />
    public object Create(Type contentType, ContentHandle parent, Guid contentGuid)
    {
        var content = Activator.CreateInstance(contentType)!;
        if (content is ContentData data)
        {
            data.ContentGuid = contentGuid;
            data.ParentLink = new ContentReference(Id(parent));
        }
        lock (_gate) _pendingParents[content] = Id(parent);
        return content;
    }

    /// <inheritdoc />
    public object CreateLanguageVersion(ContentHandle content, string language)
    {
        lock (_gate)
        {
            var id = Id(content);
            var copy = CloneMethod.Invoke(_items[id].Master, null)!;
            // Content areas get their own list, so filling the new version leaves the master alone.
            foreach (var prop in copy.GetType().GetProperties().Where(p => p.PropertyType == typeof(ContentArea) && p.CanWrite))
                if (prop.GetValue(copy) is ContentArea area)
                {
                    ContentArea own = [.. area];
                    prop.SetValue(copy, own);
                }
            if (copy is ContentData data) data.Language = language;
            _ids[copy] = id;
            return copy;
        }
    }

    /// <inheritdoc />
    public object? Get(ContentHandle content, string language)
    {
        lock (_gate)
            return _items.TryGetValue(Id(content), out var item) && item.Versions.TryGetValue(language, out var version)
                ? version
                : null;
    }

    /// <inheritdoc />
    public Task<ContentHandle> SaveAsync(object content, string language, CancellationToken ct = default)
    {
        lock (_gate)
            return Task.FromResult(Handle(_pendingParents.Remove(content, out var parent)
                ? AddNew(parent, content, language)
                : Put(_ids[content], content, language)));
    }

    /// <inheritdoc />
    public Task DeleteAsync(ContentHandle content, CancellationToken ct = default)
    {
        lock (_gate) Remove(Id(content));
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task<ContentHandle> SaveMediaAsync(string folderPath, string fileName, byte[] data, CancellationToken ct = default)
    {
        lock (_gate)
        {
            var folder = Folder(folderPath, create: true);
            var file = new MediaFile { Name = fileName, Data = data, ParentLink = new(folder), ContentGuid = Guid.NewGuid() };
            return Task.FromResult(Handle(AddNew(folder, file, Invariant)));
        }
    }

    /// <inheritdoc />
    public Task DeleteFolderAsync(string folderPath, CancellationToken ct = default)
    {
        lock (_gate)
        {
            var folder = Folder(folderPath, create: false);
            if (folder != 0) Remove(folder);
        }
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Type GetOriginalType(object content) => content.GetType();

    /// <inheritdoc />
    public bool IsContentArea(Type propertyType) => propertyType == typeof(ContentArea);

    /// <inheritdoc />
    public bool IsContentReference(Type propertyType) => propertyType == typeof(ContentReference);

    /// <inheritdoc />
    public object? FromAsset(Type propertyType, ContentHandle asset) =>
        IsContentArea(propertyType) || IsContentReference(propertyType) ? new ContentReference(Id(asset)) : null;

    /// <inheritdoc />
    public bool IsRichText(Type propertyType) => propertyType == typeof(XhtmlString);

    /// <inheritdoc />
    public object FromHtml(string html) => new XhtmlString(html);

    /// <inheritdoc />
    public string ReadHtml(object value) => ((XhtmlString)value).Html;

    /// <summary>The master versions of the items directly beneath <paramref name="parent"/>, by id.</summary>
    public IReadOnlyList<object> Children(ContentHandle parent)
    {
        lock (_gate) return ChildIds(Id(parent)).Select(c => _items[c].Master).ToList();
    }

    /// <summary>The languages <paramref name="content"/> has saved versions in; none when unknown.</summary>
    public IReadOnlyList<string> Languages(ContentHandle content)
    {
        lock (_gate) return _items.TryGetValue(Id(content), out var item) ? item.Versions.Keys.ToList() : [];
    }

    /// <summary>The media files in the folder at <paramref name="folderPath"/>; none when it is missing.</summary>
    public IReadOnlyList<MediaFile> MediaIn(string folderPath)
    {
        lock (_gate)
        {
            var folder = Folder(folderPath, create: false);
            return folder == 0 ? [] : ChildIds(folder).Select(c => _items[c].Master).OfType<MediaFile>().ToList();
        }
    }

    private static int Id(ContentHandle handle) => int.Parse(handle.Id, CultureInfo.InvariantCulture);

    private static ContentHandle Handle(int id) => new(id.ToString(CultureInfo.InvariantCulture));

    // Callers hold the lock (or are the constructor) in all helpers below.
    private int AddNew(int parent, object content, string language)
    {
        _items[++_lastId] = new Item(parent, content);
        return Put(_lastId, content, language);
    }

    private int Put(int id, object content, string language)
    {
        _items[id].Versions[language] = content;
        _ids[content] = id;
        if (content is ContentData data)
        {
            data.ContentLink = new ContentReference(id);
            data.Language = language;
        }
        return id;
    }

    private List<int> ChildIds(int parent) =>
        _items.Where(p => p.Value.Parent == parent).Select(p => p.Key).Order().ToList();

    private void Remove(int id)
    {
        if (!_items.Remove(id)) return;
        foreach (var child in ChildIds(id)) Remove(child);
    }

    // Walks the slash-separated path from the assets root; returns 0 for a missing folder unless
    // create is set, in which case missing folders are made.
    private int Folder(string path, bool create)
    {
        var id = _assetsRoot;
        foreach (var name in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            var next = _items.FirstOrDefault(p => p.Value.Parent == id && p.Value.Master is ContentFolder f && f.Name == name).Key;
            if (next == 0)
            {
                if (!create) return 0;
                next = AddNew(id, new ContentFolder { Name = name, ParentLink = new(id), ContentGuid = Guid.NewGuid() }, Invariant);
            }
            id = next;
        }
        return id;
    }

    /// <summary>One stored item: its parent, its first saved version and its versions by language.</summary>
    private sealed class Item(int parent, object master)
    {
        public int Parent => parent;

        public object Master => master;

        public Dictionary<string, object> Versions { get; } = [];
    }
}

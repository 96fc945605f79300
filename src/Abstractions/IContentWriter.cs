/*
 * Declares the content-write side of the CMS that the orchestrator and the media code call:
 * create content of a type under a parent, save it in a language, make and read language
 * versions, delete with descendants, and save or delete media files by folder path. Ids travel as
 * ContentHandle values; the content id and guid the tracker records come back from a save.
 */
namespace RenleTra.Optimizely.ContentSeeder.Abstractions;

/// <summary>
/// Writes content into the CMS on behalf of the seeder, so the orchestrator and the media
/// factories never name the CMS library.
/// </summary>
public interface IContentWriter
{
    /// <summary>The content that seeded root pages are created beneath.</summary>
    ContentHandle PagesRoot { get; }

    /// <summary>Returns the content folder at a slash-separated path, creating missing folders.</summary>
    Task<ContentHandle> GetFolderAsync(string path, CancellationToken ct = default);

    /// <summary>
    /// Creates a new, unsaved item of <paramref name="contentType"/> beneath
    /// <paramref name="parent"/>, carrying <paramref name="contentGuid"/> as its guid.
    /// </summary>
    object Create(Type contentType, ContentHandle parent, Guid contentGuid);

    /// <summary>Creates an unsaved language version of saved content, copied from its master.</summary>
    object CreateLanguageVersion(ContentHandle content, string language);

    /// <summary>Returns saved content in a language, or null when it has no such version.</summary>
    object? Get(ContentHandle content, string language);

    /// <summary>Saves and publishes an item made by this writer in the given language.</summary>
    Task<ContentHandle> SaveAsync(object content, string language, CancellationToken ct = default);

    /// <summary>Deletes content together with everything beneath it; unknown content is ignored.</summary>
    Task DeleteAsync(ContentHandle content, CancellationToken ct = default);

    /// <summary>Saves a media file in the folder at <paramref name="folderPath"/>, creating the folder.</summary>
    Task<ContentHandle> SaveMediaAsync(string folderPath, string fileName, byte[] data, CancellationToken ct = default);

    /// <summary>Deletes the folder at <paramref name="folderPath"/> and its files; a missing folder is ignored.</summary>
    Task DeleteFolderAsync(string folderPath, CancellationToken ct = default);
}

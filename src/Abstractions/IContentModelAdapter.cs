/*
 * Declares the adapter that keeps content generators apart from the CMS library. It supplies
 * framework property names to skip, the concrete type of a content object, content area and
 * reference checks, and conversion of an asset handle into a property value. Four hooks have
 * default bodies, so a minimal adapter compiles without them. By default they report no block-list
 * item type, no local blocks, and every property as culture-specific. They also create blocks with
 * Activator.CreateInstance.
 */
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;
using System.Reflection;

namespace RenleTra.Optimizely.ContentSeeder.Abstractions;

/// <summary>
/// Abstraction of CMS library dependencies used by the
/// various Providers/ContentGenerationProvider* classes.
/// </summary>
public interface IContentModelAdapter
{
  /// <summary>
  /// For internal use - these properties have no content value
  /// </summary>
  public IReadOnlySet<string> FrameworkPropertyNames { get; }

  /// <summary>
  /// Returns the public underlying type of the content.
  /// </summary>
  public Type GetOriginalType(object content);

  /// <summary>
  /// Determines whether the specified property type represents a content area.
  /// </summary>
  public bool IsContentArea(Type propertyType);

  /// <summary>
  /// Determines whether the specified property type represents a content reference.
  /// </summary>
  public bool IsContentReference(Type propertyType);

  /// <summary>
  /// Retrieves an instance from an asset key for the specified property.
  /// </summary>
  public object? FromAsset(Type propertyType, ContentHandle asset);

  /// <summary>
  /// Optional hook: get the item type of a <c>BlockList&lt;T&gt;</c> if applicable.
  /// </summary>
  bool TryGetBlockListItemType(Type propertyType, [NotNullWhen(true)] out Type? itemType)
  {
    // Setting null with a false result keeps the NotNullWhen(true) promise, so callers read
    // itemType only after a true return.
    itemType = null;
    return false;
  }

  /// <summary>
  /// Optional hook: whether the property is a Local Block type.
  /// </summary>
  bool IsLocalBlock(Type propertyType) => false;

  /// <summary>
  /// Optional hook: whether the property is culture-specific and seedable.
  /// </summary>
  bool IsCultureSpecific(PropertyInfo property) => true;

  /// <summary>
  /// Optional hook: create an instance of a block type.
  /// </summary>
  object? CreateBlock(Type blockType) => Activator.CreateInstance(blockType);
}

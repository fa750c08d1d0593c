/*
 * Keeps one process-wide, case-insensitive map from category name to tile string. Update replaces
 * the map from a full snapshot, and TryGet reads it, returning false for every name until Update
 * has run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pos.Core.Catalog;

namespace Pos.Presentation.Settings;

/// <summary>
/// Resolves a category's display name to the store's configured tile, so an item's category
/// opens the operator's real tile pick instead of every category sharing the same tiles.
/// </summary>
/// <remarks>
/// Keyed by the category's name, compared case-insensitively.
/// </remarks>
public static class CategoryTiles
{
    /// <summary>
    /// Update replaces this map as a whole and never edits it in place. For example, a snapshot
    /// holding "Dairy" then "dairy" forms one group, and the first entry's tile is kept.
    /// </summary>
    private static Dictionary<string, string> _byName = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Rebuilds the lookup from a full category snapshot. When names collide case-insensitively,
    /// the first one wins.
    /// </summary>
    public static void Update(IEnumerable<CategoryInfo> categories) =>
        _byName = categories.GroupBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Tile, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The category's tile string when the category is known.
    /// </summary>
    public static bool TryGet(string name, out string tile) => _byName.TryGetValue(name, out tile!);
}

/*
 * A catalogue category: an Id, a required Name, SortOrder, an optional Tile key and optional
 * ReturnDays.
 */
namespace Pos.Core.Catalog;

public class Category
{
    public int Id { get; set; }

    public required string Name { get; set; }

    public int SortOrder { get; set; }

    // Key into an icon resource. May be null.
    public string? Tile { get; set; }

    public int? ReturnDays { get; set; }
}

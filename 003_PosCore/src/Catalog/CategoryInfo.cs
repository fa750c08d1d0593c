namespace Pos.Core.Catalog;

/// <summary>A product category, with how many products use it.</summary>
public sealed record CategoryInfo(
    int Id,
    string Name,
    int SortOrder,
    int ProductCount,
    string? Tile = null,
    int? ReturnDays = null);

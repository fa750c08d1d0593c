/*
 * A rack is a named shop location kept as its own row. RackInfo pairs a rack with how many
 * products it holds.
 */
using Pos.Core.Abstractions;
using Pos.Core.Inventory;

namespace Pos.Core.Catalog;

/// <summary>
/// One place in the shop, kept as its own row rather than a free-typed string.
/// </summary>
public class Rack
{
    public int Id { get; set; }
    public required string Name { get; set; }
}

/// <summary>A rack's name with the count of products kept there — the settings grid.</summary>
public sealed record RackInfo(int Id, string Name, int ProductCount);

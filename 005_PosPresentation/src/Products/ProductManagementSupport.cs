/*
 * Immutable records whose value equality lets equal rack choices or chips match.
 */
namespace Pos.Presentation.Products;

public sealed record RackChoice(string Name, string Label)
{
    public static readonly RackChoice None = new(string.Empty, "None");
}

public sealed record CategoryChip(int? Id, string Name, int ProductCount);

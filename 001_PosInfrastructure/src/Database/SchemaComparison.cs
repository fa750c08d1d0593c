/*
 * Compares migration names by exact ordinal match and gives back two sorted lists: those the
 * program knows but the database lacks, and those the database has but the program does not know.
 */
namespace Pos.Infrastructure.Database;

/// <summary>Which schema changes this counter's program still needs to put in, and which ones
/// the shop's database has that this program has never heard of.</summary>
public sealed record SchemaComparison(IReadOnlyList<string> Pending, IReadOnlyList<string> Unknown)
{
    public static SchemaComparison Compare(IEnumerable<string> appKnows, IEnumerable<string> databaseHas)
    {
        // Repeated names are merged, so a duplicate is reported only once.
        var known = appKnows.ToHashSet(StringComparer.Ordinal);
        var applied = databaseHas.ToHashSet(StringComparer.Ordinal);
        // Both lists are sorted ordinally, so the same input always gives the same order.
        return new SchemaComparison(
            known.Except(applied).Order(StringComparer.Ordinal).ToList(),
            applied.Except(known).Order(StringComparer.Ordinal).ToList());
    }
}

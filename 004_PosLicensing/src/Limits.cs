namespace Pos.Licensing;

/// <summary>
/// Capacity codes read under a licence's Limits (licensing.md section 4). Plans are
/// picked on the website; a plan without a limit leaves the capacity open.
/// </summary>
public static class Limits
{
    /// <summary>How many till computers a shop keeps at once.</summary>
    public const string Counters = "counters";

    /// <summary>How many cashier accounts a shop keeps at once.</summary>
    public const string Cashiers = "cashiers";

    /// <summary>Every limit, for the plans page and the support tools.</summary>
    public static readonly System.Collections.Generic.IReadOnlyList<(string Code, string Name)> All =
    [
        (Counters, "Counters (PCs)"),
        (Cashiers, "Cashiers"),
    ];
}

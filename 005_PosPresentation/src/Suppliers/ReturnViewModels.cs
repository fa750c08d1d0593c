/*
 * Turns supplier-return data into display text for filter chips, reason pickers and list rows.
 * Each record computes its strings on read from the values it wraps. Counts are grouped in the
 * invariant culture, and amounts go through Money.Format. The reason lists are built once, when
 * ReasonOption is first used.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pos.Core.Billing;
using Pos.Core.Suppliers;

namespace Pos.Presentation.Suppliers;

/// <summary>
/// One filter chip.
/// </summary>
public sealed record ReturnFilterChip(ReturnFilter Filter, string Label, int Count)
{
    public string Text => $"{Label} · {Count.ToString("N0", CultureInfo.InvariantCulture)}";
}

public sealed record ReasonOption(ReturnReason Value, string Label)
{
    public static readonly IReadOnlyList<ReasonOption> All =
        Enum.GetValues<ReturnReason>().Select(r => new ReasonOption(r, SupplierReturnRules.ReasonText(r)))
            .ToList();

    /// <summary>
    /// Keeps the enum order of All, filtered to four reasons, behind a read-only wrapper.
    /// </summary>
    public static readonly IReadOnlyList<ReasonOption> Short = new ReadOnlyCollection<ReasonOption>([..All
            .Where(o => o.Value is
                ReturnReason.Damaged or ReturnReason.WrongItem or
                ReturnReason.Expired or ReturnReason.Other)]);

    public override string ToString()
    {
        return Label;
    }
}

public sealed record ReturnRow(ReturnListItem Item, string When)
{
    public long Id => Item.Id;
    public string Number => Item.ReturnNo ?? "Draft";
    public SupplierReturnStatus Status => Item.Status;
    public string StatusText => Item.StatusText;
    public string Supplier => Item.SupplierName;
    public string ItemsText => $"{Item.Items.ToString("N0", CultureInfo.InvariantCulture)} · {Item.Pieces.ToString("N0", CultureInfo.InvariantCulture)} {Item.PiecesUnit}";
    public string Claim => Money.Format(Item.ClaimTotal);
    /// <summary>
    /// Blank when nothing is agreed, or when a non-refund decision agrees exactly the claimed
    /// amount. A refund always shows, even when it equals the claim.
    /// </summary>
    public string Agreed => Item.AgreedAmount is not { } a
                            || (Item.Decision != SupplierDecision.Refund && a == Item.ClaimTotal)
        ? string.Empty
        : $"Rs {Money.Format(a)} {(Item.Decision == SupplierDecision.Refund ? "refunded" : "credit")}";
    public string By => Item.By;
    public bool IsOpen => Item.IsOpen;
}

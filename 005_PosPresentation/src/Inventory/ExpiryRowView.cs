/*
 * Turns one ExpiryRow into the text the Expiry screen shows, reading from the wrapped row each
 * time a property is read. Every string has a fallback for rows with no batch, so a row from
 * undated stock still fills each column.
 */
using System.Globalization;
using Pos.Core.Catalog;
using Pos.Core.Inventory;

namespace Pos.Presentation.Inventory;

/// <summary>
/// One batch, as the Expiry screen wants it: the product, the date and how far
/// off it is, what is left (an estimate, worked out below) and where the batch
/// came from (supplier and receipt, ready to jump to).
/// </summary>
public sealed record ExpiryRowView(ExpiryRow Row)
{
    /// <summary>
    /// A fixed culture keeps month names and number formats the same on every till, whatever its
    /// regional settings.
    /// </summary>
    private static readonly CultureInfo Display = CultureInfo.GetCultureInfo("en-US");

    public string Product => Row.Product.Name;

    /// <summary>A batch only exists for stock received from a dated supplier.</summary>
    public bool HasBatch => Row.Batch is not null;

    /// <summary>
    /// There are three outcomes: a numbered batch, no batch at all, or a batch recorded without a
    /// number.
    /// </summary>
    public string Batch => Row.Batch?.BatchNo is { } number
        ? $"Batch {number}"
        : Row.Batch is null ? "Not from a dated delivery" : "No batch number";

    public string ExpiryDate => Row.Batch is { } b
        ? b.Expiry.ToString("d MMM yyyy", Display)
        : "No date";

    public string DaysText => ExpiryRules.DaysText(Row.DaysLeft);

    public ExpiryState State => Row.State;

    /// <summary>
    /// What is left of this batch: a live estimate. Only the whole is ever
    /// recorded for certain, so how much of it is left is a guess, based on
    /// stock ordered out (oldest dates first).
    /// </summary>
    public string Quantity => Row.Product.Packs is { } packs
        ? "About " + packs.Describe(Row.EstimatedQty)
        : "About " +
          ProductRules.FormatAmount(Row.EstimatedQty) + " " + Units.Plural(Row.Product.Unit);

    /// <summary>Who supplied the batch and the receipt it arrived on.</summary>
    public string Source => Row.Batch is { } b
        ? b.SupplierName + " · " + b.ReceiptNo
        : "Stock from before tracking, or added by Stock in";

    /// <summary>
    /// Marking the stored value as UTC makes ToLocalTime convert it even if it was read back with a
    /// Local kind, which would otherwise pass through unchanged; rows with no batch show nothing
    /// here.
    /// </summary>
    public string Received =>
        Row.Batch is { } b ? "Received " + DateTime.SpecifyKind(b.ReceivedAtUtc, DateTimeKind.Utc).ToLocalTime().ToString("d MMM yyyy", Display) : string.Empty;
}

/*
 * Builds the receipt settings preview by rendering a hard-coded sample sale through
 * ReceiptText.Lines and turning each rendered line into a PreviewLine. Lines keeps no state
 * between calls and returns a new list each time. Apart from the one-to-one mapping, it inserts a
 * single muted placeholder line in front of the second all-dash separator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pos.Core.Sales;
using Pos.Core.Settings;

namespace Pos.Presentation.Settings;

/// <summary>
/// Renders the receipt settings screen's side-by-side preview — deliberately through the real
/// <see cref="ReceiptText"/> layout, against a fixed sample sale, so what the operator sees while
/// editing the header/footer follows the same layout the receipt is printed with.
/// </summary>
public static class ReceiptPreview
{
    /// <summary>
    /// The sample sale's own lines are followed by a synthetic "… 9 more items" line, placed just
    /// before the separator that closes the items block, standing in for a longer basket.
    /// </summary>
    public static IReadOnlyList<PreviewLine> Lines(
        IEnumerable<string> header, int paperMm = 80,
        IReadOnlyList<string>? footer = null, ReceiptLogo? logo = null)
    {
        // The sample figures agree with each other: Total 11100 is Subtotal 11185 minus Discount
        // 85, Change 900 is 12000 received minus 11100, and the third line is 370 × 4 = 1480.
        var sale = new Sale
        {
            BillNo = "02-018342",
            Cashier = "Nadia Qureshi",
            Subtotal = 11185,
            Discount = 85,
            Total = 11100,
            CashReceived = 12000,
            Change = 900,
            Lines =
            [
                new SaleLine { NameSnapshot = "Dalda Cooking Oil 5 L", UnitPrice = 2950, Qty = 1, Amount = 2950 },
                new SaleLine { NameSnapshot = "Tapal Danedar 950 g", UnitPrice = 1900, Qty = 1, Amount = 1900 },
                new SaleLine { NameSnapshot = "Olper's Milk 1 L", UnitPrice = 370, Qty = 4, Amount = 1480 },
            ]
        };
        // A fixed sample date, not "the current moment", so the preview stays the same between renders.
        var issuedAt = new DateTimeOffset(2026, 11, 11, 14, 32, 0, TimeSpan.FromHours(5));

        // Render the full receipt (header, items, footer) exactly as the printer does, then map each
        // line onto its preview form; all-dash text lines become dividers.
        var receiptLines = ReceiptText.Lines(header.ToList(), sale, issuedAt, paperMm, footer, logo, false);

        var capped = new List<PreviewLine>();
        var separatorCount = 0;
        foreach (var line in receiptLines)
        {
            // A Text line counts as a separator only if it is non-empty and made entirely of '-'.
            // The length check is needed because All returns true for an empty string.
            var isItemsSeparator = line.Kind == ReceiptLineKind.Text
                && line.Text.Length > 0
                && line.Text.All(static c => c == '-');
            // Because && short-circuits, separatorCount goes up only on separator lines. Only the
            // second one triggers the insert, so with fewer than two separators no placeholder
            // appears, and later separators add nothing.
            if (isItemsSeparator && ++separatorCount == 2)
            {
                // This is added before the separator itself, so the placeholder sits directly
                // above it.
                capped.Add(new PreviewLine("… 9 more items", string.Empty, Strong: false, Centered: false,
                    Muted: true, Rule: false, Barcode: null));
            }

            // Title lines are trimmed and drawn bold and centred with a rule. Barcode rows also carry
            // their text as Barcode, and logo lines carry only the logo. An all-dash Text line
            // becomes an empty spacer rather than showing its dashes.
            capped.Add(line.Kind switch
            {
                ReceiptLineKind.Title => new PreviewLine(line.Text.Trim(), string.Empty, Strong: true,
                    Centered: true, Muted: false, Rule: true, Barcode: null),
                ReceiptLineKind.Barcode => new PreviewLine(line.Text, string.Empty, Strong: true,
                    Centered: false, Muted: false, Rule: false, Barcode: line.Text),
                ReceiptLineKind.Logo => new PreviewLine(string.Empty, string.Empty, Strong: true,
                    Centered: false, Muted: false, Rule: false, Barcode: null, Logo: line.Logo),
                _ => isItemsSeparator
                    ? new PreviewLine(string.Empty, string.Empty, Strong: false, Centered: false,
                        Muted: false, Rule: false, Barcode: null)
                    : new PreviewLine(line.Text, string.Empty, Strong: false, Centered: line.Bold, Muted: false,
                        Rule: false, Barcode: null),
            });
        }
        return capped;
    }
}

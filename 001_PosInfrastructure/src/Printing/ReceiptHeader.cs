/*
 * Turns the store's saved receipt settings into the lines printed at the top of a receipt, and
 * bundles them with the footer lines and logo as one ReceiptBranding.
 */
using System.Collections.Generic;
using System.Linq;
using Pos.Core.Settings;

namespace Pos.Infrastructure.Printing;

/// <summary>
/// What a store prints at the top of its receipts: its non-blank header rows
/// in the order the form saved them, or, with none, the store's name alone.
/// </summary>
public static class ReceiptHeader
{
    public static IReadOnlyList<string> Lines(StoreSettings? store)
    {
        if (store is null)
        {
            // With no store row there is no header at all, not even a name.
            return new List<string>();
        }

        // Blank rows are dropped and order is kept; "Main St", a blank row and "Open 9-5" give two
        // lines.
        var printed = new[] { store.ReceiptHeader1, store.ReceiptHeader2, store.ReceiptHeader3 }
            .Where(h => !string.IsNullOrWhiteSpace(h))
            .Select(h => h!)
            .ToList();

        // When all three rows are blank, the store's name stands in as the only line.
        return printed.Count == 0 ? new List<string> { store.Name } : printed;
    }

    /// <summary>
    /// Everything the store has on file for its receipts: its header lines,
    /// its footer split into printable lines, and its logo pattern.
    /// </summary>
    public static ReceiptBranding Branding(StoreSettings? store) =>
        new(Lines(store), StoreRules.FooterLinesOf(store?.ReceiptFooter), ReceiptLogo.FromPbm(store?.ReceiptLogo));
}

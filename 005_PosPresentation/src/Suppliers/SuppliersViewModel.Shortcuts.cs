/*
 * Picks the key hints shown for whatever is in front: an open editor's own hints first, then fixed
 * sets for details screens, for forms, and for each page.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.Input;
using Pos.Presentation.Shell;

namespace Pos.Presentation.Suppliers;

/// <summary>
/// Key hints for whichever editor, form or page is in front.
/// </summary>
public sealed partial class SuppliersViewModel
{
    /// <summary>
    /// The supplier list page; Ctrl+N here adds a supplier.
    /// </summary>
    private static readonly IReadOnlyList<ShortcutHint> ListKeys =
    [
        new ShortcutHint(["F2"], "Search"),
        new ShortcutHint(["↑", "↓"], "Move"),
        new ShortcutHint(["Enter"], "Edit supplier"),
        new ShortcutHint(["Ctrl", "N"], "Add supplier"),
    ];

    private static readonly IReadOnlyList<ShortcutHint> ReceiptKeys =
    [
        new ShortcutHint(["F2"], "Search"),
        new ShortcutHint(["↑", "↓"], "Move"),
        new ShortcutHint(["Enter"], "Open receipt"),
        new ShortcutHint(["Ctrl", "N"], "Receive goods"),
    ];

    private static readonly IReadOnlyList<ShortcutHint> ReturnKeys =
    [
        new ShortcutHint(["F2"], "Search"),
        new ShortcutHint(["↑", "↓"], "Move"),
        new ShortcutHint(["Enter"], "Open return"),
        new ShortcutHint(["Ctrl", "N"], "New return"),
    ];

    /// <summary>
    /// Shared by receipt details, return details and the statement; Esc is the only key offered.
    /// </summary>
    private static readonly IReadOnlyList<ShortcutHint> DetailsKeys =
    [
        new ShortcutHint(["Esc"], "Close"),
    ];

    /// <summary>
    /// Shared by the supplier form and the payment form.
    /// </summary>
    private static readonly IReadOnlyList<ShortcutHint> FormKeys =
    [
        new ShortcutHint(["Tab"], "Next field"),
        new ShortcutHint(["Enter"], "Save"),
        new ShortcutHint(["Esc"], "Cancel"),
    ];

    private static readonly IReadOnlyList<ShortcutHint> MoneyKeys =
    [
        new ShortcutHint(["F2"], "Search"),
        new ShortcutHint(["↑", "↓"], "Move"),
        new ShortcutHint(["Enter"], "Ledger"),
        new ShortcutHint(["Ctrl", "N"], "Pay supplier"),
    ];

    /// <summary>Editors give their own hints; otherwise details, forms, then the page.</summary>
    public IReadOnlyList<ShortcutHint> Shortcuts
    {
        get
        {
            // Details are checked before forms, so a payment opened over a statement still shows
            // the Esc-only hints. The nested supplier and product forms are not checked at all, so
            // the hints behind them stay.
            return
                Editor?.Shortcuts ?? ReturnEditor?.Shortcuts
                ?? (Details is not null || ReturnDetails is not null || StatementView is not null
                    ? DetailsKeys
                    : Form is not null || Payment is not null
                        ? FormKeys
                        : Page switch
                        {
                            SuppliersPage.Receipts => ReceiptKeys,
                            SuppliersPage.Returns => ReturnKeys,
                            SuppliersPage.MoneyOwed => MoneyKeys,
                            _ => ListKeys,
                        });
        }
    }
}

/*
 * Builds the till's shortcut sheet as an ordered list of titled groups. Most screen groups pass
 * their view model's key lists through Screen, which drops Tab and Esc cancel or close hints and
 * repeated key combinations. Split then cuts the ordered groups into two columns of about equal
 * height.
 */
namespace Pos.Presentation.Settings;

using Pos.Presentation.Billing;
using Pos.Presentation.Inventory;
using Pos.Presentation.Products;
using Pos.Presentation.Sales;
using Pos.Presentation.Shell;

/// <summary>Every shortcut in the app, in the order a cashier meets them.</summary>
public static class ShortcutGuide
{
    /// <summary>The calculator's own keys: everything inside it is its own.</summary>
    public static IReadOnlyList<ShortcutHint> CalculatorKeys { get; } =
    [
        new(["0 – 9", "."], "Type a number"),
        new(["+", "−"], "Add, take away"),
        new(["×", "÷"], "Times, divide (also * and /)"),
        new(["%"], "Percent: 200 + 10% is 220"),
        new(["Enter"], "Answer (also =)"),
        new(["⌫"], "Delete the last key"),
        new(["Del"], "Clear"),
        new(["Ctrl", "C"], "Copy the answer"),
        new(["Esc"], "Close (also F8)"),
    ];

    /// <summary>
    /// Static initializers run top to bottom, so this must stay below CalculatorKeys and above
    /// Columns, or they would read null. The groups written inline here skip Screen, so their Tab
    /// and Esc entries stay.
    /// </summary>
    public static IReadOnlyList<ShortcutGroup> Groups { get; } =
    [
        new ShortcutGroup("Everywhere",
        [
            new(["Ctrl", "1 – 5"], "Billing, Products, Inventory, Sales, Settings"),
            new(["F8"],            "Calculator"),
            new(["Ctrl", "F"],     "Find a product: rack, stock and prices"),
            new(["Tab"],           "Next field"),
            new(["Esc"],           "Cancel or close a dialog"),
        ]),

        new ShortcutGroup("Calculator (F8)", CalculatorKeys),

        new ShortcutGroup("Billing", Screen(BillingViewModel.Keys, new[]
        {
            new ShortcutHint(["↑", "↓"], "Choose a bill line"),
            new ShortcutHint(["Enter"],  "Add the first search result"),
        })),

        new ShortcutGroup("Return: find the bill (F6)", Screen(FindBillViewModel.Keys)),

        new ShortcutGroup("Return items", Screen(ReturnItemsViewModel.Keys)),

        new ShortcutGroup("Products", Screen(ProductsViewModel.ListKeys)),

        new ShortcutGroup("Add or edit a product", Screen(ProductsViewModel.FormKeys)),

        new ShortcutGroup("Print labels", Screen(PrintLabelsViewModel.FormKeys)),

        new ShortcutGroup("Inventory", Screen(InventoryViewModel.StockKeys)),

        new ShortcutGroup("Adjust stock", Screen(InventoryViewModel.DialogKeys)),

        new ShortcutGroup("Sales", Screen(SalesViewModel.ListKeys)),

        new ShortcutGroup("Sale details", Screen(SalesViewModel.DetailKeys)),

        new ShortcutGroup("Settings",
        [
            new(["Ctrl", "S"],      "Save changes"),
            new(["Ctrl", "Tab"],    "POS preferences: next tab"),
            new(["Ctrl", "N"],      "Add a category or cashier"),
            new(["F2"],             "Rename a category"),
            new(["Alt", "↑", "↓"], "Reorder categories"),
            new(["Del"],            "Delete a category"),
        ]),
    ];

    /// <summary>The guide in two columns of about equal height.</summary>
    public static IReadOnlyList<IReadOnlyList<ShortcutGroup>> Columns { get; } = Split(Groups);

    /// <summary>
    /// Keeps the groups in order: the left column takes a leading run, and the right column takes
    /// the rest.
    /// </summary>
    private static IReadOnlyList<IReadOnlyList<ShortcutGroup>> Split(IReadOnlyList<ShortcutGroup> groups)
    {
        // A group's keys, plus two lines for its heading.
        static int Lines(ShortcutGroup l) => l.Keys.Count + 2;

        // Half the total line count, for example 12 for groups of 7, 11 and 6 lines.
        double target = groups.Sum(Lines) / 2.0;

        List<ShortcutGroup> left = [];
        int height = 0;
        foreach (ShortcutGroup group in groups)
        {
            // A group goes left only if its midpoint is not past the middle. With 7, 11 and 6
            // lines: 0 + 3.5 ≤ 12 keeps the first, then 7 + 5.5 > 12 stops, leaving 7 against 17.
            if (height + Lines(group) / 2.0 > target)
                break;

            left.Add(group);
            height += Lines(group);
        }

        // The break means every group from the first that did not fit goes right, even a small one
        // further on.
        List<ShortcutGroup> right = [.. groups.Skip(left.Count)];

        // Both columns are empty when there are no groups.
        return [left, right];
    }

    /// <summary>
    /// One screen's keys, for the sheet. Tab, and Esc to cancel or close, are
    /// left out, being listed under Everywhere; a key combination listed more
    /// than once keeps its first entry.
    /// </summary>
    private static IReadOnlyList<ShortcutHint> Screen(params IReadOnlyList<ShortcutHint>[] lists)
        => [.. lists
            .SelectMany(l => l)
            .Where(k => !(k.Keys is ["Tab"]
                          || k.Keys is ["Esc"] && k.Label is "Cancel" or "Close"))
            .GroupBy(k => string.Join("+", k.Keys))
            .Select(g => g.First())];
}

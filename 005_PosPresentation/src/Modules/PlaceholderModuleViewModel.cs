/*
 * Builds a holding module for each screen that is not built yet. Each one shows the name, summary,
 * planned phase and reference render paths it was given. Every instance offers the same two
 * shortcuts and the same status line. Its activation finishes at once, because there is nothing to
 * load. CreateAll is the only place these texts are defined, and every call returns a new list of
 * new instances in the order Billing, Products, Inventory, Sales, Suppliers, Settings.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pos.Core.Catalog;
using Pos.Core.Inventory;
using Pos.Presentation.Shell;

namespace Pos.Presentation.Modules;

/// <summary>
/// A module that is not built yet. It shows its name, the phase that will build it and
/// the reference renders it is built from.
/// </summary>
public sealed class PlaceholderModuleViewModel : ObservableObject, IModule
{
    /// <summary>
    /// The arguments are stored exactly as given, without checks, so an empty title or summary
    /// would be shown as it is.
    /// </summary>
    public PlaceholderModuleViewModel(
        ModuleId id,
        string title,
        string summary,
        string plannedPhase,
        IReadOnlyList<string> referenceRenders)
    {
        Id = id;
        Title = title;
        Summary = summary;
        PlannedPhase = plannedPhase;
        ReferenceRenders = referenceRenders;
    }

    public ModuleId Id { get; }

    public string Title { get; }

    public string Summary { get; }

    public string PlannedPhase { get; }

    /// <summary>
    /// This list may be empty: Suppliers is created with no renders, so a view that shows these
    /// paths has to handle zero entries.
    /// </summary>
    public IReadOnlyList<string> ReferenceRenders { get; }

    /// <summary>What the shortcut bar shows for a module with nothing of its own to offer.</summary>
    public IReadOnlyList<ShortcutHint> Shortcuts { get; } =
    [
        new(["Tab"], "Move focus"),
        new(["←", "→"], "Switch module"),
    ];

    /// <summary>
    /// Every placeholder returns this same fixed text, whatever its module.
    /// </summary>
    public string StatusText => "Placeholder · not implemented yet";

    /// <summary>
    /// This returns a task that has already completed, so a caller that awaits it carries on at
    /// once without yielding.
    /// </summary>
    public Task ActivateAsync() => Task.CompletedTask;

    /// <summary>One placeholder for every module that has not been built yet.</summary>
    public static IReadOnlyList<PlaceholderModuleViewModel> CreateAll() =>
    [
        new(
            ModuleId.Billing,
            "Billing",
            "Scan or search products, adjust quantities, take cash, show change and complete the sale.",
            "Phase 5 · Cash-only billing and sales transactions",
            [
                "design/shots/v1-cash-1366.png",
                "design/shots/v1-cash-1440.png",
            ]),
        new(
            ModuleId.Products,
            "Products",
            "Product list with search and categories, Add and Edit, barcodes, and barcode labels.",
            "Phase 3 · Products and barcode management (labels: Phase 8)",
            [
                "design/shots/products-list-1366.png",
                "design/shots/products-list-1440.png",
            ]),
        new(
            ModuleId.Inventory,
            "Inventory",
            "Stock levels, Stock in and Stock out adjustments, and the stock history of every movement.",
            "Phase 4 · Inventory and stock movements",
            [
                "design/shots/inventory-stock-1366.png",
                "design/shots/inventory-stock-1440.png",
            ]),
        new(
            ModuleId.Sales,
            "Sales",
            "Sales history by bill and date, sale details, and receipt reprinting.",
            "Phase 6 · Sales history and receipt printing",
            [
                "design/shots/sales-history-1366.png",
                "design/shots/sales-history-1440.png",
            ]),
        new(
            ModuleId.Suppliers,
            "Suppliers",
            "The suppliers the shop buys from: contacts, payment terms and active or inactive.",
            "Phase S1 · Supplier directory (supplier management; not in the frozen design)",
            []),
        new(
            ModuleId.Settings,
            "Settings",
            "Store information, product categories, receipt and label printers, and POS preferences.",
            "Phase 7 · Settings and printer configuration",
            [
                "design/shots/settings-store-1366.png",
                "design/shots/settings-store-1440.png",
            ]),
    ];
}

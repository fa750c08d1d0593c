/*
 * Wraps a bill line for the sale screen, turning its quantity, packs, prices, rack and stock into
 * display strings and flags. Most properties are computed from Line on every read and raise no
 * notification of their own. After the quantity changes, the caller must therefore call Refresh.
 * ShowRack, HasExpiredStock, Number and IsSelected are set from outside. They notify their own
 * changes and those of the properties that depend on them.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;

using Pos.Core.Billing;
using Pos.Core.Catalog;

namespace Pos.Presentation.Billing;

/// <summary>
/// One line of the bill as the sale screen shows it.
/// </summary>
public sealed partial class BillLineViewModel : ObservableObject
{
    public BillLineViewModel(BillLine line, int number)
    {
        Line = line;
        // Assigned to the field rather than to Number, so construction raises no PropertyChanged.
        _number = number;
    }

    /// <summary>The line itself, for the quantity menu and remove — held for those, not shown directly.</summary>
    public BillLine Line { get; }

    public string Name => DisplayText.KeepUnits(Line.Name);

    public int Qty => Line.Qty;

    /// <summary>The quantity as a plain number.</summary>
    public string QtyText => Line.Qty.ToString(CultureInfo.InvariantCulture);

    /// <summary>Whether the product is sold in packs.</summary>
    public bool HasPacks => Line.Packs is not null;

    /// <summary>
    /// The unit under the quantity. It is the smallest pack's name, plural unless the quantity is one,
    /// and empty for a product without packs.
    /// </summary>
    public string QtyUnit => Line.Packs is { } packs
        ? (Line.Qty == 1 ? packs.Smallest.Name.ToLowerInvariant() : PackSizes.Plural(packs.Smallest.Name))
        : string.Empty;

    /// <summary>The line's pack breakdown, as the line itself words it.</summary>
    public string PackText => Line.PackText;

    /// <summary>The line's rack, such as "Rack A12"; null where there is none.</summary>
    public string? RackText =>
        Line.RackLocation is { Length: > 0 } rack
            ? "Rack " + rack
            : null;

    /// <summary>Whether the rack line is shown under the name; set by the view.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasRack), nameof(HasPacksAndRack))]
    private bool _showRack;

    /// <summary>
    /// Needs both the view's choice and a non-empty rack. A line without a rack therefore stays
    /// hidden even when racks are shown.
    /// </summary>
    public bool HasRack => ShowRack && RackText is not null;

    /// <summary>Whether the line shows both its pack details and its rack.</summary>
    public bool HasPacksAndRack => HasPacks && HasRack;

    /// <summary>Whether the stock on hand for this line includes an expired batch; set by the view.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RackLead))]
    private bool _hasExpiredStock;

    /// <summary>The dot leading the rack line when the stock has expired, otherwise empty.</summary>
    public string RackLead => HasExpiredStock ? "· " : string.Empty;

    /// <summary>"per" and the smallest pack's name; empty on a product without packs.</summary>
    public string PerText => Line.Packs is { } packs ? "per " + packs.Smallest.Name.ToLowerInvariant() : string.Empty;

    /// <summary>The price of one piece.</summary>
    public string PriceText => Money.Format(Line.PiecePrice);

    /// <summary>
    /// Formatted by Money like the piece price, and raised again by Refresh.
    /// </summary>
    public string AmountText => Money.Format(Line.Amount);

    /// <summary>Set only where the quantity exceeds the stock the system holds.</summary>
    public string? StockNote
        => !Line.ExceedsStock ? null
            : Line.StockQty <= 0 ? "Out of stock in the system"
            : Line.Packs is { } packs ? "Only " + PackSizes.Words((int)decimal.Floor(Line.StockQty), packs.Smallest.Name) + " in stock"
            : "Only " + Line.StockQty.ToString("0.###", CultureInfo.InvariantCulture) + " in stock";

    /// <summary>
    /// Follows StockNote. For a product sold in packs, 7.5 in stock is floored to 7 and worded with
    /// the smallest pack's name. A product without packs shows "Only 7.5 in stock", and stock of
    /// zero or below reads as out of stock.
    /// </summary>
    public bool HasStockNote => StockNote is not null;

    /// <summary>The remove button's automation name, naming the line.</summary>
    public string RemoveName => "Remove " + Line.Name;

    /// <summary>
    /// Re-reads everything that depends on the quantity after it has changed.
    /// </summary>
    public void Refresh()
    {
        // Bindings re-read each raised property from Line. Name, the rack and the flags the view
        // sets are left out, as they do not follow the quantity.
        OnPropertyChanged(nameof(Qty));
        OnPropertyChanged(nameof(QtyText));
        OnPropertyChanged(nameof(QtyUnit));
        OnPropertyChanged(nameof(PackText));
        OnPropertyChanged(nameof(PerText));
        OnPropertyChanged(nameof(PriceText));
        OnPropertyChanged(nameof(AmountText));
        OnPropertyChanged(nameof(StockNote));
        OnPropertyChanged(nameof(HasStockNote));
    }

    /// <summary>Row position, 1-based, drawn in the first column.</summary>
    [ObservableProperty] private int _number;

    /// <summary>Whether this line is the selected one.</summary>
    [ObservableProperty] private bool _isSelected;
}

/*
 * Presents one returnable sale line: texts formatted from the core ReturnableLine, a whole-number
 * return quantity moved by the Increase, Decrease and All commands, a restock flag, and a
 * free-typed amount. Each change to Qty or Restock calls the owner's changed callback, so the
 * owning screen can recompute its totals. The commands first call the optional select callback, so
 * the row is selected before its quantity moves.
 */
using System;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pos.Core.Billing;
using Pos.Core.Sales;
using Pos.Presentation.Billing;

namespace Pos.Presentation.Sales;

/// <summary>
/// One sold line in the return picker: how much was sold, how much may
/// still come back, a quantity stepper, and the restock choice — all of it
/// driven by the figures the core, not re-derived here.
/// </summary>
public sealed partial class ReturnRowViewModel : ObservableObject
{
    /// <summary>
    /// A fixed culture makes quantities print with a dot decimal separator whatever the till's
    /// locale is.
    /// </summary>
    private static readonly CultureInfo Display = CultureInfo.GetCultureInfo("en-US");

    private readonly Action _changed;
    private readonly Action<ReturnRowViewModel>? _select;

    public ReturnRowViewModel(ReturnableLine line, string? blockedReason, Action changed,
        Action<ReturnRowViewModel>? select = null)
    {
        Line = line;
        // A null reason leaves the row unblocked, so Increase and All can act.
        BlockedReason = blockedReason;
        _changed = changed;
        _select = select;
    }

    public ReturnableLine Line { get; }

    /// <summary>The product name, with its units kept.</summary>
    public string Name => DisplayText.KeepUnits(Line.Name);

    /// <summary>
    /// A pack line counts as per-piece when unit price times sold quantity equals the line amount.
    /// For example, 2.50 × 4 against an amount of 10.00 is per-piece, but an amount of 9.00 shows
    /// the whole amount as the price. Non-pack lines are always per-piece.
    /// </summary>
    private bool PerPiece => !Line.HasPacks || Line.UnitPrice * Line.SoldQty == Line.Amount;

    /// <summary>The amount each unit came back at: the per-piece price, or the pack price.</summary>
    public string PriceText => Money.Format(PerPiece ? Line.UnitPrice : Line.Amount);

    /// <summary>"each" on a per-piece sale, nothing on a pack one.</summary>
    public string EachText => PerPiece ? " each" : string.Empty;

    /// <summary>What was sold, and what of it came back already: "Sold 2 · 1 returned".</summary>
    public string SoldText => Line.HasPacks
        ? $"Sold {Line.PackText}" + (Line.ReturnedQty > 0
            ? $" · {Line.ReturnedQty.ToString("0.###", Display)} {Line.PackUnit} returned"
            : null)
        : $"Sold {Line.SoldQty.ToString("0.###", Display)}" + (Line.ReturnedQty > 0
            ? $" · {Line.ReturnedQty.ToString("0.###", Display)} returned"
            : null);

    /// <summary>
    /// With no pack unit this is empty, which makes HasQtyUnit false.
    /// </summary>
    public string QtyUnit => Line.PackUnit ?? string.Empty;

    public bool HasQtyUnit => QtyUnit.Length > 0;

    /// <summary>Why nothing more may be taken; null while it may.</summary>
    public string? BlockedReason { get; }

    public bool IsBlocked => BlockedReason is not null;

    public bool IsChosen => Qty > 0;

    /// <summary>Whether this line is the selected one.</summary>
    [ObservableProperty]
    private bool _isSelected;

    /// <summary>The quantity to return, whole — what "qty" means on the return.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(IncreaseCommand), nameof(DecreaseCommand))]
    private int _qty;

    partial void OnQtyChanged(int value)
    {
        // IsChosen is computed from Qty, so its change must be raised by hand.
        OnPropertyChanged(nameof(IsChosen));
        // This runs after every Qty change, whether it came from a stepper, All or a direct set.
        _changed();
    }

    /// <summary>Whether the quantity may rise — only while the line is not blocked and has something left to return.</summary>
    private bool CanIncrease() => !IsBlocked && Qty + 1 <= Line.Returnable;
    private bool CanDecrease() => Qty > 0;

    [RelayCommand(CanExecute = nameof(CanIncrease))]
    private void Increase() { _select?.Invoke(this); Qty++; }

    [RelayCommand(CanExecute = nameof(CanDecrease))]
    private void Decrease() { _select?.Invoke(this); Qty--; }

    /// <summary>Take all that may still come back — a whole quantity, so it lands on the same step a stepper takes.</summary>
    [RelayCommand]
    private void All()
    {
        if (IsBlocked) return;
        _select?.Invoke(this);
        // The cast drops any fraction, so 2.5 still returnable gives 2.
        Qty = (int)Line.Returnable;
    }

    /// <summary>Restock on is the normal return; off writes it off.</summary>
    [ObservableProperty]
    private bool _restock = true;

    /// <summary>
    /// Toggling restock notifies the owner in the same way as a quantity change.
    /// </summary>
    partial void OnRestockChanged(bool value) => _changed();

    /// <summary>The amount — free-typed so the owner can settle what the customer actually took home.</summary>
    [ObservableProperty]
    private string _amountText = "0";
}

/*
 * Wraps a CashierAccount for the settings list. Assigning a new Account swaps the whole record and
 * raises change notices for every derived property, so the name, status, toggle and owner text all
 * repaint together. RefreshOwner re-raises only IsOwner.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Pos.Core.Staff;

namespace Pos.Presentation.Settings;

/// <summary>
/// A cashier as the settings screen shows them, free to edit without touching
/// the row the list still uses — cancel must be able to put the rows back.
/// </summary>
public sealed partial class CashierRow : ObservableObject
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Name), nameof(Initials), nameof(IsActive),
        nameof(StatusText), nameof(ToggleText), nameof(IsOwner), nameof(OwnerText))]
    private CashierAccount _account;

    public CashierRow(CashierAccount account) => _account = account;

    public int Id => Account.Id;
    public string Name => Account.Name;
    public string Initials => Account.Initials;
    public bool IsActive => Account.IsActive;
    public string StatusText => IsActive ? "Can sign in" : "Turned off";
    public string ToggleText => IsActive ? "Turn off" : "Turn on";
    public bool IsOwner => Account.IsOwner;
    /// <summary>
    /// This is the label of the action, so it reads the opposite of the current owner status.
    /// </summary>
    public string OwnerText => IsOwner ? "Not owner" : "Make owner";

    public void RefreshOwner() => OnPropertyChanged(nameof(IsOwner));
}

/*
 * Shows what the shop owes each supplier, from one snapshot of accounts loaded by ReloadAsync.
 * Filtering, searching and ordering all run in memory through Apply. Apply runs after each reload
 * and whenever the search text or filter changes, and it rebuilds the chips, the rows and the
 * selection each time. Each AccountRow wraps one SupplierAccount and turns its amounts and dates
 * into display text. MethodOption lists every PaymentMethod value once, when the type is first
 * used.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pos.Core.Billing;
using Pos.Core.Suppliers;

namespace Pos.Presentation.Suppliers;

/// <summary>Which balances are listed.</summary>
public enum AccountFilter
{
    /// <summary>Anyone still owed — the working list.</summary>
    Owed,
    /// <summary>Everyone, including settled suppliers.</summary>
    All,
    /// <summary>Past terms — the call to make.</summary>
    Overdue
}

/// <summary>One selectable filter; the count written on it.</summary>
public sealed record AccountFilterChip(AccountFilter Filter, string Label, int Count)
{
    /// <summary>"Owed · 4" — how the chip reads.</summary>
    public string Text => $"{Label} · {Count.ToString("N0", CultureInfo.InvariantCulture)}";
}

/// <summary>How a supplier is usually paid, for the pay-a-supplier dialog.</summary>
public sealed record MethodOption(PaymentMethod Value, string Label)
{
    /// <summary>Every method a payment can carry.</summary>
    public static readonly IReadOnlyList<MethodOption> All =
        System.Enum.GetValues<PaymentMethod>()
            .Select(m => new MethodOption(m, m == PaymentMethod.Bank ? "Bank" : SupplierLedgerRules.MethodText(m)))
            .ToList();

    /// <summary>The combo shows the label.</summary>
    public override string ToString() => Label;
}

/// <summary>One row of <see cref="MoneyOwedViewModel"/>.</summary>
public sealed record AccountRow(SupplierAccount Account)
{
    /// <summary>Dates read the same on every machine.</summary>
    private static readonly CultureInfo Display = CultureInfo.GetCultureInfo("en-US");

    /// <summary>Which supplier. The dialog reopens on this.</summary>
    public int SupplierId => Account.SupplierId;

    /// <summary>The name on the bill.</summary>
    public string Name => Account.Name;

    /// <summary>The supplier's short code.</summary>
    public string Code => Account.Code;

    /// <summary>"On delivery", "30 days" — what was agreed.</summary>
    public string Terms => Account.TermsText;

    /// <summary>What we owe — or, rarely, what they owe us ("Rs 1,200.00 to you"); never a minus sign.</summary>
    public string Balance => Account.Balance < 0m
        ? $"Rs {Pos.Core.Billing.Money.Format(-Account.Balance)} to you"
        : $"Rs {Money.Format(Account.Balance)}";

    /// <summary>Anything overdue.</summary>
    public bool IsOverdue => Account.Overdue > 0m;

    /// <summary>The past-due amount, or a quiet dash.</summary>
    public string Overdue => IsOverdue ? $"Rs {Money.Format(Account.Overdue)}" : "—";

    /// <summary>"Since 22 Apr 2026" for an overdue balance, "Next 28 May 2026" for a settleable one — the same date, said differently.</summary>
    public string Due => Account.OldestDue is { } d
        ? $"{(IsOverdue ? "Since" : "Next")} {d.ToString("d MMM yyyy", Display)}"
        : "—";

    /// <summary>When the last payment went out — or "None yet".</summary>
    public string LastPayment => Account.LastPayment is { } d
        ? d.ToString("d MMM yyyy", Display)
        : "None yet";
}

/// <summary>
/// Money owed to suppliers.
///
/// Loads every account once; the filter, the search and the order then run in memory, which costs nothing
/// under a few hundred suppliers and lets the chips show their counts without asking the engine again.
/// </summary>
public sealed partial class MoneyOwedViewModel : ObservableObject
{
    /// <summary>
    /// Invariant culture, so the footer count is grouped the same way on every machine.
    /// </summary>
    private static readonly CultureInfo Display = CultureInfo.InvariantCulture;

    /// <summary>
    /// The only data source, set once in the constructor and read by ReloadAsync.
    /// </summary>
    private ISupplierAccounts accounts;
    /// <summary>
    /// Starts empty, so the totals, chips and empty text can be read safely before the first load
    /// finishes.
    /// </summary>
    private IReadOnlyList<SupplierAccount> _all = System.Array.Empty<SupplierAccount>();

    /// <summary>The filtered, ordered rows.</summary>
    [ObservableProperty] private IReadOnlyList<AccountRow> _rows;

    /// <summary>The supplier whose ledger is shown.</summary>
    [ObservableProperty] private AccountRow? _selectedRow;

    /// <summary>What the search box holds.</summary>
    [ObservableProperty] private string _searchText = string.Empty;

    /// <summary>What's listed.</summary>
    [ObservableProperty] private AccountFilter _filter;

    /// <summary>Filters with their counts.</summary>
    [ObservableProperty] private IReadOnlyList<AccountFilterChip> _chips = System.Array.Empty<AccountFilterChip>();

    /// <summary>Why the balances couldn't be loaded — when they couldn't.</summary>
    [ObservableProperty] private string? _loadError;

    /// <summary>Creates the view model.</summary>
    public MoneyOwedViewModel(ISupplierAccounts accounts)
    {
        this.accounts = accounts;
        // Rows must never be null, because IsEmpty and FooterText read Rows.Count before any load.
        _rows = System.Array.Empty<AccountRow>();
    }

    /// <summary>Everything still owed.</summary>
    public decimal TotalOwed => _all.Where(a => a.Balance > 0m).Sum(a => a.Balance);

    /// <summary>Past terms, overall.</summary>
    public decimal TotalOverdue => _all.Sum(a => a.Overdue);

    /// <summary>The totals line.</summary>
    public string CountText => $"Rs {Money.Format(TotalOwed)} owed · Rs {Money.Format(TotalOverdue)} overdue";

    /// <summary>Nothing to show and nothing wrong — offer to add a supplier instead of a blank space.</summary>
    public bool IsEmpty => Rows.Count == 0 && LoadError is null;

    /// <summary>What an empty list says — and why it's empty, when it's empty on purpose.</summary>
    public string EmptyText => _all.Count == 0
        ? "No suppliers yet."
        : SearchText.Trim().Length > 0
            ? "No suppliers match."
            : Filter == AccountFilter.Overdue
                ? "Nothing is overdue."
                : Filter == AccountFilter.Owed
                    ? "You owe no supplier anything. Choose All to see every supplier."
                    : "No suppliers.";

    /// <summary>How many are listed, and how the list and payments are ordered.</summary>
    public string FooterText => $"{Rows.Count.ToString("N0", Display)} {(Rows.Count == 1 ? "supplier" : "suppliers")} · most overdue first · payments go to the oldest bills first";

    /// <summary>Reloads the balances, keeping the selection when its supplier is still there.</summary>
    public async Task ReloadAsync(int? select = null)
    {
        // Clears an earlier failure first, so a successful reload removes the message.
        LoadError = null;
        try
        {
            // Replaces the whole snapshot; every later filter, search and total reads only this
            // list.
            _all = await accounts.AccountsAsync();
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // When loading fails, _all keeps the accounts it already held (empty on a first load),
            // and the rows below are rebuilt from those.
            LoadError = "Balances couldn't be loaded. Check the connection to the store database.";
        }

        // These totals are computed from _all and have no backing fields, so the view is only told
        // about them here.
        OnPropertyChanged(nameof(TotalOwed)); OnPropertyChanged(nameof(TotalOverdue)); OnPropertyChanged(nameof(CountText));
        // An explicit supplier id wins; otherwise the current selection is kept. ReloadAsync(7)
        // selects supplier 7 if it is still listed, and selects nothing if not.
        Apply(select ?? SelectedRow?.SupplierId);
    }

    /// <summary>Chooses a filter.</summary>
    [RelayCommand] private void ChooseFilter(AccountFilter filter) => Filter = filter;

    /// <summary>Recounts the chips and re-lists them.</summary>
    private void Apply(int? keep)
    {
        // Counts come from the full snapshot, so the search text and the current filter never
        // change them.
        Chips = new[]
        {
            new AccountFilterChip(AccountFilter.Owed, "Owed", _all.Count(a => a.Balance > 0m)),
            new AccountFilterChip(AccountFilter.All, "All", _all.Count),
            new AccountFilterChip(AccountFilter.Overdue, "Overdue", _all.Count(a => a.Overdue > 0m))
        };

        // Owed needs a balance above zero, so a supplier with a negative balance (one who owes the
        // shop) shows only under All. Overdue needs an overdue amount above zero.
        IEnumerable<SupplierAccount> source = Filter switch
        {
            AccountFilter.Owed => _all.Where(a => a.Balance > 0m),
            AccountFilter.Overdue => _all.Where(a => a.Overdue > 0m),
            _ => _all
        };

        // Trimming means a search of only spaces counts as no search and lists everything under
        // the filter.
        var term = SearchText.Trim();
        if (term.Length > 0)
        {
            // Names match ignoring case under the current culture, and codes match ignoring case
            // ordinally; a hit in either field keeps the supplier.
            source = source.Where(a => a.Name.Contains(term, StringComparison.CurrentCultureIgnoreCase)
                || a.Code.Contains(term, StringComparison.OrdinalIgnoreCase));
        }

        // Overdue first — the list is a to-do list — then by what's owed, then by name.
        Rows = source.OrderByDescending(a => a.Overdue).ThenByDescending(a => a.Balance)
            .ThenBy(a => a.Name, StringComparer.CurrentCulture).Select(a => new AccountRow(a)).ToList();
        // If the kept supplier is filtered out, or keep is null, no row matches and the selection
        // is cleared. For example, searching "tea" while a supplier with no "tea" in the name or
        // code is selected leaves nothing selected.
        SelectedRow = Rows.FirstOrDefault(r => r.SupplierId == keep);

        // These three read Rows, Filter and SearchText, which have no notification of their own
        // for this, so they are refreshed after every rebuild.
        OnPropertyChanged(nameof(IsEmpty)); OnPropertyChanged(nameof(EmptyText)); OnPropertyChanged(nameof(FooterText));
    }

    /// <summary>
    /// Each keystroke re-lists the rows and keeps the selected supplier if it still matches. Apply
    /// never sets SearchText or Filter, so it cannot trigger itself again.
    /// </summary>
    partial void OnSearchTextChanged(string value) => Apply(SelectedRow?.SupplierId);
    /// <summary>
    /// Changing the filter re-lists in the same way. The chip counts stay the same because they
    /// count the whole snapshot.
    /// </summary>
    partial void OnFilterChanged(AccountFilter value) => Apply(SelectedRow?.SupplierId);
}

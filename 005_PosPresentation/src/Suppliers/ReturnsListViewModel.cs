/*
 * Reads all supplier returns from ISupplierReturns into one list and builds everything on screen
 * from it. ReloadAsync replaces that list, then Apply rebuilds the filter chips, the filtered and
 * searched rows and the selection. A change of search text or filter also runs Apply and keeps the
 * selected return by its id. The counts and texts are computed properties, so each step raises
 * their change notices itself.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pos.Core.Suppliers;

namespace Pos.Presentation.Suppliers
{
    /// <summary>
    /// The Supplier Returns list: search, the filter chips and the rows.
    /// </summary>
    public sealed partial class ReturnsListViewModel : ObservableObject
    {
        /// <summary>
        /// A fixed culture, so counts and dates look the same on every till whatever its regional
        /// settings.
        /// </summary>
        private static readonly CultureInfo Display = CultureInfo.GetCultureInfo("en-US");
        private readonly ISupplierReturns _returns;
        /// <summary>
        /// The unfiltered list as last read; rows and chips are always rebuilt from it.
        /// </summary>
        private IReadOnlyList<ReturnListItem> _all;

        [ObservableProperty]
        private IReadOnlyList<ReturnRow> _rows;

        [ObservableProperty]
        private ReturnRow _selectedRow;

        [ObservableProperty]
        private string _searchText;

        [ObservableProperty]
        private ReturnFilter _filter;

        [ObservableProperty]
        private IReadOnlyList<ReturnFilterChip> _chips;

        /// <summary>Left at null unless the last reload failed.</summary>
        [ObservableProperty]
        private string _loadError;

        public ReturnsListViewModel(ISupplierReturns returns)
        {
            _returns = returns;
            _all = [];
            _rows = [];
            _searchText = string.Empty;
            _filter = ReturnFilter.All;
            _chips = [];
        }

        /// <summary>Every return read, whatever the filter and the search term.</summary>
        public int Count => _all.Count;

        public int OpenCount => _all.Count(r => r.IsOpen);

        /// <summary>The count line; open returns are counted only when there are any.</summary>
        public string CountText =>
            (OpenCount > 0 ? OpenCount.ToString("N0", Display) + " open · " : string.Empty) +
            _all.Count.ToString("N0", Display) + " " + (_all.Count == 1 ? "return" : "returns");

        /// <summary>
        /// While a load error is shown the empty message stays hidden, so the error takes its
        /// place.
        /// </summary>
        public bool IsEmpty => Rows.Count == 0 && LoadError is null;

        /// <summary>
        /// Checked in order: no returns at all, then a search with no hits, then the chosen filter,
        /// so a failed search under the Open filter still gets the spelling hint.
        /// </summary>
        public string EmptyText =>
            _all.Count == 0 ? "No returns to suppliers yet. Use New return for expired or damaged goods."
            : SearchText.Trim().Length > 0 ? "No returns match. Check the spelling or choose All."
            : Filter switch
            {
                ReturnFilter.Open => "Nothing is waiting: no goods are held for a supplier.",
                ReturnFilter.Drafts => "No drafts.",
                _ => "No returns.",
            };

        public string FooterText => Rows.Count.ToString("N0", Display) + " " +
            (Rows.Count == 1 ? "return" : "returns") + " · newest first";


        /// <summary>
        /// Reads every return again and selects the given one, or keeps the
        /// current selection. When the given return is hidden by the filter,
        /// the filter is lifted so it can be shown.
        /// </summary>
        public async Task ReloadAsync(long? select = null)
        {
            LoadError = null;
            try
            {
                _all = await _returns.ListAsync();
            }
            catch (OutOfMemoryException) { throw; }
            catch (Exception)
            {
                // On failure the list last read is kept and the code carries on, so the rows still
                // show the earlier returns.
                LoadError = "Returns couldn't be loaded. Check the connection to the store database.";
            }

            OnPropertyChanged(nameof(Count));
            OnPropertyChanged(nameof(OpenCount));
            OnPropertyChanged(nameof(CountText));

            if (select is { } id)
            {
                var found = _all.FirstOrDefault(r => r.Id == id);
                // The filter is lifted only when the return exists and the current filter hides
                // it: under Open, a return that is not open switches to All. Setting Filter runs
                // Apply once through OnFilterChanged before the call below runs it again.
                if (found is not null && Filter != ReturnFilter.All &&
                    (Filter != ReturnFilter.Open || !found.IsOpen) &&
                    (Filter != ReturnFilter.Drafts || found.Status != SupplierReturnStatus.Draft))
                    Filter = ReturnFilter.All;
            }

            Apply(select ?? SelectedRow?.Id);
        }

        [RelayCommand]
        private void ChooseFilter(ReturnFilter filter) => Filter = filter;

        partial void OnSearchTextChanged(string value) => Apply(SelectedRow?.Id);

        partial void OnFilterChanged(ReturnFilter value) => Apply(SelectedRow?.Id);

        private void Apply(long? keep)
        {
            var drafts = _all.Count(r => r.Status == SupplierReturnStatus.Draft);
            var open = _all.Count(r => r.IsOpen);
            // With no open returns and no drafts there is nothing to narrow, so no chips at all;
            // otherwise All comes first with the total, then Open and Drafts only when their
            // counts are above zero. For example 12 returns with 3 open and no drafts give All 12
            // and Open 3.
            Chips = open == 0 && drafts == 0 ? [] :
            [
                new ReturnFilterChip(ReturnFilter.All, "All", _all.Count),
                ..(open > 0 ? new[] { new ReturnFilterChip(ReturnFilter.Open, "Open", open) } : Array.Empty<ReturnFilterChip>()),
                ..(drafts > 0 ? new[] { new ReturnFilterChip(ReturnFilter.Drafts, "Drafts", drafts) } : Array.Empty<ReturnFilterChip>()),
            ];

            IEnumerable<ReturnListItem> shown = Filter switch
            {
                ReturnFilter.Open => _all.Where(r => r.IsOpen),
                ReturnFilter.Drafts => _all.Where(r => r.Status == SupplierReturnStatus.Draft),
                _ => _all,
            };

            // Spaces and a leading # are dropped, so typing #1042 searches for 1042; a blank term
            // keeps every row.
            var term = SearchText.Trim().TrimStart('#');
            if (term.Length > 0)
                shown = shown.Where(r =>
                    (r.ReturnNo?.Contains(term, StringComparison.OrdinalIgnoreCase) ?? false) ||
                    r.SupplierName.Contains(term, StringComparison.CurrentCultureIgnoreCase));

            // AtUtc is marked as UTC before conversion so ToLocalTime shifts it even when it was
            // read with no kind. Rows keep the order of the list as read.
            Rows = shown.Select(r => new ReturnRow(r,
                DateTime.SpecifyKind(r.AtUtc, DateTimeKind.Utc).ToLocalTime()
                    .ToString("d MMM yyyy · h:mm tt", Display))).ToList();
            // A selected return that the filter or search now hides, or an id that is not found,
            // leaves nothing selected.
            SelectedRow = Rows.FirstOrDefault(r => r.Id == keep);
            OnPropertyChanged(nameof(IsEmpty));
            OnPropertyChanged(nameof(EmptyText));
            OnPropertyChanged(nameof(FooterText));
        }
    }
}

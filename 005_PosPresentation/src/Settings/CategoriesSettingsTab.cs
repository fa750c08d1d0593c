/*
 * Wraps a catalog category record as a bindable settings row. Every display member reads from
 * Info, so assigning a new Info also raises change notifications for Name, ProductCount, Tile,
 * CanDelete and ReturnDays. The return-window dropdown shares one static list whose first entry,
 * with null Days, means store default. ReturnDays maps the stored value to its matching entry, or
 * falls back to that first one. Edit state is kept apart from Info.
 */
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Pos.Core.Catalog;
using Pos.Core.Sales;

namespace Pos.Presentation.Settings;

/// <summary>A return window of N days, or Unlimited (null), with its label.</summary>
public sealed record ReturnDaysOption(int? Days, string Label);

/// <summary>
/// One category row: editable name, position flags for reordering, guarded delete.
/// </summary>
public sealed partial class CategoryRow : ObservableObject
{
    /// <summary>Fixed return-window choices: store-default plus the core option set.</summary>
    public static readonly IReadOnlyList<ReturnDaysOption> ReturnOptions = new[]
        { new ReturnDaysOption(null, "Store default") }
      .Concat(ReturnWindows.StoreOptions.Select(o => new ReturnDaysOption(o.Item1, o.Item2))).ToList();

    /// <summary>
    /// Name, ProductCount and Tile refresh only because they are listed on Info's attribute, so a
    /// new forwarding member must be listed there too.
    /// </summary>
    public int Id => Info.Id;
    public string Name => Info.Name;
    public int ProductCount => Info.ProductCount;
    public string? Tile => Info.Tile;

    /// <summary>The return-window options shown in the per-category dropdown.</summary>
    public IReadOnlyList<ReturnDaysOption> ReturnDayOptions => ReturnOptions;

    /// <summary>
    /// The matching dropdown entry for this category's stored window (null for legacy
    /// rows or an unrecognized value both read as Store default).
    /// </summary>
    public ReturnDaysOption ReturnDays => ReturnOptions.FirstOrDefault(o => o.Days == Info.ReturnDays)
                                          ?? ReturnOptions[0];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Name), nameof(ProductCount), nameof(Tile), nameof(CanDelete), nameof(ReturnDays))]
    public partial CategoryInfo Info { get; set; }

    [ObservableProperty] public partial bool IsFirst { get; set; }
    [ObservableProperty] public partial bool IsLast { get; set; }
    [ObservableProperty] public partial bool IsEditing { get; set; }
    [ObservableProperty] public partial string EditName { get; set; }
    [ObservableProperty] public partial string? EditError { get; set; }

    /// <summary>You can only delete a category when no products use it.</summary>
    public bool CanDelete => Info.ProductCount == 0;

    public CategoryRow(CategoryInfo info)
    {
        Info = info;
        EditName = string.Empty;
    }

    /// <summary>
    /// Changing EditName clears EditError, so an error shows only until the name is edited again.
    /// </summary>
    partial void OnEditNameChanged(string value) => EditError = null;
}

/*
 * Wraps one rack's info as a bindable row whose name, count, delete permission and products text
 * all derive from Info, plus inline-edit state.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Pos.Core.Catalog;

namespace Pos.Presentation.Settings;

/// <summary>
/// One display rack + an inline-edit state, with friendly products text.
/// </summary>
public sealed partial class RackRow : ObservableObject
{
    /// <summary>
    /// Replacing Info also raises change notifications for the four derived properties, so bound
    /// views refresh them.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Name), nameof(ProductCount), nameof(CanDelete), nameof(ProductsText))]
    private RackInfo _info;

    [ObservableProperty] private bool _isEditing;
    [ObservableProperty] private string _editName;
    [ObservableProperty] private string? _editError;

    public RackRow(RackInfo info)
    {
        _info = info;
        _editName = string.Empty;
    }

    public int Id => Info.Id;
    public string Name => Info.Name;
    public int ProductCount => Info.ProductCount;

    /// <summary>
    /// N0 adds the current culture's group separators, e.g. 1234 becomes "1,234 products" in an
    /// English culture.
    /// </summary>
    public string ProductsText => Info.ProductCount switch
    {
        0 => "No products",
        1 => "1 product",
        int n => $"{n:N0} products",
    };

    /// <summary>
    /// Deletion is allowed only for an empty rack.
    /// </summary>
    public bool CanDelete => Info.ProductCount == 0;

    /// <summary>
    /// Any change to EditName clears a previous validation error.
    /// </summary>
    partial void OnEditNameChanged(string value)
    {
        EditError = null;
    }
}

/*
 * Holds one item's label print request under an id, together with an observable count of how many
 * of its labels have been confirmed as printed, so bound views update as that count changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Pos.Presentation.Products;

/// <summary>One item's share of a batch print — its print request, and how many of its
/// labels have been confirmed as printed.</summary>
public sealed partial class LabelJobItem : ObservableObject
{
    public LabelJobItem(long id, Pos.Core.Labels.LabelPrintRequest request)
    {
        Id = id;
        Request = request;
    }

    public long Id { get; }

    public Pos.Core.Labels.LabelPrintRequest Request { get; }

    [ObservableProperty]
    private int _confirmedPrinted;
}

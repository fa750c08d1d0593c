/*
 * One stored shelf-label print job: the product and barcode, the printer and label size, how many
 * labels were asked for and how many the printer confirmed, and where the job stands.
 */
using Pos.Core.Catalog;
using Pos.Core.Settings;

namespace Pos.Core.Labels;

public class LabelJob
{
    public long Id { get; set; }
    public int ProductId { get; set; }
    public Product Product { get; set; } = null!;
    public required string Barcode { get; set; }
    public required string Printer { get; set; }
    /// <summary>The <see cref="LabelSize.Id"/> the job prints on.</summary>
    public required string LabelSize { get; set; }
    public int Requested { get; set; }
    public int ConfirmedPrinted { get; set; }
    public LabelJobStatus Status { get; set; }
    public int CounterId { get; set; }
    public Counter Counter { get; set; } = null!;
    public DateTime CreatedAtUtc { get; set; }
}

/*
 * Holds one till counter's settings as a mutable row: its printer and paper choices, its label
 * sticker setup, and the next number to use for each kind of document.
 */
namespace Pos.Core.Settings;

/// <summary>
/// A row of the counters table: its number, name, printers and document sequences.
/// </summary>
public class Counter
{
    public int Id { get; set; }
    public int Number { get; set; } = 1;
    public required string Name { get; set; }
    public string? ReceiptPrinter { get; set; }
    public ReceiptPrintMethod ReceiptPrintMethod { get; set; }
    /// <summary>
    /// Each sequence starts at 1 for a new counter, independently of the others.
    /// </summary>
    public long NextBillSeq { get; set; } = 1;
    public long NextReturnSeq { get; set; } = 1;
    public long NextReceiptSeq { get; set; } = 1;
    public long NextSupplierReturnSeq { get; set; } = 1;
    /// <summary>
    /// Receipt paper width in millimetres, 80 unless set.
    /// </summary>
    public int PaperMm { get; set; } = 80;
    public string? LabelPrinter { get; set; }
    /// <summary>
    /// The chosen sticker format id; null means the first label setup has not been done yet.
    /// </summary>
    public string? LabelSize { get; set; }
    /// <summary>The printer's command language.</summary>
    public LabelLanguage LabelLanguage { get; set; }
    /// <summary>The store name is printed on the label; on by default.</summary>
    public bool LabelShowsStoreName { get; set; } = true;
    /// <summary>The horizontal label print offset in millimetres.</summary>
    public decimal LabelOffsetXMm { get; set; }
    /// <summary>The vertical label print offset in millimetres.</summary>
    public decimal LabelOffsetYMm { get; set; }
}

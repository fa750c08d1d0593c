/*
 * One request to print shelf labels for a product: what goes on the label, the printer and its
 * setup (size, language, offsets) and how many labels.
 */
using Pos.Core.Settings;

namespace Pos.Core.Labels;

public sealed record LabelPrintRequest(
    int ProductId,
    string ProductName,
    string Barcode,
    decimal Price,
    string PrinterName,
    LabelSize Size,
    string? StoreName,
    LabelLanguage Language,
    decimal OffsetXMm,
    decimal OffsetYMm,
    int Count);

/*
 * Carries one counter's label printer choices as a value, defaulting to Tspl with zero offsets.
 */
namespace Pos.Core.Settings;

public sealed record LabelPrinterSettings(
    int CounterId,
    string CounterName,
    string? PrinterName,
    string? SizeId,
    bool ShowStoreName,
    LabelLanguage Language = LabelLanguage.Tspl,
    decimal OffsetXMm = 0,
    decimal OffsetYMm = 0);

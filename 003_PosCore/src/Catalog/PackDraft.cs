/*
 * Carries unparsed pack entry as strings (box and strip counts, three prices), two barcodes and
 * the smallest unit's name, defaulting to Tablet.
 */
namespace Pos.Core.Catalog;
public sealed record PackDraft
{
	public string PerBoxText { get; init; } = string.Empty;
	public string TabletsPerStripText { get; init; } = string.Empty;
	public string BoxPriceText { get; init; } = string.Empty;
	public string StripPriceText { get; init; } = string.Empty;
	public string TabletPriceText { get; init; } = string.Empty;
	public string? BoxBarcode { get; init; }
	public string? StripBarcode { get; init; }
	public string SmallestName { get; init; } = "Tablet";
}

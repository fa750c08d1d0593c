/*
 * Lists the fixed sticker formats and resolves a saved format id to one of them, falling back to
 * the standard 50 × 30 mm format.
 */
namespace Pos.Core.Settings;

/// <summary>
/// One sticker format with its width and height in millimetres. The list of formats is fixed.
/// </summary>
public sealed record LabelSize(string Id, string Label, string Sub, int WidthMm, int HeightMm);

public static class LabelSizes
{
    /// <summary>The format used when no known one is chosen.</summary>
    public const string DefaultId = "50x30";

    /// <summary>
    /// The fallback in Find uses Single, so DefaultId must match exactly one entry here. Matching
    /// is exact and case-sensitive.
    /// </summary>
    public static readonly IReadOnlyList<LabelSize> All =
    [
        new LabelSize("38x25", "38 × 25 mm", "Small · price tags", 38, 25),
        new LabelSize("50x30", "50 × 30 mm", "Standard", 50, 30),
        new LabelSize("58x40", "58 × 40 mm", "Large · clothing tags", 58, 40)
    ];

    /// <summary>
    /// The format with this id; an unknown or blank id gives back the standard one.
    /// </summary>
    public static LabelSize Find(string? id) =>
        All.FirstOrDefault(s => s.Id == id) ?? All.Single(s => s.Id == DefaultId);
}

using Pos.Core.Settings;

namespace Pos.Presentation.Settings;

/// <summary>
/// One line of the receipt preview: what prints on the left and the right, and how it looks.
/// </summary>
/// <param name="Left">The left column text, or the whole line when centered or a barcode.</param>
/// <param name="Right">The right column text; ignored when centered or a barcode.</param>
/// <param name="Centered">True when the line is centered across the paper.</param>
/// <param name="Strong">True for emphasised lines such as the total or a heading.</param>
/// <param name="Muted">True for quieter lines such as the thank-you note or the phone.</param>
/// <param name="Rule">True for a dashed divider across the whole paper.</param>
/// <param name="Title">True for the shop name, which prints in the larger heading size.</param>
/// <param name="Barcode">The printable text of the barcode, or null for ordinary lines.</param>
/// <param name="Logo">The vendor's logo, drawn in the heading column at <see cref="ReceiptLogo.HeightLines"/> text lines; null when the shop has no logo.</param>
public sealed record PreviewLine(
    string Left,
    string Right,
    bool Centered = false,
    bool Strong = false,
    bool Muted = false,
    bool Rule = false,
    bool Title = false,
    string? Barcode = null,
    ReceiptLogo? Logo = null)
{
    /// <summary>True when this row is the invoice barcode rather than text.</summary>
    public bool IsBarcode => Barcode is not null;

    /// <summary>True when this row is the vendor's logo.</summary>
    /// <remarks>
    /// This takes precedence over the shop name: the heading is one cell of the
    /// receipt's table, so only one of the two is drawn in it.
    /// </remarks>
    public bool IsLogo => Logo is not null;

    /// <summary>The logo's width on screen, from its pixel size.</summary>
    /// <remarks>
    /// 0.55 is the width of the proportional heading face across a text line's height
    /// — how the thermal printer itself scales the graphic, so the proof shows the
    /// same proportions.
    /// </remarks>
    public double LogoWidth => (Logo?.Width ?? 0) * 0.55;
}

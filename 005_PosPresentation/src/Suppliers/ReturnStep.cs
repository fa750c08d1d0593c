/*
 * Names the single dialog the supplier Return screen has open, from handing goods over through
 * deciding, rejecting, cancelling or reversing.
 */
namespace Pos.Presentation.Suppliers;

/// <summary>
/// The one open dialog the Return screen is showing, if any, so Escape always
/// has exactly one thing to close.
/// </summary>
public enum ReturnStep
{
    /// <summary>
    /// No dialog is open. As the first member, this is also the enum's default value.
    /// </summary>
    None,

    /// <summary>Confirming the goods are handed over to the supplier.</summary>
    HandOver,

    /// <summary>Choosing what happens to what is left.</summary>
    Decide,

    /// <summary>Ending the return without crediting anything — the supplier refused it.</summary>
    Reject,

    /// <summary>Setting aside a return part-way through.</summary>
    Cancel,

    /// <summary>Undoing a return already recorded.</summary>
    Reverse
}

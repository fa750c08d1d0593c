/*
 * Names the dialog the cashier administration may show. None, the default value, shows nothing.
 */
namespace Pos.Presentation.Settings;

/// <summary>
/// Which dialog Administration is showing, if any. At most one — the cashier
/// deals with one question at a time.
/// </summary>
public enum CashierDialog
{
    None,
    Add,

    /// <summary>A manager changing another cashier's PIN.</summary>
    ChangePin,
}

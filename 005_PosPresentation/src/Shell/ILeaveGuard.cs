/*
 * Lets a module block a sidebar switch or hold it off while it keeps unsaved work.
 */
namespace Pos.Presentation.Shell;

/// <summary>
/// Asked of module content before the shell switches the active module, so a
/// module holding work a sidebar click could lose — a half-edited category — can
/// say so first. <c>CanLeave</c> returns <c>true</c> to let the switch
/// proceed, or <c>false</c> to stay; the guard invokes <c>proceed</c> should the
/// cashier then agree, for guards that confirm asynchronously.
/// </summary>
public interface ILeaveGuard
{
    /// <summary>
    /// The proceed callback lets a guard that first answers false continue the switch later.
    /// </summary>
    bool CanLeave(Action proceed);
}

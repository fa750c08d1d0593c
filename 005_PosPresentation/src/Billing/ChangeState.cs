/*
 * Describes the cash tendered: still waiting, change due, or short.
 */
namespace Pos.Presentation.Billing;

/// <summary>What the cash tendered means for the bill.</summary>
public enum ChangeState
{
    Waiting,
    Change,
    Short,
}

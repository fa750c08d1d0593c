/*
 * Direction of a stock adjustment: incoming or outgoing.
 */
namespace Pos.Core.Inventory;

public enum Direction
{
    In,
    Out,
}

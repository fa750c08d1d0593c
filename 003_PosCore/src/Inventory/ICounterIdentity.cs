/*
 * Gives the counter number this running till works as.
 */
namespace Pos.Core.Inventory;

/// <summary>Which till counter this process works as.</summary>
public interface ICounterIdentity
{
    int CounterId { get; }
}

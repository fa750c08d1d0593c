/*
 * Holds this device's counter id, fixed when constructed, for ICounterIdentity consumers.
 */
using Pos.Core.Inventory;

namespace Pos.Infrastructure.Persistence;

/// <summary>This device's counter, resolved once at startup.</summary>
public sealed class CounterIdentity(int counterId) : ICounterIdentity
{
    public int CounterId { get; } = counterId;
}

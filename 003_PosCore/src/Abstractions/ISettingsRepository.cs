/*
 * Reads the store-wide settings and one counter's settings by id; either result can be null.
 */
using Pos.Core.Settings;

namespace Pos.Core.Abstractions;

public interface ISettingsRepository
{
    Task<StoreSettings?> GetStoreAsync(CancellationToken ct = default);
    Task<Counter?> GetCounterAsync(int id, CancellationToken ct = default);
}

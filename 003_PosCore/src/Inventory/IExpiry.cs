/*
 * Loads the whole expiry report in one call.
 */
namespace Pos.Core.Inventory;

public interface IExpiry
{
    Task<ExpiryReport> LoadAsync(CancellationToken ct = default);
}

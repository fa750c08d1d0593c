/*
 * Loads and saves the stored licence record synchronously.
 */
namespace Pos.Core.Licensing;

/// <summary>Where the enrolled PC's configuration, device secret and last-known policy are kept.</summary>
public interface ILicenceStore
{
    StoredLicence Load();
    void Save(StoredLicence licence);
}

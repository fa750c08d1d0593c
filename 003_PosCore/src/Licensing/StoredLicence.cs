using Pos.Licensing;

namespace Pos.Core.Licensing;

/// <summary>What's kept on the seller's PC after activation: the current licence, the token
/// the server issued for this PC, the owner's e-mail, the last time the PC was seen running
/// (see <see cref="LicenceRules"/>), and the last time the server was asked.</summary>
public sealed record StoredLicence(
    SignedLicence Licence,
    string DeviceToken,
    string OwnerEmail = "",
    DateTime? LastSeenUtc = null,
    DateTime? LastCheckInUtc = null);

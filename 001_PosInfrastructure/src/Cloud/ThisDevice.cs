/*
 * Works out how this computer identifies itself to the cloud: a fingerprint built from Windows'
 * MachineGuid, or the machine name when that can't be read, plus a display name. Both are worked
 * out again on every read, with nothing cached.
 */
namespace Pos.Infrastructure.Cloud;

using System.Runtime.Versioning;
using Microsoft.Win32;
using Pos.Licensing;

/// <summary>
/// This computer's identity: the fingerprint that binds a licence here, and
/// the name a user is shown when deciding which computer to move.
///
/// The fingerprint is <c>sha256(MachineGuid + fixed salt)</c>. MachineGuid is
/// Windows' own install identity: it survives every app update and restart,
/// and disappears only for a new PC or a fresh Windows install (which releases
/// the licence on its own). A changed guid just forces a re-activation.
/// </summary>
public static class ThisDevice
{
    // Mixed in so this device's fingerprint can't be replayed by, or compared
    // against, any other producer of the same digest.
    private const string Salt = "PosDesktop.device.v1";

    /// <summary>The stable fingerprint the cloud licences to. Never shown.</summary>
    public static string Id
    {
        get
        {
            // Off Windows the registry is never touched. On Windows, a missing value or one that
            // isn't a string also gives null through the as-cast.
            var basis = OperatingSystem.IsWindows()
                ? Registry.GetValue(
                    @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography",
                    "MachineGuid", null) as string
                : null;

            // No guid reader on this platform, or a stripped environment:
            // fall back to the machine name so the device is still stable.
            // Still hashed, never sent raw.
            basis ??= Environment.MachineName;

            // When the guid can't be read, Id and Name both come from Environment.MachineName.
            // Only Id goes through DeviceIdentity.Compute.
            return DeviceIdentity.Compute(basis, Salt);
        }
    }

    /// <summary>What's <em>shown</em> to the person — a name, never the
    /// fingerprint, which means nothing to a shop owner.</summary>
    public static string Name => Environment.MachineName;
}

/*
 * Hashes the trimmed, upper-cased machine GUID joined by "|" to the salt, so GUID casing or stray
 * spaces keep the same id while a new salt gives a new one; the id is the first 32 hex characters,
 * that is 16 hash bytes.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Pos.Licensing;

/// <summary>
/// The device id a licence names: a truncated SHA-256 of the
/// machine's MachineGuid and an install salt. Store the salt under the data folder next
/// to the rest of the install's state; it must not be regenerated between runs.
/// </summary>
public static class DeviceIdentity
{
    /// <summary>32 hex characters – short enough to send with a support request.</summary>
    public static string Compute(string machineGuid, string installSalt)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(machineGuid.Trim().ToUpperInvariant() + "|" + installSalt));
        return Convert.ToHexString(bytes)[..32];
    }
}

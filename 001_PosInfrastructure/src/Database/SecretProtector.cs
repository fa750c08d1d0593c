/*
 * Turns the database password into base64 text through Windows Data Protection with LocalMachine
 * scope, and turns that text back into the password.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace Pos.Infrastructure.Database;

/// <summary>Protects the database password with Windows Data Protection, scoped to the machine
/// so any user on this computer can read it.</summary>
[SupportedOSPlatform("windows")]
public static class SecretProtector
{
    /// <summary>
    /// The same bytes are needed to unprotect; if they change, passwords saved earlier can no
    /// longer be read.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("PosDesktop.counter.v1");

    public static string Protect(string secret) => Convert.ToBase64String(
        ProtectedData.Protect(Encoding.UTF8.GetBytes(secret), Entropy, DataProtectionScope.LocalMachine));

    /// <summary>
    /// An empty value returns an empty string without calling Data Protection.
    /// </summary>
    public static string Unprotect(string protectedSecret) => protectedSecret.Length == 0
        ? string.Empty
        : Encoding.UTF8.GetString(
            ProtectedData.Unprotect(Convert.FromBase64String(protectedSecret), Entropy, DataProtectionScope.LocalMachine));
}

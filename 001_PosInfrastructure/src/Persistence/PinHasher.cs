/*
 * Turns a cashier's PIN into the string kept in Cashier.PinHash and checks a typed PIN against it.
 * Hash uses PBKDF2 with SHA-256 over a fresh random salt and writes the algorithm, the iteration
 * count, the salt and the derived key into one text field, "pbkdf2-sha256$iterations$salt$key"
 * with Base64 parts, about 90 characters against the column's 200. Verify reads those parts back,
 * so a later change of iteration count still checks older hashes, and it compares in constant
 * time. A stored string it can't read is a failed check, never an exception.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Pos.Infrastructure.Persistence;

/// <summary>
/// Salted, slow PIN hashes for the cashier table. Only the hash is ever stored.
/// </summary>
public static class PinHasher
{
    private const string Algorithm = "pbkdf2-sha256";

    /// <summary>
    /// Slow enough to make guessing from a stolen database costly, quick enough (tens of
    /// milliseconds) for a sign-in and for tests that seed several cashiers.
    /// </summary>
    private const int Iterations = 100_000;

    private const int SaltBytes = 16;
    private const int KeyBytes = 32;

    /// <summary>
    /// Stored strings asking for more work than this are treated as malformed, so a damaged or
    /// planted row can't stall a sign-in.
    /// </summary>
    private const int MaxIterations = 10_000_000;

    /// <summary>
    /// A new hash of <paramref name="pin"/> with its own random salt, as
    /// "pbkdf2-sha256$100000$salt$key" (Base64 parts). Hashing the same PIN twice gives different
    /// strings.
    /// </summary>
    public static string Hash(string pin)
    {
        ArgumentNullException.ThrowIfNull(pin);
        var salt = RandomNumberGenerator.GetBytes(SaltBytes);
        var key = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(pin), salt, Iterations, HashAlgorithmName.SHA256, KeyBytes);
        return string.Join('$',
            Algorithm,
            Iterations.ToString(CultureInfo.InvariantCulture),
            Convert.ToBase64String(salt),
            Convert.ToBase64String(key));
    }

    /// <summary>
    /// True when <paramref name="pin"/> matches the stored <paramref name="hash"/>. False for a
    /// wrong PIN and for a null, empty or malformed stored string.
    /// </summary>
    public static bool Verify(string? pin, string? hash)
    {
        if (pin is null || string.IsNullOrEmpty(hash))
        {
            return false;
        }

        var parts = hash.Split('$');
        if (parts.Length != 4 || parts[0] != Algorithm)
        {
            return false;
        }

        // Digits only: no sign, spaces or separators slip through.
        if (!int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var iterations)
            || iterations is < 1 or > MaxIterations)
        {
            return false;
        }

        var salt = FromBase64(parts[2]);
        var expected = FromBase64(parts[3]);
        if (salt is not { Length: > 0 } || expected is not { Length: > 0 })
        {
            return false;
        }

        var actual = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(pin), salt, iterations, HashAlgorithmName.SHA256, expected.Length);
        return CryptographicOperations.FixedTimeEquals(actual, expected);
    }

    /// <summary>The decoded bytes, or null when the text isn't valid Base64.</summary>
    private static byte[]? FromBase64(string text)
    {
        var buffer = new byte[(text.Length * 3 / 4) + 3];
        return Convert.TryFromBase64String(text, buffer, out var written) ? buffer[..written] : null;
    }
}

/*
 * Keeps this device's licence as indented JSON, written identically to licence.json and to a
 * .copy.json mirror. Save protects the token with SecretProtector and writes each copy through a
 * temp file. Load tries the primary, then the mirror, and unprotects the token on the way back.
 * Both go through the private FileFormat record.
 */
namespace Pos.Infrastructure.Cloud;

using System.Text;
using System.Text.Json;
using Database;
using Pos.Core.Licensing;
using Pos.Licensing;

/// <summary>
/// This device's licence, as JSON on disk.
///
/// Two copies, so a licence can outlive one bad file. The signature alone
/// decides validity, so either copy is enough; a copy that fails to read
/// simply loses to the other one. If both fail, we hand back a blank
/// <see cref="StoredLicence"/> with an empty token, so LicenceGate reports
/// "activate this computer" rather than crashing at startup.
///
/// The device token is DPAPI-protected — it's proof the client knows the cloud;
/// the signed licence itself is not secret.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class FileLicenceStore(string? path = null) : ILicenceStore
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };

    /// <summary>
    /// BackupPath follows whatever Path is. For example, C:\data\licence.json gives
    /// C:\data\licence.copy.json.
    /// </summary>
    public string Path { get; } =
        path ?? System.IO.Path.Combine(CounterConfigStore.AppFolder, "licence.json");

    public string BackupPath => System.IO.Path.ChangeExtension(Path, ".copy.json");

    public StoredLicence? Load()
    {
        // Null comes back only when the primary is absent, even if the mirror exists. With a
        // primary present, the mirror is read only if the primary won't read.
        if (!File.Exists(Path)) return null;

        // Primary, then the mirror. A copy that won't read is worth none at
        // all, and the signature — not the file — is what decides validity.
        return Read(Path) ?? Read(BackupPath) ?? new StoredLicence(
            new SignedLicence(string.Empty, string.Empty), string.Empty);
    }

    public void Save(StoredLicence licence)
    {
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
        var file = new FileFormat(licence.Licence,
            SecretProtector.Protect(licence.DeviceToken), licence.OwnerEmail,
            licence.LastSeenUtc, licence.LastCheckInUtc);

        // The data is serialized once, so both copies get the same bytes.
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(file, Json));

        // Each copy is fully on disk before the next is touched, and the
        // primary first: a crash between the two leaves a whole licence,
        // never half of one.
        WriteDurably(Path, bytes);
        WriteDurably(BackupPath, bytes);
    }

    private static StoredLicence? Read(string file)
    {
        try
        {
            if (!File.Exists(file)) return null;

            var json = File.ReadAllText(file);
            var data = JsonSerializer.Deserialize<FileFormat>(json, Json);

            // A file missing the payload, signature or token counts as unreadable, so Load moves
            // on to the other copy. A missing email becomes an empty string.
            return data?.Licence?.Payload is null || data.Licence.Signature is null
                || data.ProtectedToken is null
                ? null
                : new StoredLicence(
                    data.Licence,
                    SecretProtector.Unprotect(data.ProtectedToken),
                    data.OwnerEmail ?? string.Empty,
                    data.LastSeenUtc,
                    data.LastCheckInUtc);
        }
        catch (Exception caught) when (
            caught is JsonException or IOException or UnauthorizedAccessException
                or System.Security.Cryptography.CryptographicException
                or FormatException or ArgumentException)
        {
            // Any of these exceptions makes only this copy count as missing.
            return null;
        }
    }

    private static void WriteDurably(string file, byte[] bytes)
    {
        // The data is written to a .tmp beside the target and then moved over it, so a reader sees
        // either the old file or the whole new one.
        var temp = file + ".tmp";

        using (var stream = new FileStream(
            temp, FileMode.Create, FileAccess.Write, FileShare.None, 4096,
            FileOptions.WriteThrough))
        {
            stream.Write(bytes);
            // WriteThrough plus a flush to disk puts the bytes on disk before the move, so the
            // move never exposes a file whose bytes haven't been written.
            stream.Flush(flushToDisk: true);
        }

        File.Move(temp, file, overwrite: true);
    }

    /// <summary>
    /// The token is held as base64 of its DPAPI ciphertext — readable under
    /// "sign in as the same Windows user", dead on any other account or machine.
    /// </summary>
    private sealed record FileFormat(
        SignedLicence? Licence,
        string? ProtectedToken,
        string? OwnerEmail,
        DateTime? LastSeenUtc,
        DateTime? LastCheckInUtc);
}

/*
 * Issues and checks licences with an ECDSA key and SHA-256. The signer serializes a payload once,
 * signs those exact UTF-8 bytes and ships them base64-encoded. The verifier therefore checks the
 * signature on the decoded bytes before it parses anything, and both sides must use the same JSON
 * options. CreateKeyPair gives the private PEM to the signer and the public PEM to the verifier.
 */
using System;
using System.Security.Cryptography;
using System.Text.Json;

namespace Pos.Licensing;

/// <summary>
/// Signs licence payloads with the seller's ECDSA P-256 key (licensing.md section 3).
/// Only the install-time tool or the website issues licences; no shop keeps the key.
/// </summary>
public sealed class LicenceSigner : IDisposable
{
    private readonly ECDsa _key;

    public LicenceSigner(string privateKeyPem) => _key = Load(privateKeyPem);

    private static ECDsa Load(string pem)
    {
        var key = ECDsa.Create();
        key.ImportFromPem(pem.AsSpan());
        return key;
    }

    public SignedLicence Sign(LicencePayload payload)
    {
        // The signature covers these bytes, not a later re-serialization, so they are carried
        // unchanged in Payload.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(payload, SignedLicence.Json);
        var signature = _key.SignData(bytes, HashAlgorithmName.SHA256);
        return new SignedLicence(Convert.ToBase64String(bytes), Convert.ToBase64String(signature));
    }

    /// <summary>A fresh P-256 keypair, PEM-encoded: (private, public).</summary>
    public static (string PrivatePem, string PublicPem) CreateKeyPair()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return (key.ExportPkcs8PrivateKeyPem(), key.ExportSubjectPublicKeyInfoPem());
    }

    public void Dispose() => _key.Dispose();
}

/// <summary>
/// Verifies licences against the public key the app carries. No network and no clock:
/// a signature that fails, or a payload that will not parse, gives no payload.
/// </summary>
public sealed class LicenceVerifier
{
    private readonly string _publicKeyPem;

    public LicenceVerifier(string publicKeyPem) => _publicKeyPem = publicKeyPem;

    /// <returns>The payload when the signature verifies; otherwise null.</returns>
    public LicencePayload? Verify(SignedLicence? licence)
    {
        if (licence is null) return null;
        try
        {
            var bytes = Convert.FromBase64String(licence.Payload);
            var signature = Convert.FromBase64String(licence.Signature);
            // A fresh key is imported and disposed on every call, so a bad public-key PEM shows up
            // as no payload through the catch and not at construction.
            using var key = ECDsa.Create();
            key.ImportFromPem(_publicKeyPem.AsSpan());
            if (!key.VerifyData(bytes, signature, HashAlgorithmName.SHA256)) return null;
            return JsonSerializer.Deserialize<LicencePayload>(bytes, SignedLicence.Json);
        }
        catch (Exception error) when (error is FormatException or JsonException
                                              or CryptographicException or ArgumentException)
        {
            return null;
        }
    }
}

/*
 * Unit tests of licence signing, verification and evaluation at one fixed UTC instant. Payload
 * builds a subscription with one feature and a two-counter limit, varying only validity,
 * paid-until and device. The evaluation test walks one case per status, checking status, write
 * access, features and banner text.
 */
using Pos.Licensing;
using Xunit;

namespace Pos.Tests.Licensing;

public class LicenceRulesTests
{
    /// <summary>
    /// A fixed instant keeps every day offset in the cases deterministic.
    /// </summary>
    private static readonly DateTime Now = new(2026, 12, 1, 12, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Issued one day before Now, on device PC1 unless told otherwise.
    /// </summary>
    private static LicencePayload Payload(DateTime? validUntil, DateTime? paidUntil = null, string device = "PC1") => new()
    {
        LicenceId = Guid.NewGuid(), ShopId = Guid.NewGuid(), ShopName = "Corner Shop", DeviceId = device,
        Type = LicenceType.Subscription, PlanCode = "basic", PlanName = "Basic", Features = [Features.Labels],
        Limits = new Dictionary<string, int> { [Limits.Counters] = 2 }, IssuedAtUtc = Now.AddDays(-1),
        ValidUntilUtc = validUntil, PaidUntilUtc = paidUntil, Enabled = true,
    };

    [Fact]
    public void Signed_payload_verifies_and_tampered_one_does_not()
    {
        var (privatePem, publicPem) = LicenceSigner.CreateKeyPair();
        using var signer = new LicenceSigner(privatePem);
        var signed = signer.Sign(Payload(Now.AddDays(30)));
        var verifier = new LicenceVerifier(publicPem);

        var payload = verifier.Verify(SignedLicence.FromJson(signed.ToJson()));
        Assert.NotNull(payload);
        Assert.Equal("Corner Shop", payload!.ShopName);
        Assert.True(payload.Has(Features.Labels));
        Assert.Equal(2, payload.Limit(Limits.Counters));

        var bytes = Convert.FromBase64String(signed.Payload);
        // Flipping one bit of the decoded payload must make verification return null.
        bytes[10] ^= 1;
        Assert.Null(verifier.Verify(signed with { Payload = Convert.ToBase64String(bytes) }));
        // The untouched licence is also rejected under another key pair's public key.
        Assert.Null(new LicenceVerifier(LicenceSigner.CreateKeyPair().PublicPem).Verify(signed));
    }

    [Fact]
    public void Evaluate_covers_each_branch()
    {
        // No payload gives the shared Unlicensed instance, checked by reference.
        Assert.Same(LicenceState.Unlicensed, LicenceRules.Evaluate(null, false, "PC1", Now, null, null));

        // The device is given as "pc1" against "PC1", and the result is still Active.
        var active = LicenceRules.Evaluate(Payload(Now.AddDays(6)), true, "pc1", Now, null, Now);
        Assert.Equal(LicenceStatus.Active, active.Status);
        Assert.True(active.CanWrite);
        Assert.True(active.Has(Features.Labels));

        // Paid only two days ahead: Warning, yet still writable.
        var ending = LicenceRules.Evaluate(Payload(Now.AddDays(6), Now.AddDays(2)), true, "PC1", Now, null, Now);
        Assert.Equal(LicenceStatus.Warning, ending.Status);
        Assert.True(ending.CanWrite);

        // Validity ends in three days and the last argument is four days back, giving Warning with
        // a "within 3 days" banner.
        var offline = LicenceRules.Evaluate(Payload(Now.AddDays(3)), true, "PC1", Now, null, Now.AddDays(-4));
        Assert.Equal(LicenceStatus.Warning, offline.Status);
        Assert.Contains("within 3 days", offline.Banner);

        // Both dates a day past: ReadOnly, no writes, and the Labels feature is withheld.
        var after = LicenceRules.Evaluate(Payload(Now.AddDays(-1), Now.AddDays(-1)), true, "PC1", Now, null, Now);
        Assert.Equal(LicenceStatus.ReadOnly, after.Status);
        Assert.False(after.CanWrite);
        Assert.False(after.Has(Features.Labels));

        // The same licence evaluated on PC2 is ReadOnly with an "another PC" banner.
        var moved = LicenceRules.Evaluate(Payload(Now.AddDays(6)), true, "PC2", Now, null, Now);
        Assert.Equal(LicenceStatus.ReadOnly, moved.Status);
        Assert.Contains("another PC", moved.Banner);

        // A recorded time two days after Now makes an otherwise active licence ReadOnly.
        var woundBack = LicenceRules.Evaluate(Payload(Now.AddDays(6)), true, "PC1", Now, Now.AddDays(2), Now);
        Assert.Equal(LicenceStatus.ReadOnly, woundBack.Status);
    }

    [Fact]
    public void Business_type_falls_back_to_general()
    {
        // "Pharmacy" matches "pharmacy" despite case; an unknown name or null falls back to
        // general.
        Assert.Equal("pharmacy", BusinessTypes.Find("Pharmacy").Code);
        Assert.Equal("general", BusinessTypes.Find("bakery").Code);
        Assert.Equal("general", BusinessTypes.Find(null).Code);
        Assert.NotEmpty(BusinessTypes.Find("clothing").Categories);
    }
}

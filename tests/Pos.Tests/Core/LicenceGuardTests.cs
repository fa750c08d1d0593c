/*
 * Runs LicenceGuard against three in-memory fakes: a store that keeps the last saved
 * StoredLicence, a clock the tests set directly, and a cloud client whose only working call
 * returns a preset renewal result. All guards in one test share these fakes. A second Guard()
 * therefore reads back what an earlier guard saved, which stands for a restart. Licences are
 * signed with a key pair made once for the class unless another private key is passed, so tests
 * can check how licences from a foreign key are treated at load and at renewal. The tests move the
 * clock to cross the one-hour last-seen threshold and the end of the licence.
 */
using Pos.Core.Abstractions;
using Pos.Core.Licensing;
using Pos.Licensing;
using Xunit;

namespace Pos.Tests.Core;

public class LicenceGuardTests
{
    /// <summary>
    /// The offset is +5 hours, and assertions compare saved times with Start.UtcDateTime, so the
    /// guard is expected to store UTC.
    /// </summary>
    private static readonly DateTimeOffset Start = new(2026, 12, 1, 9, 0, 0, TimeSpan.FromHours(5));
    /// <summary>
    /// Guard() verifies with Keys.PublicPem, so only licences signed with Keys.PrivatePem pass.
    /// </summary>
    private static readonly (string PrivatePem, string PublicPem) Keys = LicenceSigner.CreateKeyPair();

    /// <summary>
    /// xUnit builds a new instance for each test, so these fakes start fresh per test but are
    /// shared by every guard made within that test.
    /// </summary>
    private readonly MemoryStore _store = new();
    private readonly FakeClock _clock = new() { Now = Start };
    private readonly FakeCloud _cloud = new();

    /// <summary>
    /// The signed licence is for device "PC1", has the labels feature and a counter limit of 2, was
    /// issued a day before Start, and is valid and paid until validUntil; an empty privatePem
    /// selects the shared key.
    /// </summary>
    private static SignedLicence Licence(DateTimeOffset validUntil, string privatePem = "")
    {
        // The signer is disposed once Sign has returned.
        using var signer = new LicenceSigner(privatePem.Length > 0 ? privatePem : Keys.PrivatePem);
        return signer.Sign(new LicencePayload
        {
            LicenceId = Guid.NewGuid(), ShopId = Guid.NewGuid(), ShopName = "Corner Shop", DeviceId = "PC1",
            Type = LicenceType.Subscription, PlanCode = "basic", PlanName = "Basic", Features = [Features.Labels],
            Limits = new Dictionary<string, int> { [Limits.Counters] = 2 }, IssuedAtUtc = Start.UtcDateTime.AddDays(-1),
            ValidUntilUtc = validUntil.UtcDateTime, PaidUntilUtc = validUntil.UtcDateTime, Enabled = true,
        });
    }

    /// <summary>
    /// The device id "PC1" matches the DeviceId in every licence built by Licence().
    /// </summary>
    private LicenceGuard Guard() => new(_store, _cloud, new LicenceVerifier(Keys.PublicPem), _clock, "PC1", "1.0");

    /// <summary>
    /// The licence runs 30 days from Start; the email is padded and mixed-case so tests can see it
    /// stored trimmed and lower-cased.
    /// </summary>
    private LicenceGuard Activated()
    {
        var guard = Guard();
        guard.Activate(new ActivateResponse(Licence(Start.AddDays(30)), "token-1", "Owner", "Corner Shop", false), "  Owner@Shop.PK ");
        return guard;
    }

    [Fact]
    public void Unlicensed_pc_becomes_active_on_activation()
    {
        var guard = Guard();
        var changes = 0;
        guard.Changed += (_, _) => changes++;

        // Assert.Same expects the unlicensed state to be one shared instance, not just an equal
        // value.
        Assert.Same(LicenceState.Unlicensed, guard.State);
        Assert.False(guard.IsLicensed || guard.CanWrite || guard.Has(Features.Labels));

        guard.Activate(new ActivateResponse(Licence(Start.AddDays(30)), "token-1", "Owner", "Corner Shop", false), "  Owner@Shop.PK ");

        Assert.Equal(LicenceStatus.Active, guard.State.Status);
        Assert.True(guard.IsLicensed && guard.CanWrite && guard.Has(Features.Labels));
        // The value comes from the licence's Limits dictionary, where counters are set to 2.
        Assert.Equal(2, guard.Limit(Limits.Counters));
        // One activation raises Changed exactly once.
        Assert.Equal(1, changes);
        Assert.Equal(("token-1", "owner@shop.pk", Start.UtcDateTime, Start.UtcDateTime),
            (_store.Saved!.DeviceToken, _store.Saved.OwnerEmail, _store.Saved.LastSeenUtc, _store.Saved.LastCheckInUtc));
        Assert.Equal(LicenceStatus.Active, Guard().State.Status); // read back at the next start
    }

    [Fact]
    public void Licence_from_another_key_is_dropped_at_start_but_the_owner_email_kept()
    {
        // The stored licence is signed by a freshly made key pair that Guard()'s verifier does not
        // know.
        _store.Saved = new StoredLicence(Licence(Start.AddDays(30), LicenceSigner.CreateKeyPair().PrivatePem), "token-1", "owner@shop.pk");

        var guard = Guard();

        // Failing verification at load gives the shared Unlicensed state and drops the device
        // token, while the stored owner email survives.
        Assert.Same(LicenceState.Unlicensed, guard.State);
        Assert.Equal(("owner@shop.pk", (string?)null), (guard.OwnerEmail, guard.DeviceToken));
    }

    [Fact]
    public async Task Refused_device_leaves_a_licence_that_no_longer_verifies_read_only_but_licensed()
    {
        var guard = Activated();
        // The cloud reports an unknown device, which the guard treats as a refusal rather than as
        // being offline.
        _cloud.Renewal = CloudResult<RenewResponse>.Fail("This PC isn't known.", "unknown_device");

        var result = await guard.RenewAsync();

        Assert.False(result.IsOk);
        Assert.Equal(LicenceStatus.ReadOnly, guard.State.Status);
        Assert.True(guard.IsLicensed);
        Assert.False(guard.CanWrite);
        Assert.Contains("isn't valid any more", guard.State.Banner);
        // After the refusal the stored licence payload is blanked to an empty string, while the
        // device token stays.
        Assert.Equal((string.Empty, "token-1"), (_store.Saved!.Licence.Payload, _store.Saved.DeviceToken));

        // Loading the blanked licence yields ReadOnly and still licensed. A licence from a foreign
        // key instead loads as Unlicensed.
        var restarted = Guard();
        Assert.Equal((LicenceStatus.ReadOnly, true, "owner@shop.pk"), (restarted.State.Status, restarted.IsLicensed, restarted.OwnerEmail));
    }

    [Fact]
    public void Refresh_saves_last_seen_at_most_hourly_and_turns_read_only_once_the_licence_ends()
    {
        var guard = Activated();
        var changes = 0;
        guard.Changed += (_, _) => changes++;

        // 59 minutes is under an hour, so Refresh leaves the saved last-seen at Start.
        _clock.Now = Start.AddMinutes(59);
        guard.Refresh();
        Assert.Equal(Start.UtcDateTime, _store.Saved!.LastSeenUtc);
        Assert.True(guard.CanWrite);

        changes = 0;
        // Day 31 is past the 30-day licence. Refresh saves the new last-seen and moves to
        // ReadOnly, raising Changed once.
        _clock.Now = Start.AddDays(31);
        guard.Refresh();
        Assert.Equal(_clock.Now.UtcDateTime, _store.Saved.LastSeenUtc);
        Assert.Equal(LicenceStatus.ReadOnly, guard.State.Status);
        Assert.True(guard.IsLicensed);
        // In ReadOnly, features are withheld even though IsLicensed stays true.
        Assert.False(guard.Has(Features.Labels));
        Assert.Equal(1, changes);
    }

    [Fact]
    public async Task Renewal_replaces_the_licence_only_when_it_verifies()
    {
        var guard = Activated();
        // Moving past the end of the licence puts the guard in ReadOnly before the renewals are
        // tried.
        _clock.Now = Start.AddDays(31);
        guard.Refresh();

        // A renewal signed with a foreign key is not taken, so the state stays ReadOnly.
        _cloud.Renewal = CloudResult<RenewResponse>.Ok(new RenewResponse(Licence(Start.AddDays(90), LicenceSigner.CreateKeyPair().PrivatePem)));
        await guard.RenewAsync();
        Assert.Equal(LicenceStatus.ReadOnly, guard.State.Status);

        // With no connection the result reports Offline and the state is left alone.
        _cloud.Renewal = CloudResult<RenewResponse>.NoConnection();
        Assert.True((await guard.RenewAsync()).Offline);
        Assert.Equal(LicenceStatus.ReadOnly, guard.State.Status);

        // A correctly signed renewal to Start + 90 days restores Active and records the check-in
        // at the clock's current time.
        _cloud.Renewal = CloudResult<RenewResponse>.Ok(new RenewResponse(Licence(Start.AddDays(90))));
        await guard.RenewAsync();
        Assert.Equal(LicenceStatus.Active, guard.State.Status);
        Assert.Equal(_clock.Now.UtcDateTime, guard.LastCheckInUtc);
    }

    /// <summary>
    /// Only the latest save is kept; Load returns it as is, so before any save it returns null.
    /// </summary>
    private sealed class MemoryStore : ILicenceStore
    {
        public StoredLicence? Saved { get; set; }
        public StoredLicence Load() => Saved!;
        public void Save(StoredLicence licence) => Saved = licence;
    }

    /// <summary>
    /// Tests move time by assigning Now.
    /// </summary>
    private sealed class FakeClock : IClock
    {
        public DateTimeOffset Now { get; set; }
    }

    /// <summary>
    /// RenewAsync ignores its arguments and returns Renewal, so each test sets the response before
    /// renewing; every other member throws NotSupportedException, which fails any test whose path
    /// reaches it.
    /// </summary>
    private sealed class FakeCloud : ICloudClient
    {
        /// <summary>
        /// Renewals report no connection until a test sets another result.
        /// </summary>
        public CloudResult<RenewResponse> Renewal { get; set; } = CloudResult<RenewResponse>.NoConnection();

        public Task<CloudResult<RenewResponse>> RenewAsync(string deviceId, string deviceToken, RenewRequest request, CancellationToken ct = default) =>
            Task.FromResult(Renewal);

        public Task<CloudResult<bool>> RegisterAsync(RegisterRequest request, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<CloudResult<bool>> VerifyEmailAsync(VerifyEmailRequest request, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<CloudResult<bool>> ResendCodeAsync(string email, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<CloudResult<bool>> ForgotPasswordAsync(string email, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<CloudResult<bool>> ResetPasswordAsync(ResetPasswordRequest request, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<CloudResult<ActivateResponse>> ActivateAsync(ActivateRequest request, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<CloudResult<SyncBatchResponse>> SyncBatchAsync(string deviceId, string deviceToken, SyncBatchRequest request, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<CloudResult<SnapshotPage>> SnapshotAsync(string deviceId, string deviceToken, long after, CancellationToken ct = default) => throw new NotSupportedException();
    }
}

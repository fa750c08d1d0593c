/*
 * Turns a licence payload, its signature result and the host's stored timestamps into a
 * LicenceState for the POS. Evaluate runs its checks in a fixed order and returns at the first one
 * that applies: signature, device, enabled flag, licences with no end date, clock wind-back,
 * expiry, then the paid-period and offline warnings. All times are passed in as UTC by the caller,
 * and the constants at the top set the warning and tolerance windows.
 */
namespace Pos.Licensing;

/// <summary>
/// Pure licence decision logic. No I/O, no clock — callers pass "now" in UTC.
/// </summary>
public static class LicenceRules
{
    /// <summary>How long the PC can go without connecting before sales stop.</summary>
    public const int OfflineDays = 7;

    /// <summary>How long before the offline window closes the app starts warning.</summary>
    public const int WarnAfterOfflineDays = OfflineDays - 3;

    /// <summary>
    /// Number of days before PaidUntilUtc at which Evaluate starts returning Warning instead of
    /// Active.
    /// </summary>
    public const int WarnDaysLeft = 3;

    /// <summary>
    /// Large enough to ignore the drift old clock chips are known for (a day
    /// or two out), small enough to still catch a deliberate clock wind-back.
    /// </summary>
    public static readonly TimeSpan ClockTolerance = TimeSpan.FromHours(24);

    public static LicenceState Evaluate(
        LicencePayload? licence,
        bool signatureValid,
        string deviceId,
        DateTime nowUtc,
        DateTime? lastSeenUtc,
        DateTime? lastCheckInUtc)
    {
        // Only a missing payload with a failed signature counts as Unlicensed. A missing payload
        // reported as validly signed falls through to the ReadOnly branch below.
        if (licence is null && !signatureValid)
        {
            return LicenceState.Unlicensed;
        }
        var contact = Contact(licence);
        if (!signatureValid || licence is null)
        {
            return new LicenceState(LicenceStatus.ReadOnly, null,
                $"This PC's licence can't be checked. Connect to the internet to renew it, or {contact}.");
        }
        // Device IDs are compared case-insensitively, so an ID that differs only in letter case
        // still counts as this PC.
        if (!string.Equals(licence.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase))
        {
            return new LicenceState(LicenceStatus.ReadOnly, licence,
                $"This licence belongs to another PC. Sign in again with the owner's email to activate this one, or {contact}.");
        }
        if (!licence.Enabled)
        {
            return new LicenceState(LicenceStatus.ReadOnly, licence,
                $"Subscription expired. You can still view your records, but not make sales. Please {contact}.");
        }
        if (licence.ValidUntilUtc is null)
        {
            // A licence with no ValidUntilUtc stays Active and skips the clock, expiry and offline
            // checks below.
            return new LicenceState(LicenceStatus.Active, licence, null);
        }

        // Clock-wind-back guard: a client clock can be pushed backwards to make an
        // expired licence "live" again. `lastSeenUtc` is the high-water mark the host
        // persists locally — trust the computer's clock unless it's earlier than that.
        if (lastSeenUtc is { } seen && nowUtc < seen - ClockTolerance)
        {
            // With lastSeenUtc at hour 100, a clock reading hour 75 is refused, while hour 77
            // passes. A null lastSeenUtc skips this check.
            return new LicenceState(LicenceStatus.ReadOnly, licence,
                "This PC's date and time look wrong (earlier than before). Correct the clock and connect to the internet to continue.");
        }

        var validUntil = licence.ValidUntilUtc.Value;
        if (nowUtc >= validUntil)
        {
            // ValidUntilUtc has passed here. If PaidUntilUtc has also passed, the message reports
            // the trial or subscription ending. If PaidUntilUtc is missing or still ahead, the
            // lapse is reported as the offline window running out.
            var trial = licence.PaidUntilUtc is { } paidUntil && nowUtc >= paidUntil;
            return new LicenceState(LicenceStatus.ReadOnly, licence, trial
                ? licence.Type == LicenceType.Trial
                    ? $"Your free trial has ended. You can still view your records, but not make sales. Please {contact}."
                    : $"Subscription expired. You can still view your records, but not make sales. Please {contact}."
                : $"This PC hasn't connected to the internet for {OfflineDays} days. Connect it to continue making sales.");
        }

        var activeUntil = licence.PaidUntilUtc ?? licence.ValidUntilUtc.Value;
        var secondsLeft = activeUntil - nowUtc;
        // Only licences with a PaidUntilUtc get this warning, for example 2.5 days before it ends.
        // The date is converted to local time for display.
        if (licence.PaidUntilUtc is { } paid && secondsLeft <= TimeSpan.FromDays(WarnDaysLeft))
        {
            var message = licence.Type == LicenceType.Trial
                ? "Your free trial ends"
                : "Your subscription ends";
            return new LicenceState(LicenceStatus.Warning, licence,
                $"{message} on {paid.ToLocalTime().ToString("d MMM", Display)}. Please {contact}.");
        }
        // Offline window runs from the last server check-in, not from when the
        // signed payload was issued — otherwise staying online forever would
        // still appear to consume it. Fall back to IssuedAtUtc for licences
        // activated before this started being tracked.
        var lastCheckIn = lastCheckInUtc ?? licence.IssuedAtUtc;
        // With WarnAfterOfflineDays at 4, a last check-in 4 or more days ago gives a Warning.
        if (nowUtc - lastCheckIn >= TimeSpan.FromDays(WarnAfterOfflineDays))
        {
            // Days left count down to ValidUntilUtc, rounded up and never below 1, so 2.3 days
            // shows 3 and 0.2 days shows 1.
            var daysLeft = Math.Max(1, (int)Math.Ceiling((licence.ValidUntilUtc.Value - nowUtc).TotalDays));
            return new LicenceState(LicenceStatus.Warning, licence,
                $"Connect this PC to the internet within {daysLeft} {(daysLeft == 1 ? "day" : "days")}, or sales will stop until it connects.");
        }
        return new LicenceState(LicenceStatus.Active, licence, null);
    }

    /// <summary>Appended to read-only/warning messages. Names the vendor when the payload says who it is.</summary>
    private static string Contact(LicencePayload? licence) =>
        string.IsNullOrEmpty(licence?.SupportContact) ? "contact us" : $"contact us ({licence.SupportContact})";

    /// <summary>
    /// Invariant culture keeps the month abbreviation in the warning date the same whatever the
    /// PC's regional settings are.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Display =
        System.Globalization.CultureInfo.InvariantCulture;
}

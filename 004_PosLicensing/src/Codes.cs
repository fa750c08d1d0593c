/*
 * Declares the licence type and status enums used by the licence checks, and the string codes the
 * account service returns to the sign-up and portal screens.
 */
using System.Text.Json.Serialization;

namespace Pos.Licensing;

/// <summary>
/// Licence types are read and written in JSON by name, for example "Trial", rather than by number.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<LicenceType>))]
public enum LicenceType { Trial, Subscription, LumpSum, Cloud }

/// <summary>
/// Evaluate returns Unlicensed only when there is no payload and no valid signature. ReadOnly still
/// allows viewing records but not making sales.
/// </summary>
public enum LicenceStatus { Unlicensed, Active, Warning, ReadOnly }

/// <summary>Stable error codes returned by the licensing API, for the sign-up and portal screens.</summary>
public static class ApiErrorCodes
{
    /// <summary>
    /// These values are the codes exactly as the service sends them, so changing the text of one
    /// means it no longer matches what the service returns.
    /// </summary>
    public const string Validation = "validation";
    public const string EmailTaken = "email_taken";
    public const string NotVerified = "not_verified";
    public const string BadCode = "bad_code";
    public const string BadCredentials = "bad_credentials";
    public const string TooMany = "too_many";

    /// <summary>The account has been disabled — licence kept, but the portal won't sign in and new licences are no longer issued.</summary>
    public const string Disabled = "disabled";

    /// <summary>The account already has its included number of POS computers; buying more needs the billing change, not just an activation retry.</summary>
    public const string DeviceLimit = "device_limit";

    /// <summary>The PC has no active supply under this account — deactivated earlier, so it is activated through sign-in again, which counts against the included allowance.</summary>
    public const string UnknownDevice = "unknown_device";

    /// <summary>Requested PC count is above what this shop type can have — the setup is retailer/wholesaler only.</summary>
    public const string NotIncluded = "not_included";
}

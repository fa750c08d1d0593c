/*
 * Immutable positional records with value equality carry each exchange; trailing parameters
 * defaulting to null mark optional fields.
 */
using System.Collections.Generic;

namespace Pos.Licensing;

/// <summary>Email verification request.</summary>
public sealed record VerifyEmailRequest(string Email, string Code);

/// <summary>Shared shape for any "we just need the email" request.</summary>
public sealed record EmailRequest(string Email);

/// <summary>Reset-password request carrying the reset code and the new password.</summary>
public sealed record ResetPasswordRequest(string Email, string Code, string NewPassword);

// ── Licensing API request/response DTOs ──────────────────────────────────────

/// <summary>Email, password and per-device fingerprint. <see cref="MoveCode"/> is optional
/// and defaults to null.</summary>
public sealed record ActivateRequest(
    string  Email,
    string  Password,
    string  DeviceId,
    string  DeviceName,
    string  AppVersion,
    string? MoveCode = null);

/// <summary>Requests a one-time move code for the account.</summary>
public sealed record MoveCodeRequest(string Email, string Password);

/// <summary>
/// Only the five leading values are required; Phone, BusinessType, Address and Header default to
/// null, so readers must handle null rather than expect empty lists.
/// </summary>
public sealed record ActivateResponse(
    SignedLicence Licence,
    string        DeviceToken,
    string        OwnerName,
    string        ShopName,
    bool          HasCloudData,
    string?       Phone        = null,
    string?       BusinessType = null,
    IReadOnlyList<string>? Address = null,
    IReadOnlyList<string>? Header  = null);

/// <summary>
/// Unlike ActivateRequest, renewal carries no credentials or device fields, only the app version.
/// </summary>
public sealed record RenewRequest(string AppVersion);
/// <summary>
/// Renewal returns only a licence, without the device token or shop details that activation
/// supplies.
/// </summary>
public sealed record RenewResponse(SignedLicence Licence);

/// <summary>
/// A new account: the owner, the shop and its profile. Address and Header are the trimmed,
/// non-empty lines of the boxes (AccountRules.SplitLines); Phone is null when left blank.
/// </summary>
public sealed record RegisterRequest(
    string  OwnerName,
    string  ShopName,
    string  Email,
    string  Password,
    string? Phone,
    string  BusinessType,
    IReadOnlyList<string> Address,
    IReadOnlyList<string> Header);

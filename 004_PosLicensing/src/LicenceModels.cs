/*
 * Defines the licence body and its signed wrapper. LicencePayload carries the shop, device, plan,
 * feature codes, capacity limits and dates. Has matches feature codes exactly and
 * case-sensitively. Limit returns int.MaxValue for a code the plan does not set, so {"counters":
 * 2} gives 2 for counters and no cap for cashiers. SignedLicence holds the payload bytes as base64
 * next to a base64 signature. Its Json options are shared with signing and verifying, so both
 * sides write and read the same camelCase property names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Pos.Licensing;

/// <summary>
/// The body of a licence, signed by the seller and checked here (licensing.md section 3).
/// Everything the limits mean lives on the website: <see cref="Features"/> and
/// <see cref="Limits"/> decide what is allowed, and the names here – "full", "trial",
/// "support", "locked" – are what the screens say.
/// </summary>
public sealed record LicencePayload
{
    /// <summary>
    /// When a required property is missing, System.Text.Json throws a JsonException on deserialize,
    /// and the verifier turns that into no payload.
    /// </summary>
    public required Guid LicenceId { get; init; }
    public required Guid ShopId { get; init; }
    public required string ShopName { get; init; }
    public required string DeviceId { get; init; }
    public required LicenceType Type { get; init; }
    public required string PlanCode { get; init; }
    public required string PlanName { get; init; }

    /// <summary>
    /// The features this licence covers, as codes (licensing.md section 4), chosen on a
    /// plan. Read them through <see cref="Has"/>; a feature the plan does not
    /// include stays unavailable, though still viewable.
    /// </summary>
    public required IReadOnlyList<string> Features { get; init; }

    /// <summary>
    /// Capacity limits by code, for example <see cref="Limits.Counters"/>. Read them
    /// through <see cref="Limit"/>, which falls back to no limit.
    /// </summary>
    public required IReadOnlyDictionary<string, int> Limits { get; init; }

    public required DateTime IssuedAtUtc { get; init; }

    /// <summary>When the licence stops being valid; null for no end date.</summary>
    public DateTime? ValidUntilUtc { get; init; }

    /// <summary>Paid up until here.</summary>
    public DateTime? PaidUntilUtc { get; init; }

    /// <summary>E2: off, the shop is switched off and the screen says to call; the data is kept as it was.</summary>
    public required bool Enabled { get; init; }

    /// <summary>
    /// Highest app major version this licence works, as in E1, read up to the dot – 1 at
    /// first. A bigger major than this is turned away as too new; null names no cap.
    /// </summary>
    public int? MaxMajorVersion { get; init; }

    /// <summary>Printed on the admin screen so they know who to ask; optional.</summary>
    public string? SupportContact { get; init; }

    /// <summary>The account's business profile – what they chose at the start.</summary>
    public string? BusinessType { get; init; }

    /// <summary>Asks about a feature by code (licensing.md section 4), trial or not.</summary>
    public bool Has(string feature) => Features.Contains(feature, StringComparer.Ordinal);

    /// <summary>The limit set under this code, else <paramref name="fallback"/>.</summary>
    public int Limit(string code, int fallback = int.MaxValue) =>
        Limits.TryGetValue(code, out var limit) ? limit : fallback;
}

/// <summary>
/// <see cref="LicencePayload"/> bytes, base64 in <see cref="Payload"/> so the signature
/// covers exactly those bytes and nothing is parsed out of them before it passes. This is
/// the whole of a licence file.
/// </summary>
public sealed record SignedLicence(string Payload, string Signature)
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; changing these options
    /// changes the bytes that get signed and what existing licences parse to.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = false
    };

    public string ToJson() => JsonSerializer.Serialize(this, Json);

    public static SignedLicence? FromJson(string json)
    {
        try
        {
            // A JSON null literal deserializes to null here. A missing field leaves that string
            // null instead of failing, and Verify then rejects it when it decodes the base64.
            return JsonSerializer.Deserialize<SignedLicence>(json, Json);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}

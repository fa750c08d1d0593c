/*
 * Decides which optional till features are on for a shop. A fixed catalogue records, for each
 * profile kind, whether a feature belongs to it and whether it starts switched on, and each
 * business type code maps to one of three kinds. BusinessProfile holds only the owner's
 * differences from those starting values, so IsOn checks an override first and falls back to the
 * catalogue. WithTicks folds a form's checkboxes into that difference map, and OverridesJson and
 * ParseOverrides turn the map into sorted JSON for storage and read it back.
 */
using System.Text.Json;
using Pos.Licensing;

namespace Pos.Core.Settings;

/// <summary>
/// One switch on a page. Code is what goes in <see cref="BusinessProfile.Overrides"/>;
/// Name is what the switch says. Hint is the smaller line underneath.
/// The UsualOn map is the usual setup for each business profile.
/// </summary>
public sealed record BusinessFeature(
    string Code,
    string Name,
    string Hint,
    IReadOnlyDictionary<BusinessProfileKind, bool> UsualOn)
{
    /// <summary>True when this feature is part of a business profile usual list.</summary>
    public bool BelongsTo(BusinessProfileKind kind) => UsualOn.ContainsKey(kind);

    /// <summary>True when this business profile usual setup has this feature switched on.</summary>
    public bool IsUsualFor(BusinessProfileKind kind) =>
        UsualOn.TryGetValue(kind, out var on) && on;
}

/// <summary>
/// Every page and piece of the shop that the owner may leave out.
/// </summary>
public static class BusinessFeatures
{
    /// <summary>The tiles of frequently sold products beside the bill.</summary>
    public const string QuickPickGrid = "quick_pick_grid";
    /// <summary>Box, strip and tablet.</summary>
    public const string PackSizes = "pack_sizes";
    /// <summary>Generic name and rack.</summary>
    public const string GenericAndRack = "generic_rack";
    /// <summary>A note on the bill line when some stock has expired.</summary>
    public const string ExpiryWarning = "expiry_warning";

    /// <summary>
    /// Find searches this catalogue by exact, case-sensitive code. A kind missing from a feature's
    /// UsualOn map means the feature is not part of that profile at all, while a false entry means
    /// it belongs but starts off. For example, the quick-pick grid is listed for Garments as off,
    /// whereas pack sizes are absent from General and Garments.
    /// </summary>
    public static readonly IReadOnlyList<BusinessFeature> All =
    [
        new BusinessFeature(
            Code: QuickPickGrid,
            Name: "Quick-pick grid on Billing",
            Hint: "The tiles of frequently sold products beside the bill.",
            UsualOn: new Dictionary<BusinessProfileKind, bool>
            {
                [BusinessProfileKind.General] = true,
                [BusinessProfileKind.Medical] = true,
                [BusinessProfileKind.Garments] = false
            }),
        new BusinessFeature(
            Code: PackSizes,
            Name: "Box, strip and tablet",
            Hint: "Pack sizes per medicine; the cashier types tablets and the app works out strips and boxes.",
            UsualOn: new Dictionary<BusinessProfileKind, bool>
            {
                [BusinessProfileKind.Medical] = true
            }),
        new BusinessFeature(
            Code: GenericAndRack,
            Name: "Generic name and rack",
            Hint: "Find medicines by generic name; show where they are kept.",
            UsualOn: new Dictionary<BusinessProfileKind, bool>
            {
                [BusinessProfileKind.Medical] = true
            }),
        new BusinessFeature(
            Code: ExpiryWarning,
            Name: "Expiry warning at the till",
            Hint: "A note on the bill line when some stock has expired.",
            UsualOn: new Dictionary<BusinessProfileKind, bool>
            {
                [BusinessProfileKind.Medical] = true
            })
    ];

    /// <summary>Looks one feature up in this list.</summary>
    public static BusinessFeature? Find(string code) =>
        All.FirstOrDefault(f => f.Code == code);

    /// <summary>The features that belong to this business type's profile.</summary>
    public static IReadOnlyList<BusinessFeature> For(string businessType)
    {
        // The kind is worked out once. A feature is kept when its map has any entry for that kind,
        // on or off, so a pharmacy gets all four features, while general and clothing shops each
        // get only the quick-pick grid. A new list is built on every call.
        var kind = ProfileOf(businessType);
        return All.Where(f => f.BelongsTo(kind)).ToList();
    }

    /// <summary>The profile kind that maps a specific business type code.</summary>
    public static BusinessProfileKind ProfileOf(string businessType) => BusinessTypes.Find(businessType).Code switch
    {
        "pharmacy" => BusinessProfileKind.Medical,
        "clothing" => BusinessProfileKind.Garments,
        _ => BusinessProfileKind.General
    };
}

/// <summary>
/// The shop profile as it stands: the business type and the few switches the owner has changed.
/// A switch that is not in the map has the usual setup, so removing it again puts it back.
/// </summary>
public sealed record BusinessProfile(
    string BusinessType,
    IReadOnlyDictionary<string, bool> Overrides)
{
    /// <summary>A shop that has nothing saved yet: the general list with no changes.</summary>
    public static readonly BusinessProfile Default =
        new("general", new Dictionary<string, bool>());

    /// <summary>The business profile kind of the current business type.</summary>
    public BusinessProfileKind Kind => BusinessFeatures.ProfileOf(BusinessType);

    /// <summary>The readable name of the current business type.</summary>
    public string TypeName => BusinessTypes.Find(BusinessType).Name;

    /// <summary>True when the page is switched on for the business profile.</summary>
    public bool IsOn(string code)
    {
        // An unknown code is always off, even when the map holds an entry for it. Otherwise a
        // saved override wins and the catalogue's starting value is the fallback. A feature with
        // no entry for the kind, such as pack sizes for Garments, counts as off.
        var feature = BusinessFeatures.Find(code);
        return feature is not null && (Overrides.TryGetValue(code, out var on) ? on : feature.IsUsualFor(Kind));
    }

    /// <summary>True when this switch has the business profile usual setting.</summary>
    public bool IsUsual(string code) => BusinessFeatures.Find(code)?.IsUsualFor(Kind) ?? false;

    /// <summary>True when this switch was changed away from the business profile usual setting.</summary>
    public bool IsChanged(string code) => Overrides.ContainsKey(code);

    /// <summary>This profile with every switch the form shows, kept when it differs from the usual setting.</summary>
    public BusinessProfile WithTicks(IReadOnlyDictionary<string, bool> ticks)
    {
        // Starts from a copy of the current overrides, so switches the form did not send keep
        // their saved state and this record is left unchanged.
        var overrides = new Dictionary<string, bool>(StringComparer.Ordinal);
        foreach (var (code, on) in Overrides)
        {
            overrides[code] = on;
        }

        foreach (var (code, on) in ticks)
        {
            // Codes not in the catalogue are never stored.
            if (BusinessFeatures.Find(code) is null)
            {
                continue;
            }

            // A tick equal to the starting value removes the override instead of storing it. For a
            // Medical shop, ticking the quick-pick grid off stores false, while ticking pack sizes
            // on removes its entry. For Garments, pack sizes off removes the entry and on stores
            // true.
            if (on == IsUsual(code))
            {
                overrides.Remove(code);
            }
            else
            {
                overrides[code] = on;
            }
        }

        // Only the overrides change; the business type is kept.
        return this with { Overrides = overrides };
    }

    /// <summary>This profile with every changed switch put back to the usual setting.</summary>
    public BusinessProfile BackToUsual() => this with { Overrides = new Dictionary<string, bool>() };

    /// <summary>The overrides as JSON; null when nothing is changed.</summary>
    public string? OverridesJson() =>
        Overrides.Count == 0
            ? null
            : JsonSerializer.Serialize(Overrides
                .OrderBy(kv => kv.Key, StringComparer.Ordinal)
                .ToDictionary(kv => kv.Key, kv => kv.Value));

    /// <summary>Reads the overrides back; a blank or broken value gives back no overrides.</summary>
    public static IReadOnlyDictionary<string, bool> ParseOverrides(string? json)
    {
        // This pairs with OverridesJson, which writes null for an empty map, so a stored null
        // reads back as no overrides.
        if (string.IsNullOrWhiteSpace(json)) return new Dictionary<string, bool>();
        try
        {
            // The JSON literal null also gives an empty map. Wrong shapes, such as a string value,
            // raise JsonException and are caught below.
            return JsonSerializer.Deserialize<Dictionary<string, bool>>(json) ?? new Dictionary<string, bool>();
        }
        catch (JsonException)
        {
            return new Dictionary<string, bool>();
        }
    }
}

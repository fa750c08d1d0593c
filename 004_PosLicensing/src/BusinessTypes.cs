/*
 * The kinds of shop an account can be set up as. Each has a stable code (stored on the store row
 * and in the licence), the name shown on the sign-up screen, and the starter categories a new
 * shop of that kind is seeded with. Find never returns null: an unknown or empty code is the
 * general type, so a code that is not in the list never sticks.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pos.Licensing;

/// <summary>A starter category: its name and optional tile key.</summary>
public sealed record BusinessCategory(string Name, string? Tile = null);

/// <summary>A kind of shop, by code, with its display name and starter categories.</summary>
public sealed record BusinessType(string Code, string Name, IReadOnlyList<BusinessCategory> Categories)
{
    public override string ToString() => Name;
}

/// <summary>The business types on offer, general first.</summary>
public static class BusinessTypes
{
    public static readonly BusinessType General = new("general", "General store",
        [new("Grocery"), new("Household"), new("Personal care"), new("Snacks and drinks")]);

    public static IReadOnlyList<BusinessType> All { get; } =
    [
        General,
        new("pharmacy", "Pharmacy",
            [new("Medicines"), new("Personal care"), new("Baby care"), new("Medical supplies")]),
        new("clothing", "Clothing",
            [new("Men"), new("Women"), new("Children"), new("Accessories")]),
    ];

    /// <summary>The type with this code (case-insensitive); the general type when there is none.</summary>
    public static BusinessType Find(string? code) =>
        All.FirstOrDefault(t => string.Equals(t.Code, code?.Trim(), StringComparison.OrdinalIgnoreCase)) ?? General;
}

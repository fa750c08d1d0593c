using System.Collections.Generic;

namespace Pos.Presentation.Shell;

/// <summary>What activation found: who the shop is and how to reach them.</summary>
public sealed record Activated(
    string? OwnerName,
    string? ShopName,
    bool HasCloudData,
    string? Phone = null,
    string? BusinessType = null,
    IReadOnlyList<string>? Address = null,
    IReadOnlyList<string>? Header = null);

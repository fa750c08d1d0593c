/*
 * Immutable rail group record; equality uses the Items list's own Equals, not entry-by-entry
 * comparison.
 */
using System.Collections.Generic;

namespace Pos.Presentation.Settings;

public sealed record SettingsRailGroup(
    string Title,
    string Scope,
    IReadOnlyList<SettingsRailItem> Items);

/*
 * Immutable pairing of one settings section with its staff-facing rail label.
 */
namespace Pos.Presentation.Settings;

public sealed record SettingsRailItem(
    SettingsSection Section,
    string Label);

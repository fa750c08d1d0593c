namespace Pos.Presentation.Settings;

/// <summary>
/// The ways <see cref="PreferencesViewModel"/> groups its settings, so
/// no scroll reaches another screen's worth of fields.
/// </summary>
public enum PreferencesTab { Money, Receipts, Checkout, Returns, Expiry, Shortcuts }

namespace Pos.Core.Settings;

/// <summary>The typed business — the tenant's self-chosen profile, stored as text. A code this build does not
/// know falls back to General.</summary>
public enum BusinessProfileKind { General, Medical, Garments }

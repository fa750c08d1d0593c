namespace Pos.Presentation.Settings;

/// <summary>A choice in a settings list: the saved value and its label. A record, so options
/// compare by value.</summary>
public sealed record SelectOption(int Value, string Label);

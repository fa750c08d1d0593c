namespace Pos.Presentation.Shell;

/// <summary>One item on the keyboard strip: the keys, then what they do.</summary>
public sealed record ShortcutHint(IReadOnlyList<string> Keys, string Label);

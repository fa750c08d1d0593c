using Pos.Presentation.Shell;

namespace Pos.Presentation.Settings;

/// <summary>One section of the Shortcuts sheet — a title and its keys.</summary>
public sealed record ShortcutGroup(string Title, IReadOnlyList<ShortcutHint> Keys);

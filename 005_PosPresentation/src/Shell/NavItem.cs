namespace Pos.Presentation.Shell;

/// <summary>One entry in the left menu.</summary>
public sealed record NavItem(ModuleId Id, string Label, string Shortcut = "")
{
    /// <summary>The name and the key that reaches it.</summary>
    public string ToolTip => string.IsNullOrEmpty(Shortcut) ? Label : $"{Label} ({Shortcut})";
}

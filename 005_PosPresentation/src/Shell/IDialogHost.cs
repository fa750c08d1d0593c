/*
 * Lets the shell ask whether the content currently has its own dialog open.
 */
namespace Pos.Presentation.Shell;

/// <summary>Implemented by content that can show a dialog of its own.</summary>
public interface IDialogHost
{
    bool HasOpenDialog { get; }
}

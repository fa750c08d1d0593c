/*
 * The common face of each sidebar screen: its id, title, shortcut hints and activation hook.
 * Property changes are raised so views bound to it can update.
 */
using System.ComponentModel;

namespace Pos.Presentation.Shell;

/// <summary>One of the screens the shell's sidebar switches between.</summary>
public interface IModule : INotifyPropertyChanged
{
    ModuleId Id { get; }

    string Title { get; }

    /// <summary>The keys this module lists in the shortcut bar.</summary>
    IReadOnlyList<ShortcutHint> Shortcuts { get; }

    /// <summary>Called when the module becomes the active one.</summary>
    Task ActivateAsync();
}

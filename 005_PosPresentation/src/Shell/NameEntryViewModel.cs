/*
 * Holds one name field for a page and runs the caller's save callback when the name is confirmed.
 * While that await runs, IsBusy disables Confirm, so a save cannot start twice.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Pos.Presentation.Shell;

/// <summary>A single box that takes a name. The caller validates and saves through the save callback,
/// which returns the reason it failed or null; on success the page closes, on failure the reason is
/// shown as <see cref="Error"/>.</summary>
public sealed partial class NameEntryViewModel : ObservableObject
{
  private readonly Func<string, Task<string?>> _save;
  private readonly Action _close;

  public NameEntryViewModel(
      string title,
      string label,
      string hint,
      int maxLength,
      Func<string, Task<string?>> save,
      Action close)
  {
    _save = save;
    _close = close;
    Title = title; Label = label; Hint = hint; MaxLength = maxLength;
    ConfirmLabel = title; _name = string.Empty;
  }

  public string Title { get; }
  public string Label { get; }
  public string Hint { get; }
  public int MaxLength { get; }
  public string ConfirmLabel { get; }

  [ObservableProperty]
  [NotifyCanExecuteChangedFor(nameof(ConfirmCommand))]
  private bool _isBusy;

  [ObservableProperty]
  private string _name;

  [ObservableProperty]
  private string? _error;

  /// <summary>
  /// Typing clears any earlier failure message.
  /// </summary>
  partial void OnNameChanged(string value) => Error = null;

  private bool CanConfirm() => !IsBusy;

  [RelayCommand(CanExecute = nameof(CanConfirm))]
  private async Task ConfirmAsync()
  {
    // Busy is cleared in finally, so Confirm is enabled again even if the callback throws; the
    // exception still reaches the command.
    IsBusy = true;
    try
    {
      Error = await _save(Name);
      if (Error is null)
      {
        // Closes only when the callback returned null.
        _close();
      }
    }
    finally
    {
      IsBusy = false;
    }
  }

  /// <summary>
  /// Cancel is not gated by IsBusy and closes the page even while a save is in progress.
  /// </summary>
  [RelayCommand]
  private void Cancel() => _close();
}

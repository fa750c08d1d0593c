/*
 * Separates barcode-scanner bursts from typing in one window and delivers each finished scan. Raw
 * key-down message times, key-down events and text input all feed a ScanBurstDetector, and Enter
 * asks it for the finished sequence. When a burst starts, the focused TextBox is snapshotted so
 * that the characters the scanner typed into it can be undone.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using Pos.Presentation.Input;
using Pos.Presentation.Shell;

namespace Pos.Desktop.Controls;

public sealed class ScannerInputRouter
{
  private const int WmKeyDown = 0x0100, WmSysKeyDown = 0x0104;

  private readonly Func<IScanTarget?> _target;
  private readonly ScanBurstDetector _detector = new();
  private TextBox? _box;
  private int _boxCaret;
  private string _boxText = string.Empty;
  /// <summary>
  /// Time of the last raw key-down message, or -1 once OnKeyDown has used it.
  /// </summary>
  private long _keyMessageAt = -1;
  private long _keyDownAt;
  /// <summary>
  /// While true, the next text character is stamped with the key-down time. The first character
  /// clears it, so any further characters in the same text event use the event's own time.
  /// </summary>
  private bool _keyDownPending;

  /// <summary>The normalized code of the last completed scan.</summary>
  public string? LastScan { get; private set; }

  /// <summary>True while the last key belonged to a scan.</summary>
  public bool KeyInScan { get; private set; }

  /// <summary>How many printable characters arrived through text input.</summary>
  public int CharactersSeen { get; private set; }

  /// <summary>Raised with the scanned sequence, group separators removed.</summary>
  public event Action<string>? Scanned;

  private ScannerInputRouter(Func<IScanTarget?> target) => _target = target;

  /// <summary>
  /// The returned router also unhooks its thread-wide message hook when the window closes, so it
  /// stops receiving messages after that.
  /// </summary>
  public static ScannerInputRouter Attach(Window window, Func<IScanTarget?> target)
  {
    var router = new ScannerInputRouter(target);
    window.PreviewTextInput += router.OnTextInput;
    window.PreviewKeyDown += router.OnKeyDown;
    ComponentDispatcher.ThreadPreprocessMessage += router.OnThreadMessage;
    window.Closed += (_, _) => ComponentDispatcher.ThreadPreprocessMessage -= router.OnThreadMessage;
    return router;
  }

  /// <summary>
  /// Reading the wrapping millisecond stamp as unsigned keeps it non-negative, the same way
  /// msg.time is read, so -1 stays free to mean "no message".
  /// </summary>
  private static long At(InputEventArgs e) => (uint)e.Timestamp;

  private void OnThreadMessage(ref MSG msg, ref bool handled)
  {
    if (msg.message is WmKeyDown or WmSysKeyDown)
      _keyMessageAt = (uint)msg.time;
  }

  private void OnTextInput(object sender, TextCompositionEventArgs e)
  {
    foreach (var ch in e.Text)
    {
      var at = _keyDownPending ? _keyDownAt : At(e);
      _keyDownPending = false;
      if (!char.IsControl(ch)) CharactersSeen++;
      // Control characters reach neither the counter nor the detector. When OnCharacter returns
      // true, the focused TextBox and its text and caret are captured for RestoreBox.
      if (char.IsControl(ch) || !_detector.OnCharacter(ch, at)) continue;
      _box = Keyboard.FocusedElement as TextBox;
      _boxText = _box?.Text ?? string.Empty;
      _boxCaret = _box?.CaretIndex ?? 0;
    }
  }

  private void OnKeyDown(object sender, KeyEventArgs e)
  {
    var key = e.Key == Key.System ? e.SystemKey : e.Key;
    var at = _keyMessageAt >= 0 ? _keyMessageAt : At(e);
    _keyMessageAt = -1;
    KeyInScan = key != Key.Enter && _detector.IsInBurst(at);
    // Inside a burst, function keys and Ctrl chords are swallowed, so they fire no shortcut and
    // count only as separators.
    if (KeyInScan && IsSeparatorKey(key))
    {
      e.Handled = true;
      _detector.OnSeparator(at);
      _keyDownPending = false;
      return;
    }

    _keyDownAt = at;
    _keyDownPending = key != Key.Enter && key is not (Key.LeftShift or Key.RightShift);

    if (key == Key.Enter)
    {
      var sequence = _detector.OnEnter(at);
      if (sequence is null) return;

      e.Handled = true;
      // LastScan and the target get the normalized code, while Scanned gets the raw sequence with
      // the U+001D group separators stripped.
      var scan = ScanCode.Normalize(sequence);
      var bare = sequence.Replace(ScanBurstDetector.Gs.ToString(), string.Empty, StringComparison.Ordinal);
      // A still-focused, editable box marked KeepsScan shows the scan itself, and the target is
      // not called.
      if (_box is { IsReadOnly: false } box && Ui.GetKeepsScan(box) && Keyboard.FocusedElement == box)
      {
        box.Text = scan; box.CaretIndex = box.Text.Length;
        _box = null;
        LastScan = scan; Scanned?.Invoke(bare);
        return;
      }

      RestoreBox();
      LastScan = scan; Scanned?.Invoke(bare);
      _target()?.OnScanned(scan);
      return;
    }

    // Editing and navigation keys end any burst.
    if (key is Key.Back or Key.Tab or Key.Escape or Key.Prior or Key.Next or Key.End or
        Key.Home or Key.Left or Key.Up or Key.Right or Key.Down or Key.Delete)
      _detector.Reset();
  }

  private static bool IsSeparatorKey(Key key) =>
    key is >= Key.F1 and <= Key.F24 ||
      (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) &&
       key is not (Key.LeftShift or Key.RightShift or Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt));

  private void RestoreBox()
  {
    if (_box is { IsReadOnly: false } box && Keyboard.FocusedElement == box && box.Text != _boxText)
    {
      box.Text = _boxText;
      box.CaretIndex = Math.Min(_boxCaret, box.Text.Length);
    }

    _box = null;
  }
}

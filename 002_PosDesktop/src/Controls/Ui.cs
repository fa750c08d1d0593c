/*
 * Supplies the size, tone and forced-state enums and the attached properties that control styles
 * and templates read for size, colour role, icons, prefix and suffix text, and an add button. Only
 * ClosesPicker has behaviour of its own, hooking a Click handler when it is set to true.
 * ScannerInputRouter reads KeepsScan to decide whether a focused box keeps a scanned code. The
 * other properties only store values, using the defaults given at registration. HookWindowKeys
 * hands a view the window's keys while the view is loaded.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Pos.Presentation.Shell;

namespace Pos.Desktop.Controls;

/// <summary>
/// Declared order gives Sm the value 0 up to Xl at 3; Md is the registered default size.
/// </summary>
public enum ControlSize { Sm, Md, Lg, Xl }
public enum Tone { Neutral, Accent, Success, Warning, Danger }
public enum ForcedState { None, Hover, Pressed, Focus }

/// <summary>Attached properties the shop controls read.</summary>
public static class Ui
{
	/// <summary>
	/// AddText and AddCommand register no default, so both read null until set.
	/// </summary>
	public static readonly DependencyProperty AddTextProperty =
		DependencyProperty.RegisterAttached("AddText", typeof(string), typeof(Ui));

	public static readonly DependencyProperty AddCommandProperty =
		DependencyProperty.RegisterAttached("AddCommand", typeof(ICommand), typeof(Ui));

	/// <summary>A button that, when clicked, closes the drop-down of the picker it is templated into.</summary>
	public static readonly DependencyProperty ClosesPickerProperty =
		DependencyProperty.RegisterAttached("ClosesPicker", typeof(bool), typeof(Ui),
			new FrameworkPropertyMetadata(false, OnClosesPickerChanged));

	public static readonly DependencyProperty SizeProperty =
		DependencyProperty.RegisterAttached("Size", typeof(ControlSize), typeof(Ui),
			new FrameworkPropertyMetadata(ControlSize.Md));

	/// <summary>
	/// Icon and IconBrush have no default either and read null until set.
	/// </summary>
	public static readonly DependencyProperty IconProperty =
		DependencyProperty.RegisterAttached("Icon", typeof(Geometry), typeof(Ui));

	public static readonly DependencyProperty IconBrushProperty =
		DependencyProperty.RegisterAttached("IconBrush", typeof(Brush), typeof(Ui));

	public static readonly DependencyProperty ShortcutProperty =
		DependencyProperty.RegisterAttached("Shortcut", typeof(string), typeof(Ui));

	public static readonly DependencyProperty PrefixProperty =
		DependencyProperty.RegisterAttached("Prefix", typeof(string), typeof(Ui));

	public static readonly DependencyProperty SuffixProperty =
		DependencyProperty.RegisterAttached("Suffix", typeof(string), typeof(Ui));

	public static readonly DependencyProperty PlaceholderProperty =
		DependencyProperty.RegisterAttached("Placeholder", typeof(string), typeof(Ui));

	/// <summary>
	/// ScannerInputRouter reads this on a focused, editable TextBox. When it is true, a finished
	/// scan replaces the box text instead of being undone and sent to the scan target.
	/// </summary>
	public static readonly DependencyProperty KeepsScanProperty =
		DependencyProperty.RegisterAttached("KeepsScan", typeof(bool), typeof(Ui), new FrameworkPropertyMetadata(false));

	public static readonly DependencyProperty HasErrorProperty =
		DependencyProperty.RegisterAttached("HasError", typeof(bool), typeof(Ui), new FrameworkPropertyMetadata(false));

	/// <summary>The colour role of a control.</summary>
	public static readonly DependencyProperty ToneProperty =
		DependencyProperty.RegisterAttached("Tone", typeof(Tone), typeof(Ui), new FrameworkPropertyMetadata(Tone.Neutral));

	/// <summary>The label sits on whatever the tone filled the control with.</summary>
	public static readonly DependencyProperty OnAccentProperty =
		DependencyProperty.RegisterAttached("OnAccent", typeof(bool), typeof(Ui), new FrameworkPropertyMetadata(false));

	/// <summary>Draws the given state regardless of the pointer or focus.</summary>
	public static readonly DependencyProperty StateProperty =
		DependencyProperty.RegisterAttached("State", typeof(ForcedState), typeof(Ui), new FrameworkPropertyMetadata(ForcedState.None));

	/// <summary>
	/// The default inset is 12 on the left and right and 0 at top and bottom. Since Thickness is a
	/// value type, each control reads its own copy of it.
	/// </summary>
	public static readonly DependencyProperty InsetProperty =
		DependencyProperty.RegisterAttached("Inset", typeof(Thickness), typeof(Ui),
			new FrameworkPropertyMetadata(new Thickness(12, 0, 12, 0)));

	public static string GetAddText(DependencyObject o) => (string)o.GetValue(AddTextProperty);

	public static void SetAddText(DependencyObject o, string v) => o.SetValue(AddTextProperty, v);

	public static ICommand GetAddCommand(DependencyObject o) => (ICommand)o.GetValue(AddCommandProperty);

	public static void SetAddCommand(DependencyObject o, ICommand v) => o.SetValue(AddCommandProperty, v);

	public static bool GetClosesPicker(DependencyObject o) => (bool)o.GetValue(ClosesPickerProperty);

	public static void SetClosesPicker(DependencyObject o, bool v) => o.SetValue(ClosesPickerProperty, v);

	/// <summary>
	/// Only a change to true on a ButtonBase hooks Click; other elements and a change to false do
	/// nothing.
	/// </summary>
	private static void OnClosesPickerChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
	{
		if (o is not ButtonBase button || e.NewValue is not true) return;

		button.Click += (_, _) =>
		{
			// The templated parent is looked up at each click rather than when the handler is
			// hooked, and a button whose templated parent is not a ComboBox closes nothing.
			if (button.TemplatedParent is ComboBox picker) picker.IsDropDownOpen = false;
		};
	}

	public static string GetSuffix(DependencyObject o) => (string)o.GetValue(SuffixProperty);

	public static void SetSuffix(DependencyObject o, string v) => o.SetValue(SuffixProperty, v);

	/// <summary>
	/// Returns Md when nothing is set, from the registered default.
	/// </summary>
	public static ControlSize GetSize(DependencyObject o) => (ControlSize)o.GetValue(SizeProperty);

	public static void SetSize(DependencyObject o, ControlSize v) => o.SetValue(SizeProperty, v);

	public static Geometry GetIcon(DependencyObject o) => (Geometry)o.GetValue(IconProperty);

	public static void SetIcon(DependencyObject o, Geometry v) => o.SetValue(IconProperty, v);

	public static Thickness GetInset(DependencyObject o) => (Thickness)o.GetValue(InsetProperty);

	public static void SetInset(DependencyObject o, Thickness v) => o.SetValue(InsetProperty, v);

	public static Brush GetIconBrush(DependencyObject o) => (Brush)o.GetValue(IconBrushProperty);

	public static void SetIconBrush(DependencyObject o, Brush v) => o.SetValue(IconBrushProperty, v);

	public static string GetShortcut(DependencyObject o) => (string)o.GetValue(ShortcutProperty);

	public static void SetShortcut(DependencyObject o, string v) => o.SetValue(ShortcutProperty, v);

	public static string GetPrefix(DependencyObject o) => (string)o.GetValue(PrefixProperty);

	public static void SetPrefix(DependencyObject o, string v) => o.SetValue(PrefixProperty, v);

	/// <summary>
	/// Returns false by default, so a scan typed into a box is undone unless the box is marked.
	/// </summary>
	public static bool GetKeepsScan(DependencyObject o) => (bool)o.GetValue(KeepsScanProperty);

	public static void SetKeepsScan(DependencyObject o, bool v) => o.SetValue(KeepsScanProperty, v);

	public static string GetPlaceholder(DependencyObject o) => (string)o.GetValue(PlaceholderProperty);

	public static void SetPlaceholder(DependencyObject o, string v) => o.SetValue(PlaceholderProperty, v);

	public static bool GetHasError(DependencyObject o) => (bool)o.GetValue(HasErrorProperty);

	public static void SetHasError(DependencyObject o, bool v) => o.SetValue(HasErrorProperty, v);

	/// <summary>
	/// Tone defaults to Neutral, State to None and OnAccent to false, so an unstyled control has no
	/// colour role and no forced state.
	/// </summary>
	public static Tone GetTone(DependencyObject o) => (Tone)o.GetValue(ToneProperty);

	public static void SetTone(DependencyObject o, Tone v) => o.SetValue(ToneProperty, v);

	public static bool GetOnAccent(DependencyObject o) => (bool)o.GetValue(OnAccentProperty);

	public static void SetOnAccent(DependencyObject o, bool v) => o.SetValue(OnAccentProperty, v);

	public static ForcedState GetState(DependencyObject o) => (ForcedState)o.GetValue(StateProperty);

	public static void SetState(DependencyObject o, ForcedState v) => o.SetValue(StateProperty, v);

	/// <summary>Hooks the window's PreviewKeyDown while the view is loaded, so the view's keys work
	/// wherever focus sits; Unloaded detaches from the same window. The view stays shown under the
	/// sign-in page, the update prompt and the calculator, which own the keys they let through, so
	/// the view is not asked then.</summary>
	public static void HookWindowKeys(FrameworkElement view, KeyEventHandler handler)
	{
		Window? window = null;
		KeyEventHandler guarded = (sender, e) =>
		{
			if (window?.DataContext is not ShellViewModel shell
				|| shell.IsSignedIn && !shell.IsUpdatePromptVisible && !shell.IsCalculatorOpen) handler(sender, e);
		};
		view.Loaded += (_, _) =>
		{
			window = Window.GetWindow(view);
			if (window is not null) window.PreviewKeyDown += guarded;
		};
		view.Unloaded += (_, _) =>
		{
			if (window is not null) window.PreviewKeyDown -= guarded;
			window = null;
		};
	}
}

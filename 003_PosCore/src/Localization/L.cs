/*
 * Holds the UI language as one shared setting the views follow, plus an optional per-flow override
 * that wins when read. T looks an English string up in the Urdu catalogue, reports misses through
 * Missing and wraps Latin runs with Bidi; AsWritten only wraps. SetLanguage raises Changed so
 * views can refresh, while Use changes only the current flow and returns a scope that restores it.
 */
namespace Pos.Core.Localization;

using System.Collections.Concurrent;
using System.Reflection;
using System.Text.Json;

/// <summary>
/// Runtime language switching for the views.
/// </summary>
/// <remarks>
/// A view cannot receive the catalogue through a constructor, so the views share one
/// switchable language; a flow of work can borrow another one through <see cref="Use"/>.
/// </remarks>
public static class L
{
    /// <summary>
    /// An AsyncLocal value flows into tasks started from the flow that set it, and a change made
    /// inside a child does not flow back to its parent.
    /// </summary>
    private static readonly AsyncLocal<UiLanguage?> s_scope = new();
    /// <summary>
    /// Used by every flow that has no scope of its own; English until SetLanguage changes it.
    /// </summary>
    private static UiLanguage s_language = UiLanguage.English;
    private static TextTable s_urdu;

    /// <summary>Raised when the shared language changes.</summary>
    public static event EventHandler Changed;

    /// <summary>The catalogue every subsequent Loc lookup resolves against.</summary>
    public static UiLanguage Language
    {
        // A null scope means no Use is active in this flow, so the shared setting applies.
        get => s_scope.Value ?? s_language;
    }

    /// <summary>Whether the current flow of work reads Urdu.</summary>
    public static bool IsUrdu
    {
        get => Language == UiLanguage.Urdu;
    }

    /// <summary>the bundled English-to-Urdu catalogue, loaded on first use.</summary>
    public static TextTable Urdu => s_urdu ??= TextTable.LoadEmbedded();

    /// <summary>Switches the language for this flow of work, restoring the one that was in
    /// force when the returned scope is disposed, however the work ends.</summary>
    /// <remarks>
    /// The language is held per flow of work, so a task started inside the scope keeps it
    /// even when it finishes after another screen has switched.
    /// </remarks>
    public static IDisposable Use(UiLanguage language)
    {
        // The previous scoped value, possibly null, is captured so that nested scopes unwind to
        // the one outside them.
        var before = s_scope.Value;
        s_scope.Value = language;
        return new Restore(() => s_scope.Value = before);
    }

    /// <summary>Switches every subsequently bound view. Switching to the current language
    /// raises nothing, so a re-applied setting costs no reload.</summary>
    public static void SetLanguage(UiLanguage language)
    {
        if (s_language == language)
        {
            return;
        }

        s_language = language;
        Changed?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>
    /// The catalogue's translation of an English string for the current screen, and the string
    /// itself outside Urdu.
    /// </summary>
    /// <param name="english">needs one key per wording: "1 PCS" and "2 PCS" are separate.</param>
    public static string T(string english)
    {
        if (Language is UiLanguage.English || string.IsNullOrEmpty(english))
        {
            return english;
        }

        var translated = Urdu.Translate(english);

        // A string the catalogue does not know comes back as it was given; report it.
        if (translated == english)
        {
            // Missing stays null until a handler is assigned, so by default nothing is reported.
            Missing?.Invoke(english);
        }

        // Both translated and untranslated text are wrapped, since a miss still shows English
        // inside the Urdu layout.
        return Bidi.KeepLeftToRight(translated);
    }

    /// <summary>
    /// Text as the operator wrote it, kept readable in place: it is not looked up in the
    /// catalogue, only its Latin runs are wrapped outside English.
    /// </summary>
    /// <remarks>
    /// For text the operator wrote rather than text this project wrote - the medicine names
    /// and descriptions behind a grid row.
    /// </remarks>
    public static string AsWritten(string text) => Language is UiLanguage.English || string.IsNullOrEmpty(text)
        ? text
        : Bidi.KeepLeftToRight(text);

    /// <summary>Observes every lookup that missed the catalogue, so a screen that grows one
    /// shows up as a test failure rather than falling back to English unseen.</summary>
    public static Action<string> Missing { get; set; }

    private sealed class Restore(Action undo) : IDisposable
    {
        private Action _undo = undo;

        public void Dispose()
        {
            _undo?.Invoke();
            // Clearing the action makes a second Dispose do nothing, so the outer value is
            // restored only once.
            _undo = null;
        }
    }
}

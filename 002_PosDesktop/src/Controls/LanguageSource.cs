/*
 * The UI language as the views see it: the flow direction that goes with it (right to left for
 * Urdu) and a notice when it changes. It follows Pos.Core.Localization.L, which holds the language
 * itself, so a switch made anywhere reaches every window.
 */
using System;
using System.ComponentModel;
using System.Windows;
using Pos.Core.Localization;

namespace Pos.Desktop.Controls;

/// <summary>The one shared view of the UI language, for code and bindings.</summary>
public sealed class LanguageSource : INotifyPropertyChanged
{
    /// <summary>The single instance; bind to it with {x:Static controls:LanguageSource.Instance}.</summary>
    public static LanguageSource Instance { get; } = new();

    private LanguageSource()
    {
        // Lives as long as the app, so the subscription is never removed.
        L.Changed += OnLanguageChanged;
    }

    /// <summary>The language the views read.</summary>
    public UiLanguage Language => L.Language;

    /// <summary>Whether the views read Urdu.</summary>
    public bool IsUrdu => L.IsUrdu;

    /// <summary>Right to left for Urdu, left to right otherwise.</summary>
    public FlowDirection FlowDirection => L.IsUrdu ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

    /// <summary>Raised after the language changed, possibly off the UI thread.</summary>
    public event EventHandler? Changed;

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Language)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsUrdu)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FlowDirection)));
        Changed?.Invoke(this, EventArgs.Empty);
    }
}

/*
 * Models one optional module's row on the features settings page. Code, name and hint are read
 * straight from the BusinessFeature. The on/off state is compared with the industry default to
 * show whether the owner has moved away from it. Each change of IsOn calls the callback given by
 * the owning list, so the page can react when any row changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Pos.Core.Settings;

namespace Pos.Presentation.Settings;

/// <summary>
/// One optional module on Settings → Features: its face (from the feature registry — the only place the names live)
/// and its on/off for this draft of changes.
/// </summary>
public sealed partial class BusinessFeatureRow(BusinessFeature feature, bool isUsual, bool isOn, Action changed) : ObservableObject
{
    private readonly BusinessFeature _feature = feature;
    private readonly Action _changed = changed;

    public string Code => _feature.Code;
    public string Name => _feature.Name;
    public string Hint => _feature.Hint;

    /// <summary>
    /// What this business usually wants (the industry default) — the reference for the
    /// "most businesses" wording, not the current state.
    /// </summary>
    public bool IsUsual { get; } = isUsual;

    /// <summary>Whether this module's on/off differs from what the business usually wants.</summary>
    public bool IsChanged => IsOn != IsUsual;

    /// <summary>Whether this module is on for the business. Every change is reported to the owner.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsChanged))]
    private bool _isOn = isOn;

    /// <summary>Whether this row can be switched just now.</summary>
    [ObservableProperty]
    private bool _canChange = true;

    /// <summary>
    /// Runs only when the value really changes, so setting IsOn to its current value does not call
    /// the callback. The initial value given to the constructor does not call it either.
    /// </summary>
    partial void OnIsOnChanged(bool value) => _changed();
}

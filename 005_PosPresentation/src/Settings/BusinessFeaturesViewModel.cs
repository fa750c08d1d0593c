/*
 * Holds the owner's feature ticks for the store's kind, compares them with the last loaded or
 * saved profile to tell whether anything is unsaved, and writes them back as overrides. LoadAsync
 * reads the profile into _saved, and Reset rebuilds the rows from it. Each row reports edits
 * through Changed, so the back-to-usual command re-checks itself. Licence changes and
 * business-type changes arrive through handlers wired in the constructor: the first re-runs the
 * owner and licence rules, and the second reloads only when no edits are pending. Renewing the
 * licence can sync the type and reload before it reports in RefreshMessage.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pos.Core.Abstractions;
using Pos.Core.Licensing;
using Pos.Core.Settings;

namespace Pos.Presentation.Settings;

/// <summary>Ticks/Features — separate for a medical store and a garments shop.</summary>
public sealed partial class BusinessFeaturesViewModel : SettingsFormViewModel
{
    public const string NotOwner = "Only an owner can change business features.";

    public const string ReadOnlyLicence =
        "The licence is read-only, so business features can't be changed.";

    private readonly IBusinessProfileStore _store;
    private readonly ISessionContext? _session;
    private readonly ILicenceGate _licence;
    private readonly ILicenceRefresh? _refresh;
    private readonly BusinessTypeSync? _typeSync;
    private readonly IClock? _clock;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RefreshLicenceCommand))]
    private bool _isRefreshing;

    [ObservableProperty]
    private string? _refreshMessage;

    [ObservableProperty]
    private bool _refreshMessageIsError;

    /// <summary>
    /// Starting from BusinessProfile.Default gives IsDirty, Kind and the notes a profile before the
    /// first load finishes. The field is replaced only after a successful load or save.
    /// </summary>
    private BusinessProfile _saved = BusinessProfile.Default;

    public BusinessFeaturesViewModel(IBusinessProfileStore store, ISessionContext? session = null,
        ILicenceGate? licence = null, ILicenceRefresh? refresh = null,
        BusinessTypeSync? typeSync = null, IClock? clock = null)
    {
        _store = store;
        _session = session;
        // A missing gate falls back to OpenLicenceGate.Instance, so _licence is never null and the
        // checks below need no null test.
        _licence = licence ?? OpenLicenceGate.Instance;
        _refresh = refresh;
        _typeSync = typeSync;
        _clock = clock;
        _licence.Changed += (_, _) => OnLicenceChanged();
        // The reload is skipped while IsDirty, so a type change never discards unsaved ticks. The
        // task is not awaited, and LoadAsync catches its own failures into LoadError.
        if (typeSync is not null)
            typeSync.TypeChanged += code => { if (!IsDirty) _ = LoadAsync(); };
    }

    public ObservableCollection<BusinessFeatureRow> Features { get; } = new();

    /// <summary>Fires after the ticks are saved, so a counter already open adopts them.</summary>
    public event Action<BusinessProfile>? FeaturesSaved;

    public string? TypeName => _saved.TypeName;

    /// <summary>The kind that uses this tick set.</summary>
    public BusinessProfileKind Kind => _saved.Kind;

    /// <summary>True for a medical store — the tick set that isn't billing's usual one.</summary>
    public bool IsMedical => Kind == BusinessProfileKind.Medical;

    /// <summary>True for a garments shop — the other tick set that isn't billing's usual one.</summary>
    public bool IsGarments => Kind == BusinessProfileKind.Garments;

    public string TickedNote => Kind switch
    {
        BusinessProfileKind.Medical => "Ticked as usual for a medical store. Change any tick.",
        BusinessProfileKind.Garments => "Ticked as usual for a garments shop. Change any tick.",
        _ => "Ticked as usual for a general store. Change any tick.",
    };

    public string ListNote => Kind switch
    {
        BusinessProfileKind.Medical =>
            "Only features for a medical store are listed. Need another one? Contact us and we turn it on.",
        BusinessProfileKind.Garments =>
            "Only features for a garments shop are listed. Need another one? Contact us and we turn it on.",
        _ => "Only features for a general store are listed. Need another one? Contact us and we turn it on.",
    };

    /// <summary>Owners change this, and only with a licence that can save.</summary>
    public bool CanChange => (_session?.IsOwner ?? true) && _licence.CanWrite;

    /// <summary>Why the ticks can't be changed — null when they can.</summary>
    public string? ReadOnlyNote =>
        (_session?.IsOwner ?? true)
            ? (_licence.CanWrite ? null : ReadOnlyLicence)
            : NotOwner;

    /// <summary>
    /// A row counts as dirty when its tick differs from the saved profile. For example, a code
    /// saved on but now unticked makes this true until it is saved or ticked again.
    /// </summary>
    public override bool IsDirty => Features.Any(r => r.IsOn != _saved.IsOn(r.Code));

    /// <summary>True only for a cloud-managed store — a key store has nothing behind it to renew.</summary>
    public bool ShowRefresh =>
        _refresh is not null && _licence.State.Licence?.Type == Pos.Licensing.LicenceType.Cloud;

    /// <summary>When the ticks were last confirmed online, local time — or null before the first renew.</summary>
    public string? LastRefreshedText
    {
        get
        {
            // This gives null when there is no refresher or it has never checked in, which hides
            // the line.
            if (_refresh?.LastCheckInUtc is not { } utc) return null;
            var t = utc.ToLocalTime();
            // An injected clock lets "today" and "yesterday" be tested; without one the real local
            // time is used.
            var now = (_clock?.Now ?? DateTimeOffset.Now).LocalDateTime;
            // Fixing the culture to en-US keeps the format the same on every machine. For example,
            // a check-in at 21:30 yesterday, read at 09:00 today, shows "Last refreshed yesterday,
            // 9:30 PM".
            var when = t.ToString("h:mm tt", CultureInfo.GetCultureInfo("en-US"));
            // "today"/"yesterday" must be the same calendar day on both sides of the comparison.
            return t.Date == now.Date ? $"Last refreshed today, {when}"
                : t.Date == now.Date.AddDays(-1) ? $"Last refreshed yesterday, {when}"
                : $"Last refreshed {t.ToString("d MMM", CultureInfo.GetCultureInfo("en-US"))}, {when}";
        }
    }

    /// <summary>
    /// This is false while a renew runs, so the button cannot start a second one. IsRefreshing
    /// re-raises CanExecute for this command.
    /// </summary>
    private bool CanRefresh() => !IsRefreshing && _refresh is not null;

    [RelayCommand(CanExecute = nameof(CanRefresh))]
    private async Task RefreshLicenceAsync()
    {
        if (_refresh is null) return;
        // IsRefreshing is set before the first await, so the command disables at once.
        IsRefreshing = true;
        RefreshMessage = null;
        try
        {
            var renew = await _refresh.RenewAsync();
            // A failed renew shows its error and stops. The finally block still clears
            // IsRefreshing.
            if (!renew.IsOk)
            {
                RefreshMessageIsError = true;
                RefreshMessage = renew.Error;
                return;
            }
            // Adopt any newly-assigned default tick set only when nothing is unsaved —
            // SyncAsync may raise TypeChanged, whose handler also skips the reload while edits are pending.
            if (_typeSync is not null) await _typeSync.SyncAsync();
            if (!IsDirty) await LoadAsync();
            RefreshMessageIsError = false;
            RefreshMessage = "Licence refreshed.";
        }
        finally
        {
            IsRefreshing = false;
            // Renew may have moved the timestamp even when it fails; repaint the line.
            OnPropertyChanged(nameof(LastRefreshedText));
        }
    }

    public override async Task LoadAsync()
    {
        LoadError = null;
        try
        {
            // _saved and the rows change only after the store returns. A failed read keeps the
            // previous ticks on screen.
            _saved = await _store.GetAsync();
            Reset();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            LoadError = LoadFailed;
        }
    }

    protected override void Reset()
    {
        // The rows are rebuilt from scratch. Each row gets its usual and current tick, the Changed
        // callback and the current CanChange.
        Features.Clear();
        foreach (var feature in BusinessFeatures.For(_saved.BusinessType))
            Features.Add(new BusinessFeatureRow(
                feature, _saved.IsUsual(feature.Code), _saved.IsOn(feature.Code), Changed)
            { CanChange = CanChange });
        OnPropertyChanged(nameof(TypeName));
        OnPropertyChanged(nameof(Kind));
        OnPropertyChanged(nameof(IsMedical));
        OnPropertyChanged(nameof(IsGarments));
        OnPropertyChanged(nameof(TickedNote));
        OnPropertyChanged(nameof(ListNote));
        OnPropertyChanged(nameof(ShowRefresh));
        OnPropertyChanged(nameof(LastRefreshedText));
        // RefreshRules also re-raises CanChange and ReadOnlyNote, which depend on the session and
        // the licence rather than on the profile.
        RefreshRules();
        BackToUsualCommand.NotifyCanExecuteChanged();
    }

    /// <summary>True once any tick is off the store's usual.</summary>
    private bool CanBackToUsual() => CanChange && Features.Any(r => r.IsChanged);

    /// <summary>Sets every tick to the store's usual — clearing override arrows.</summary>
    [RelayCommand(CanExecute = nameof(CanBackToUsual))]
    private void BackToUsual()
    {
        foreach (var row in Features)
            row.IsOn = row.IsUsual;
    }

    protected override async Task SaveCoreAsync()
    {
        // The check is repeated here because the licence or session can change after the Save
        // button was enabled.
        if (!CanChange)
        {
            MessageIsError = true;
            Message = ReadOnlyNote;
            return;
        }
        // The profile is built from a code-to-tick map, so two rows with the same code would make
        // ToDictionary throw.
        var profile = _saved.WithTicks(Features.ToDictionary(r => r.Code, r => r.IsOn));
        await _store.SaveOverridesAsync(profile.Overrides);
        // _saved is updated only after the store call returns. A save that throws leaves IsDirty
        // true and keeps the edits.
        _saved = profile;
        Saved("Saved. Billing on every counter uses these from its next bill.");
        OnPropertyChanged(nameof(IsDirty));
        BackToUsualCommand.NotifyCanExecuteChanged();
        // The event is raised last, so listeners see the view model already in its saved state.
        FeaturesSaved?.Invoke(profile);
    }

    public void RefreshRules()
    {
        // The current CanChange is pushed to every row so each tick box enables or disables to
        // match.
        foreach (var row in Features) row.CanChange = CanChange;
        OnPropertyChanged(nameof(CanChange));
        OnPropertyChanged(nameof(ReadOnlyNote));
        BackToUsualCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// This hides the base Changed and is the callback handed to the rows, so every tick both marks
    /// the form changed and re-checks BackToUsual.
    /// </summary>
    private new void Changed()
    {
        base.Changed();
        BackToUsualCommand.NotifyCanExecuteChanged();
    }

    private void OnLicenceChanged()
    {
        RefreshRules();
        OnPropertyChanged(nameof(ShowRefresh));
        OnPropertyChanged(nameof(LastRefreshedText));
    }
}

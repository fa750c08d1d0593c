/*
 * Edits a store profile held in _saved, a StoreInfo fetched and stored through IStoreSetup, as
 * free-text fields. LoadAsync fetches the profile, and Reset copies it into the fields, joining
 * line lists with newlines. Each field's change handler clears that field's error and calls
 * Changed, and it refreshes Preview when the field is printed. SaveCoreAsync splits the text back
 * into lines, gets per-field errors from StoreRules.Validate and stores the profile only when
 * there are none, and IsDirty compares the fields against _saved after the same splitting and
 * trimming.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pos.Core.Settings;

namespace Pos.Presentation.Settings;

/// <summary>The store profile settings form. It edits the store's name, phone and address, the
/// receipt's header and footer lines, and the logo printed on receipts. A live
/// <see cref="Preview"/> shows them at the till's paper width.
/// <para>It is a <see cref="SettingsFormViewModel"/>, which runs the load and save flow around
/// <see cref="LoadAsync"/>, <see cref="Reset"/> and <see cref="SaveCoreAsync"/>.</para></summary>
public sealed partial class StoreInfoViewModel : SettingsFormViewModel
{
    private readonly IStoreSetup _setup;
    /// <summary>
    /// Called on every read of PaperMm, so the width is whatever the function returns at that
    /// moment.
    /// </summary>
    private readonly Func<int> _paperMm;
    /// <summary>
    /// The last loaded or saved profile, which Reset and IsDirty both work from. Until a load
    /// succeeds, it is an empty profile with no phone, lines or logo.
    /// </summary>
    private StoreInfo _saved;

    [ObservableProperty] private string _name;
    [ObservableProperty] private string _phone;
    [ObservableProperty] private string _addressText;
    [ObservableProperty] private string _footerText;

    /// <summary>The picture printed above the store name. <c>null</c> when there is none.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasLogo), nameof(LogoSizeText))]
    [NotifyCanExecuteChangedFor(nameof(RemoveLogoCommand))]
    private ReceiptLogo? _logo;

    /// <summary>Why the last <see cref="SetLogo"/> refused its file. <c>null</c> after a pick that
    /// went through, after the logo is removed, and after a Reset.</summary>
    [ObservableProperty] private string? _logoError;

    /// <summary>Why the last save refused each field, as <see cref="StoreRules"/> reported it.
    /// <c>null</c> when the field passed, and again as soon as the field is edited.</summary>
    [ObservableProperty] private string? _nameError, _phoneError, _addressError, _headerError, _footerError;

    public StoreInfoViewModel(IStoreSetup setup, Func<int> paperMm)
    {
        _setup = setup;
        _paperMm = paperMm;
        _saved = new StoreInfo(string.Empty, null, [], [], null, null);
        // Assigns the backing fields directly, so none of the change handlers run while the object
        // is built. _headerText is declared further down but is set here too.
        _name = _phone = _addressText = _headerText = _footerText = string.Empty;
    }

    /// <summary>The receipt's header lines, as the manager typed them, one per line.</summary>
    [ObservableProperty] private string _headerText;

    /// <summary>Raised after a successful save, with the store name as it was saved.</summary>
    public event Action<string>? StoreNameSaved;

    public bool HasLogo => Logo is not null;

    /// <summary>The logo's printed size in millimetres, or the accepted formats and the largest
    /// size when there is none.</summary>
    public string LogoSizeText => Logo is { } logo
        ? $"Prints {Math.Round(logo.Width / 8d)} × {Math.Round(logo.Height / 8d)} mm, in black and white."
        : "PNG, JPG or BMP. Printed in black and white above the store name, up to 40 × 20 mm.";

    /// <summary>Takes the logo a picked file gave, or why the file was refused. A refusal leaves
    /// the current logo as it is.</summary>
    public void SetLogo(ReceiptLogo? logo, string? problem = null)
    {
        // The error is set first and always replaced, so a good pick clears an earlier refusal.
        // With no problem, a null logo clears the current one.
        LogoError = problem;
        if (problem is null) Logo = logo;
    }

    [RelayCommand(CanExecute = nameof(HasLogo))]
    private void RemoveLogo()
    {
        LogoError = null;
        Logo = null;
    }

    /// <summary>The width of the paper the till prints on, in millimetres.</summary>
    public int PaperMm => _paperMm();
    public string PaperLabel => $"{PaperMm} mm paper";

    /// <summary>The receipt's header and footer as the till would print them with the form's
    /// current text and logo, at the current paper width.</summary>
    public IReadOnlyList<PreviewLine> Preview => ReceiptPreview.Lines(
        StoreRules.PrintedHeader(Name, StoreRules.Lines(HeaderText)),
        PaperMm, StoreRules.Lines(FooterText), Logo);

    /// <summary>
    /// Both sides are compared the way Reset and SaveCoreAsync store them: name and phone trimmed,
    /// a blank phone counted as none, and text split by StoreRules.Lines. The footer is taken
    /// through PrintedFooter, as Reset shows it. For example, " Cafe " against a saved "Cafe", or a
    /// phone of spaces against a saved null, counts as unchanged. SameAs runs only when the form
    /// has a logo.
    /// </summary>
    public override bool IsDirty =>
        Name.Trim() != _saved.Name
        || (string.IsNullOrWhiteSpace(Phone) ? null : Phone.Trim()) != _saved.Phone
        || !StoreRules.Lines(AddressText).SequenceEqual(_saved.Address)
        || !StoreRules.Lines(HeaderText).SequenceEqual(_saved.Header)
        || !StoreRules.Lines(FooterText).SequenceEqual(StoreRules.PrintedFooter(_saved.Footer))
        || (Logo is not null ? !Logo.SameAs(_saved.Logo) : _saved.Logo is not null);

    public override async Task LoadAsync()
    {
        LoadError = null;
        try
        {
            // _saved is replaced only after the fetch returns. If the fetch throws, the fields and
            // _saved keep what they held before.
            _saved = await _setup.GetInfoAsync();
            Reset();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // The form still opens, and says that loading failed.
            LoadError = LoadFailed;
        }

        // These three read the width from _paperMm, which raises no notice of its own, so they are
        // refreshed after every load, whether it succeeded or failed.
        OnPropertyChanged(nameof(PaperMm));
        OnPropertyChanged(nameof(PaperLabel));
        OnPropertyChanged(nameof(Preview));
    }

    protected override void Reset()
    {
        Name = _saved.Name;
        Phone = _saved.Phone ?? string.Empty;
        AddressText = string.Join(Environment.NewLine, _saved.Address);
        HeaderText = string.Join(Environment.NewLine, _saved.Header);
        FooterText = string.Join(Environment.NewLine, StoreRules.PrintedFooter(_saved.Footer));
        Logo = _saved.Logo;
        LogoError = null;
        NameError = PhoneError = AddressError = HeaderError = FooterError = null;
    }

    /// <summary>The first field the last save found wrong, in the form's order (name, phone,
    /// address, header, footer); <c>null</c> when the save found none.</summary>
    public StoreField? FirstError { get; private set; }

    protected override async Task SaveCoreAsync()
    {
        // Name and phone go in as typed, untrimmed, so Validate sees the raw text. Trimming
        // happens only when _saved is updated after the store succeeds.
        var info = new StoreInfo(Name, Phone, StoreRules.Lines(AddressText), StoreRules.Lines(HeaderText), StoreRules.Lines(FooterText), Logo);
        var byField = StoreRules.Validate(info);
        NameError = byField.GetValueOrDefault(StoreField.Name);
        PhoneError = byField.GetValueOrDefault(StoreField.Phone);
        AddressError = byField.GetValueOrDefault(StoreField.Address);
        HeaderError = byField.GetValueOrDefault(StoreField.Header);
        FooterError = byField.GetValueOrDefault(StoreField.Footer);
        // Picks the StoreField key with the lowest enum value among the reported errors.
        FirstError = byField.Count == 0 ? null : byField.Keys.Min();
        if (byField.Count > 0)
        {
            // The field errors say what is wrong; the message area only shows as an error.
            MessageIsError = true;
            Message = null;
            return;
        }

        // If the store throws, the exception leaves this method before _saved changes, so the form
        // keeps the typed text and stays dirty.
        await _setup.SaveInfoAsync(info);
        // Keep what was saved the way IsDirty compares it: name and phone trimmed, a blank phone as none.
        _saved = info with { Name = info.Name.Trim(), Phone = string.IsNullOrWhiteSpace(info.Phone) ? null : info.Phone.Trim() };
        Reset(); // shows the trimmed text, so the form is no longer dirty
        Saved("Saved. Receipts on every counter use it from the next sale.");
        StoreNameSaved?.Invoke(_saved.Name);
    }

    /// <summary>
    /// Name is part of the printed header, so the preview is refreshed. Phone and AddressText do
    /// not appear in Preview, and their handlers leave it alone.
    /// </summary>
    partial void OnNameChanged(string value)
    {
        NameError = null;
        Changed();
        OnPropertyChanged(nameof(Preview));
    }

    partial void OnPhoneChanged(string value)
    {
        PhoneError = null;
        Changed();
    }

    partial void OnAddressTextChanged(string value)
    {
        AddressError = null;
        Changed();
    }

    partial void OnHeaderTextChanged(string value)
    {
        HeaderError = null;
        Changed();
        OnPropertyChanged(nameof(Preview));
    }

    partial void OnFooterTextChanged(string value)
    {
        FooterError = null;
        Changed();
        OnPropertyChanged(nameof(Preview));
    }

    partial void OnLogoChanged(ReceiptLogo? value)
    {
        Changed();
        OnPropertyChanged(nameof(Preview));
    }
}

/*
 * Backs a form that adds a new supplier or edits a stored one, and closes with the saved record or
 * with null when cancelled. The factories build the form empty or filled from a stored supplier,
 * whose id and row version are kept for the save. The bound fields clear their own error as they
 * are edited. SaveAsync checks any opening amount, sends a draft to the directory and routes each
 * kind of result to closing, field errors, a duplicate warning or a form error. The opening amount
 * is recorded through the optional accounts service before the save when editing, and after it
 * when adding.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pos.Core.Catalog;
using Pos.Core.Suppliers;

namespace Pos.Presentation.Suppliers;

/// <summary>What every label in the form has to say.</summary>
public sealed partial class SupplierFormViewModel : ObservableObject
{
    /// <summary>The everyday form asks only what is needed for a purchase; the rest sits behind
    /// <c>More details</c>.</summary>
    public const string AddSubtitle = "Only the name is required. Add the rest now or later.";

    /// <summary>
    /// Loads suppliers for editing and performs every save.
    /// </summary>
    private readonly ISupplierDirectory _directory;
    /// <summary>
    /// May be null, and then ShowOpening is false, so the opening field is hidden and never sent.
    /// </summary>
    private readonly ISupplierAccounts? _accounts;
    /// <summary>
    /// Null on the add path, and that null is what SaveAsync sends as the id; on the edit path it
    /// is the stored supplier's id.
    /// </summary>
    private readonly int? _id;
    /// <summary>
    /// Stays 0 when adding; when editing it is the version that was loaded, passed back with every
    /// save.
    /// </summary>
    private readonly uint _rowVersion;

    /// <summary>The id a retry reuses for the opening row, minted once per form instance.</summary>
    private readonly Guid _openingKey = Guid.NewGuid();

    /// <summary>
    /// The add path returns early, so Terms keeps its default value, IsActive stays true, every
    /// text field stays empty and RecordText stays null.
    /// </summary>
    private SupplierFormViewModel(ISupplierDirectory directory, Supplier? supplier, ISupplierAccounts? accounts = null)
    {
        _directory = directory;
        _accounts = accounts;
        if (supplier is null)
        {
            Title = "Add supplier";
            Subtitle = AddSubtitle;
            SaveLabelNormal = "Save supplier";
            return;
        }
        _id = supplier.Id;
        _rowVersion = supplier.RowVersion;
        Title = "Edit supplier";
        Subtitle = supplier.Code + " · " + supplier.Name;
        SaveLabelNormal = "Save changes";
        _name = supplier.Name;
        _contactPerson = supplier.ContactPerson ?? string.Empty;
        _mobile = supplier.Mobile ?? string.Empty;
        _otherPhone = supplier.OtherPhone ?? string.Empty;
        _email = supplier.Email ?? string.Empty;
        _address = supplier.Address ?? string.Empty;
        _city = supplier.City ?? string.Empty;
        _ntn = supplier.Ntn ?? string.Empty;
        _strn = supplier.Strn ?? string.Empty;
        _terms = supplier.Terms;
        // Invariant culture keeps the digits plain, so 45 credit days shows as "45" whatever the
        // machine's culture.
        _creditDaysText = supplier.CreditDays?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
        _notes = supplier.Notes ?? string.Empty;
        _isActive = supplier.IsActive;
        RecordText = Record(supplier);
        // Extra fields already on the record show by themselves, so nothing opens hidden.
        _showMoreDetails = new[] { _contactPerson, _otherPhone, _email, _address, _ntn, _strn, _notes }.Any(value => value.Length > 0);
    }

    /// <summary>
    /// An add form that is given no accounts service never offers the opening amount.
    /// </summary>
    public static SupplierFormViewModel ForAdd(ISupplierDirectory directory, ISupplierAccounts? accounts = null) =>
        new(directory, null, accounts);

    /// <summary>
    /// Returns null, not a form, when the directory finds no supplier with that id.
    /// </summary>
    public static async Task<SupplierFormViewModel?> ForEditAsync(
        ISupplierDirectory directory, int id, ISupplierAccounts? accounts = null)
    {
        var supplier = await directory.GetAsync(id);
        return supplier is null ? null : new SupplierFormViewModel(directory, supplier, accounts);
    }

    /// <summary>Closed with the stored supplier, or with null when abandoned.</summary>
    public event Action<Supplier?>? Closed;

    /// <summary>Emitted when errors appear, so the view scrolls the first one into sight rather
    /// than leaving a warning message saying where the mistake is, out of view.</summary>
    public event Action<SupplierField>? FocusRequested;

    public string Title { get; }
    public string Subtitle { get; }
    private string SaveLabelNormal { get; }

    /// <summary>A suspected duplicate is a warning to look again, not a hard stop: pressing the
    /// button the second time saves anyway, because the same firm is not always the same record.</summary>
    public string SaveLabel =>
        DuplicateWarning is null ? SaveLabelNormal : "Save anyway";

    public string RecordText { get; }

    /// <summary>
    /// Every PaymentTerms value, in the order the enum declares them, for the terms picker.
    /// </summary>
    public IReadOnlyList<PaymentTerms> TermsOptions { get; } = Enum.GetValues<PaymentTerms>();

    /// <summary>A starts-at outstanding amount, entered once when first taking the supplier on.
    /// Offered only to someone who can see supplier accounts and is not limited to reading them.</summary>
    public bool ShowOpening => _accounts is { CanSee: true, WhyReadOnly: null };

    /// <summary>
    /// Raw text as typed; SaveAsync parses it for checking but passes this text, not the parsed
    /// number, to AddOpeningAsync.
    /// </summary>
    [ObservableProperty] private string _openingText = string.Empty;

    [ObservableProperty] private string? _openingError;

    /// <summary>True when the form edits a stored supplier; false when it adds one.</summary>
    public bool IsEdit => _id is not null;

    public string OpeningHint => IsEdit
        ? "Only if not entered before: what you owed before the app"
        : "What you already owe this supplier";

    public string MoreDetailsLabel => ShowMoreDetails
        ? "Fewer details"
        : "More details (contact, address, tax numbers, notes)";

    /// <summary>Hidden by default: the form asks only for what a purchase needs, and the rest is
    /// there to be opened rather than met.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(MoreDetailsLabel))]
    private bool _showMoreDetails;

    [RelayCommand]
    private void ToggleDetails() => ShowMoreDetails = !ShowMoreDetails;

    [ObservableProperty]
    private string _name = string.Empty;

    [ObservableProperty]
    private string _contactPerson = string.Empty;

    [ObservableProperty]
    private string _mobile = string.Empty;

    [ObservableProperty]
    private string _otherPhone = string.Empty;

    [ObservableProperty]
    private string _email = string.Empty;

    [ObservableProperty]
    private string _address = string.Empty;

    [ObservableProperty]
    private string _city = string.Empty;

    [ObservableProperty]
    private string _ntn = string.Empty;

    [ObservableProperty]
    private string _strn = string.Empty;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsCredit), nameof(IsCash), nameof(CreditDaysHint))]
    private PaymentTerms _terms;

    [ObservableProperty]
    private string _creditDaysText = string.Empty;

    [ObservableProperty]
    private string _notes = string.Empty;

    /// <summary>
    /// A new keystroke removes any earlier rejection of the amount.
    /// </summary>
    partial void OnOpeningTextChanged(string value) => OpeningError = null;

    /// <summary>
    /// Name, Mobile and Ntn also clear DuplicateWarning, so after changing them the next press
    /// checks for duplicates again instead of saving anyway.
    /// </summary>
    partial void OnNameChanged(string value)
    {
        NameError = null;
        DuplicateWarning = null;
    }

    partial void OnContactPersonChanged(string value) => ContactPersonError = null;

    partial void OnMobileChanged(string value)
    {
        MobileError = null;
        DuplicateWarning = null;
    }

    partial void OnOtherPhoneChanged(string value) => OtherPhoneError = null;

    partial void OnEmailChanged(string value) => EmailError = null;

    partial void OnAddressChanged(string value) => AddressError = null;

    partial void OnCityChanged(string value) => CityError = null;

    partial void OnNtnChanged(string value)
    {
        NtnError = null;
        DuplicateWarning = null;
    }

    partial void OnStrnChanged(string value) => StrnError = null;

    /// <summary>
    /// Switching to credit with an empty days box fills in "30"; text already there is kept, even
    /// when switching back to cash.
    /// </summary>
    partial void OnTermsChanged(PaymentTerms value)
    {
        CreditDaysError = null;
        if (value == PaymentTerms.Credit && CreditDaysText.Length == 0)
        {
            // Setting this runs OnCreditDaysTextChanged, which clears CreditDaysError a second
            // time.
            CreditDaysText = "30";
        }
    }

    partial void OnCreditDaysTextChanged(string value) => CreditDaysError = null;

    partial void OnNotesChanged(string value) => NotesError = null;

    public bool IsCredit => Terms == PaymentTerms.Credit;
    public bool IsCash => Terms == PaymentTerms.Cash;

    public string CreditDaysHint => IsCredit ? "Days to pay after delivery, 1 to 365" : "Only for credit";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(StatusHint))]
    private bool _isActive = true;

    public string StatusHint => IsActive
        ? "Can be chosen for new purchases"
        : "Kept with its history, but not offered for new purchases";

    [ObservableProperty] private string? _nameError;
    [ObservableProperty] private string? _contactPersonError;
    [ObservableProperty] private string? _mobileError;
    [ObservableProperty] private string? _otherPhoneError;
    [ObservableProperty] private string? _emailError;
    [ObservableProperty] private string? _addressError;
    [ObservableProperty] private string? _cityError;
    [ObservableProperty] private string? _ntnError;
    [ObservableProperty] private string? _strnError;
    [ObservableProperty] private string? _creditDaysError;
    [ObservableProperty] private string? _notesError;
    [ObservableProperty] private string? _formError;

    /// <summary>
    /// SaveLabel reads this, so setting or clearing the warning also changes the button text.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SaveLabel))]
    private string? _duplicateWarning;

    /// <summary>
    /// While true, SaveCommand cannot execute, which stops a second press from starting another
    /// save while one is still running.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private bool _isBusy;

    private bool CanSave() => !IsBusy;

    private bool HasOpening
    {
        get
        {
            // Blank or whitespace-only text means no opening amount.
            if (OpeningText.Trim().Length <= 0)
            {
                return false;
            }
            // "" and "0" both mean there is nothing to take on.
            return !(
                ProductRules.TryParseAmount(
                    OpeningText, 2, out var amount) && amount == 0m);
        }
    }

    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task SaveAsync()
    {
        // The amount must parse, be above zero and be at most 9,999,999, or the save stops with an
        // error on the opening field only.
        if (ShowOpening && HasOpening)
        {
            if (!ProductRules.TryParseAmount(
                    OpeningText, 2, out var amount)
                || amount is null
                || amount <= 0
                || amount > ProductRules.MaxMoney)
            {
                OpeningError = "Enter the amount in rupees";
                return;
            }
        }
        // An edited supplier already exists, so its opening goes in first and a refusal stops the save.
        if (ShowOpening && IsEdit && HasOpening)
        {
            // The result is checked only for a refusal; any other result lets the supplier save go
            // ahead.
            var opening = await _accounts!.AddOpeningAsync(
                _openingKey, _id!.Value, OpeningText, GoodsReceiptRules.FormatDate(_accounts.Today), "Entered with the supplier");
            if (opening is LedgerResult.Refused refusal)
            {
                OpeningError = refusal.Message;
                return;
            }
        }
        // The opening steps above run before this line, so no error is shown for them until
        // FormError is cleared here.
        IsBusy = true;
        FormError = null;
        try
        {
            var draft = new SupplierDraft
            {
                Name = Name,
                ContactPerson = ContactPerson,
                Mobile = Mobile,
                OtherPhone = OtherPhone,
                Email = Email,
                Address = Address,
                City = City,
                Ntn = Ntn,
                Strn = Strn,
                Terms = Terms,
                CreditDaysText = CreditDaysText,
                Notes = Notes,
                IsActive = IsActive,
            };
            // The last argument tells the directory to accept a suspected duplicate: it is true
            // only after a warning has been shown and no Name, Mobile or Ntn edit has cleared it.
            var result = await _directory.SaveAsync(draft, _id, _rowVersion, DuplicateWarning is not null);
            switch (result)
            {
                case SaveSupplierResult.Saved saved:
                    // The row is already committed, so a failed opening must not read as the save failing.
                    if (ShowOpening && !IsEdit && HasOpening)
                    {
                        // This result is not checked, so the form closes with the saved supplier
                        // whatever the opening call returns.
                        await _accounts!.AddOpeningAsync(
                            _openingKey, saved.Supplier.Id, OpeningText,
                            GoodsReceiptRules.FormatDate(_accounts.Today), "Entered with the supplier");
                    }
                    Closed?.Invoke(saved.Supplier);
                    break;
                case SaveSupplierResult.Invalid invalid:
                    // Invalid leaves the form open; ShowErrors replaces every field error.
                    ShowErrors(invalid.Errors);
                    break;
                case SaveSupplierResult.PossibleDuplicate duplicate:
                    // The form stays open, and SaveLabel now reads "Save anyway" for the second
                    // press.
                    DuplicateWarning = duplicate.Message;
                    break;
                case SaveSupplierResult.Refused refused:
                    FormError = refused.Message;
                    break;
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Closing with null tells listeners that nothing was saved.
    /// </summary>
    [RelayCommand]
    private void Cancel() => Closed?.Invoke(null);

    /// <summary>
    /// Goes through the Terms property, so the credit-days default and the IsCredit, IsCash and
    /// CreditDaysHint notifications all follow.
    /// </summary>
    [RelayCommand]
    private void ChooseTerms(PaymentTerms terms) => Terms = terms;

    /// <summary>
    /// Every field error is assigned, so a field missing from the dictionary gets null and any
    /// stale error on it disappears; FormError is left as it is.
    /// </summary>
    private void ShowErrors(IReadOnlyDictionary<SupplierField, string> errors)
    {
        NameError = errors.GetValueOrDefault(SupplierField.Name);
        ContactPersonError = errors.GetValueOrDefault(SupplierField.ContactPerson);
        MobileError = errors.GetValueOrDefault(SupplierField.Mobile);
        OtherPhoneError = errors.GetValueOrDefault(SupplierField.OtherPhone);
        EmailError = errors.GetValueOrDefault(SupplierField.Email);
        AddressError = errors.GetValueOrDefault(SupplierField.Address);
        CityError = errors.GetValueOrDefault(SupplierField.City);
        NtnError = errors.GetValueOrDefault(SupplierField.Ntn);
        StrnError = errors.GetValueOrDefault(SupplierField.Strn);
        CreditDaysError = errors.GetValueOrDefault(SupplierField.CreditDays);
        NotesError = errors.GetValueOrDefault(SupplierField.Notes);
        // An error in a field behind More details opens them, so the mistake is in sight.
        if (errors.Keys.Any(key => key is SupplierField.ContactPerson or SupplierField.OtherPhone or SupplierField.Email
            or SupplierField.Address or SupplierField.Ntn or SupplierField.Strn or SupplierField.Notes))
        {
            // The details panel is only ever opened here, never closed, so it stays open after the
            // errors are fixed.
            ShowMoreDetails = true;
        }
        if (errors.Count > 0)
        {
            // Min picks the key with the lowest SupplierField value, so the focus goes to the
            // field that comes first in that enum's order.
            FocusRequested?.Invoke(errors.Keys.Min());
        }
    }

    /// <summary>
    /// A fixed culture gives the same English month names on every machine.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Display = System.Globalization.CultureInfo.GetCultureInfo("en-US");

    private static string Record(Supplier s)
    {
        // Produces text such as "Added by <user> on <day> <short month> <year>", with the dates
        // shown in local time.
        var text = "Added by " + s.CreatedBy + " on " + Date(s.CreatedAtUtc);
        // The "Last changed" part is added only when both the updater and the update time are
        // present.
        if (s.UpdatedBy is { } updatedBy && s.UpdatedAtUtc is { } updatedAt)
        {
            return $"{text} · Last changed by {updatedBy} on {Date(updatedAt)}";
        }
        return text;
    }

    /// <summary>
    /// Marking the value as UTC makes ToLocalTime always shift it, even when the stored Kind was
    /// Local or Unspecified.
    /// </summary>
    private static string Date(DateTime utc) =>
        DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime().ToString("d MMM yyyy", Display);

    /// <summary>
    /// Invariant culture keeps this text the same on every machine, for example "Edit supplier: "
    /// followed by the name.
    /// </summary>
    public override string ToString() =>
        string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{Title}: {Name}");
}

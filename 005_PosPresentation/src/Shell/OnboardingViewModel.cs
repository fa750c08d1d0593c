/*
 * Runs the first-run wizard as one step machine. Step picks which screen flags, title and subtitle
 * apply, and the single Submit command dispatches to the handler for the current step. Each
 * handler checks its fields with AccountRules, calls ICloudClient, and then either sets field
 * errors or Error, or moves on through Go. Most successful paths end in ActivateAsync, which
 * stores the licence and then branches to move-PC, verify, sign-in, restore or finish depending on
 * the error code or on whether cloud data exists. Email, Password and Code typed on earlier steps
 * are shared by later steps, so when they are cleared matters.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pos.Core.Licensing;
using Pos.Licensing;

namespace Pos.Presentation.Shell;

/// <summary>
/// What the first-run steps show.
/// </summary>
public sealed partial class OnboardingViewModel : ObservableObject
{
    /// <summary>
    /// Every cloud call in the wizard goes through this client; the optional delegates below are
    /// only invoked when they are not null.
    /// </summary>
    private readonly ICloudClient _cloud;
    private readonly LicenceGuard _licence;
    /// <summary>
    /// Called by FinishAsync with the activated shop; it is the last thing every successful path
    /// does.
    /// </summary>
    private readonly Func<Activated, Task>? _onActivated;
    /// <summary>
    /// Restores the latest records and returns null on success or a failure text to show;
    /// RestoreAsync treats any non-null string as failure.
    /// </summary>
    private readonly Func<IProgress<string>, Task<string?>>? _restore;
    private readonly IDailyBackups? _dailyBackups;
    private readonly Action? _restartApp;

    /// <summary>
    /// Defaults to the first RestoreOptions entry, whose null Day means the latest records rather
    /// than a daily backup.
    /// </summary>
    [ObservableProperty] private RestoreOption? _selectedRestore;

    /// <summary>
    /// Every screen flag, Title, Subtitle and CanGoBack is computed from Step, so changing it
    /// raises all of them at once.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Title), nameof(Subtitle), nameof(IsWelcome), nameof(IsRegister), nameof(IsVerify),
        nameof(IsSignIn), nameof(IsForgot), nameof(IsReset), nameof(IsRestore), nameof(IsMovePc), nameof(ShowsMoveCode), nameof(CanGoBack))]
    private OnboardingStep _step;

    /// <summary>
    /// True from a successful activation that has cloud data to restore until FinishAsync ends, so
    /// the window keeps the wait screen while a restore is still possible.
    /// </summary>
    [ObservableProperty] private bool _holdsScreen;
    [ObservableProperty] private string _ownerName;
    [ObservableProperty] private string _shopName;
    [ObservableProperty] private string _email;
    [ObservableProperty] private string _phone;
    [ObservableProperty] private BusinessType _businessType;
    [ObservableProperty] private string _addressText;
    [ObservableProperty] private string _headerText;
    [ObservableProperty] private string? _addressError;
    [ObservableProperty] private string? _headerError;
    [ObservableProperty] private string _password;
    [ObservableProperty] private string _confirmPassword;
    [ObservableProperty] private string _code;
    [ObservableProperty] private string? _ownerNameError;
    [ObservableProperty] private string? _shopNameError;
    [ObservableProperty] private string? _emailError;
    [ObservableProperty] private string? _passwordError;
    [ObservableProperty] private string? _confirmError;
    [ObservableProperty] private string? _codeError;
    [ObservableProperty] private string? _error;
    [ObservableProperty] private string? _info;

    /// <summary>
    /// Toggling this re-evaluates NotBusy for Submit, Resend and StartFresh, so they are disabled
    /// while a cloud call is running.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SubmitCommand), nameof(ResendCommand), nameof(StartFreshCommand))]
    private bool _isBusy;

    /// <summary>
    /// Set only by a successful ActivateAsync; StartFresh and RestoreAsync do nothing while it is
    /// null.
    /// </summary>
    private Activated? _activated;

    [ObservableProperty] private bool _canClose;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Subtitle))]
    private string _moveMessage;

    /// <summary>
    /// Switches the MovePc screen from asking for a code to typing it, and decides which MovePc
    /// branch Submit takes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Subtitle), nameof(ShowsMoveCode))]
    private bool _moveCodeSent;

    [ObservableProperty] private bool _showPassword;

    // What to restore, filled when this PC signed in.
    public ObservableCollection<RestoreOption> RestoreOptions { get; } = new();
    /// <summary>
    /// With only the latest-records entry there is nothing to choose; for example, latest plus two
    /// daily backups gives 3 entries and a choice.
    /// </summary>
    public bool HasRestoreChoice => RestoreOptions.Count > 1;

    private async Task LoadRestoreOptionsAsync()
    {
        // Rebuilt on every activation so options from an earlier sign-in never linger.
        RestoreOptions.Clear();
        RestoreOptions.Add(new RestoreOption(
            null,
            "Latest records",
            "Everything that reached the cloud, up to a few minutes before the old PC stopped."));
        if (_dailyBackups is not null)
        {
            try
            {
                var days = await _dailyBackups.ListAsync();
                var culture = CultureInfo.GetCultureInfo("en-US");
                // Days flagged TooNew are left out of the choices.
                foreach (var day in days.Days.Where(d => !d.TooNew))
                    RestoreOptions.Add(new RestoreOption(
                        day.Day,
                        $"Daily backup of {day.Day.ToString("ddd d MMM", culture)}",
                        $"The whole shop as it was at {day.TakenAtUtc.ToLocalTime().ToString("h:mm tt", culture)} that day."));
            }
            catch (Exception ex) when (ex is not OutOfMemoryException) { }
        }
        SelectedRestore = RestoreOptions[0];
        // HasRestoreChoice is computed from the collection and has no notification of its own, so
        // it is raised by hand after filling.
        OnPropertyChanged(nameof(HasRestoreChoice));
    }

    public IReadOnlyList<BusinessType> BusinessTypeOptions => BusinessTypes.All;

    public OnboardingViewModel(
        ICloudClient cloud, LicenceGuard licence,
        Func<Activated, Task>? activated = null,
        Func<IProgress<string>, Task<string?>>? restore = null,
        IDailyBackups? dailyBackups = null,
        Action? restartApp = null)
    {
        _cloud = cloud;
        _licence = licence;
        _onActivated = activated;
        _restore = restore;
        _dailyBackups = dailyBackups;
        _restartApp = restartApp;
        _ownerName = string.Empty;
        _shopName = string.Empty;
        _email = string.Empty;
        _phone = string.Empty;
        // A new shop starts with the "general" business type until the owner picks another.
        _businessType = BusinessTypes.Find("general");
        _addressText = string.Empty;
        _headerText = string.Empty;
        _password = string.Empty;
        _confirmPassword = string.Empty;
        _code = string.Empty;
        _moveMessage = string.Empty;
    }

    /// <summary>
    /// Raised by Go and again when a move code is sent, because Step stays the same then.
    /// </summary>
    public event Action<OnboardingStep>? StepShown;

    // ---------- what each screen shows ----------

    public bool IsWelcome => Step == OnboardingStep.Welcome;
    public bool IsRegister => Step == OnboardingStep.Register;
    public bool IsVerify => Step == OnboardingStep.Verify;
    public bool IsSignIn => Step == OnboardingStep.SignIn;
    public bool IsForgot => Step == OnboardingStep.Forgot;
    public bool IsReset => Step == OnboardingStep.Reset;
    public bool IsRestore => Step == OnboardingStep.Restore;
    public bool IsMovePc => Step == OnboardingStep.MovePc;
    public bool ShowsMoveCode => IsMovePc && MoveCodeSent;
    /// <summary>
    /// Restore has no way back because activation has already happened by then.
    /// </summary>
    public bool CanGoBack => Step is not OnboardingStep.Welcome and not OnboardingStep.Restore;

    /// <summary>
    /// The default arm covers Restore.
    /// </summary>
    public string Title => Step switch
    {
        OnboardingStep.Welcome => "Welcome to POS Desktop",
        OnboardingStep.Register => "Register your shop",
        OnboardingStep.Verify => "Confirm your email",
        OnboardingStep.SignIn => "Sign in to your shop",
        OnboardingStep.Forgot => "Forgot your password?",
        OnboardingStep.Reset => "Set a new password",
        OnboardingStep.MovePc => "Move your shop to this PC?",
        _ => "Restore your shop's records?",
    };

    /// <summary>
    /// The MovePc text depends on MoveCodeSent, which is why that property also notifies Subtitle.
    /// </summary>
    public string Subtitle => Step switch
    {
        OnboardingStep.Welcome =>
            "Register once to start your free 1-month trial. You need the internet only for this step; "
            + "after that the till works offline.",
        OnboardingStep.Register =>
            "You'll be the owner. The shop details go on your receipts; the email and password are for your "
            + "account and for setting up another PC. Cashiers sign in with a PIN.",
        OnboardingStep.Verify => $"We sent a 6-digit code to {Email.Trim()}. Type it here. Check the spam folder if it isn't in the inbox.",
        OnboardingStep.SignIn => "Use the email and password you registered with. This PC is then set up for your shop.",
        OnboardingStep.Forgot => "We'll email you a 6-digit code to set a new password.",
        OnboardingStep.Reset => $"Type the code we sent to {Email.Trim()}, and your new password.",
        OnboardingStep.MovePc => MoveCodeSent
            ? $"We sent a 6-digit code to {Email.Trim()}. Type it here to move the shop to this PC; the other PC then stops working."
            : $"{MoveMessage} We'll email you a code to make sure it's you.",
        _ => "This shop has records backed up in the cloud. Restore them onto this PC, or start with an empty shop.",
    };

    // ---------- navigation ----------

    [RelayCommand]
    private void Go(OnboardingStep step)
    {
        // Messages and field errors from the old screen are cleared before the new one appears.
        Error = Info = null;
        ClearErrors();
        Step = step;
        StepShown?.Invoke(step);
    }

    [RelayCommand]
    private void Back()
    {
        // Register, SignIn and Restore fall to Welcome; each step returns to the one that leads
        // into it.
        Go(Step switch
        {
            OnboardingStep.Verify => OnboardingStep.Register,
            OnboardingStep.Forgot => OnboardingStep.SignIn,
            OnboardingStep.Reset => OnboardingStep.Forgot,
            OnboardingStep.MovePc => OnboardingStep.SignIn,
            _ => OnboardingStep.Welcome,
        });
    }

    private bool NotBusy() => !IsBusy;

    [RelayCommand(CanExecute = nameof(NotBusy))]
    private async Task SubmitAsync()
    {
        Info = Error = null;
        ClearErrors();
        // The finally block always releases IsBusy, even when a step throws, so the buttons come
        // back.
        IsBusy = true;
        try
        {
            switch (Step)
            {
                case OnboardingStep.Register: await RegisterAsync(); break;
                case OnboardingStep.Verify: await VerifyAsync(); break;
                // The arms are tried in order, so while no move code has been sent the Code field
                // is not validated.
                case OnboardingStep.MovePc when !MoveCodeSent: await SendMoveCodeAsync(); break;
                // The guard stores the code check in CodeError; on a bad code no arm runs and only
                // that field error shows.
                case OnboardingStep.MovePc when (CodeError = AccountRules.Code(Code)) is null: await ActivateAsync(); break;
                case OnboardingStep.SignIn: await SignInAsync(); break;
                case OnboardingStep.Forgot: await ForgotAsync(); break;
                case OnboardingStep.Reset: await ResetAsync(); break;
                case OnboardingStep.Restore: await RestoreAsync(); break;
            }
        }
        finally { IsBusy = false; }
    }

    [RelayCommand(CanExecute = nameof(NotBusy))]
    private async Task ResendAsync()
    {
        Error = Info = null;
        IsBusy = true;
        try
        {
            // Resend repeats whichever call produced the current code; the MovePc branch reuses
            // the Password, which stays in memory until activation succeeds.
            var result = Step switch
            {
                OnboardingStep.Reset => await _cloud.ForgotPasswordAsync(Email.Trim()),
                OnboardingStep.MovePc => await _cloud.RequestMoveCodeAsync(new MoveCodeRequest(Email.Trim(), Password)),
                _ => await _cloud.ResendCodeAsync(Email.Trim()),
            };
            if (result.IsOk) Info = "We sent a new code. Use the newest one.";
            else Error = result.Error;
        }
        finally { IsBusy = false; }
    }

    [RelayCommand(CanExecute = nameof(NotBusy))]
    private async Task StartFreshAsync()
    {
        // Before activation there is nothing to finish, so the command does nothing.
        if (_activated is not { } found) return;
        // A copy with HasCloudData false tells the callback to start with an empty shop even
        // though records exist.
        await FinishAsync(found with { HasCloudData = false });
    }

    // ---------- steps ----------

    private async Task RegisterAsync()
    {
        OwnerNameError = AccountRules.Required(OwnerName, "owner's name");
        ShopNameError = AccountRules.Required(ShopName, "shop name");
        EmailError = AccountRules.Email(Email);
        PasswordError = AccountRules.Password(Password);
        // A mismatch is only reported once the password itself passes, so the two fields never
        // show errors at once.
        ConfirmError = PasswordError is null && ConfirmPassword != Password ? "The passwords don't match" : null;
        var address = AccountRules.SplitLines(AddressText);
        var header = AccountRules.SplitLines(HeaderText);
        AddressError = AccountRules.Lines(address, maximumLines: AccountRules.AddressLines, maximumLineLength: AccountRules.AddressLineMax, field: "address");
        HeaderError = AccountRules.Lines(header, maximumLines: AccountRules.HeaderLines, maximumLineLength: AccountRules.HeaderLineMax, field: "receipt header");
        // Every field is checked first so that all errors appear together; any single one stops
        // before the network call.
        if ((OwnerNameError ?? ShopNameError ?? EmailError ?? AddressError ?? HeaderError ?? PasswordError ?? ConfirmError) is not null) return;

        var result = await _cloud.RegisterAsync(new RegisterRequest(
            OwnerName.Trim(), ShopName.Trim(), Email.Trim(), Password,
            string.IsNullOrWhiteSpace(Phone) ? null : Phone.Trim(),
            BusinessType.Code, address, header));
        // Both of these answer "there is an account with that email"; sign-up now
        // answers the verified case, but verifications that lapsed before that fix
        // still take the sign-in road.
        if (result.ErrorCode == "email_taken") { EmailError = result.Error; return; }
        if (!result.IsOk) { Error = result.Error; return; }
        // A false Value means no code is waiting, so the wizard goes straight to activation
        // instead of Verify.
        if (!result.Value) { await ActivateAsync(); return; }
        // Cleared so a code typed earlier is not offered for the new one.
        Code = string.Empty;
        Go(OnboardingStep.Verify);
    }

    private async Task VerifyAsync()
    {
        // The code is trimmed before it is checked and sent, so stray spaces from pasting don't
        // fail it.
        if (AccountRules.Code(Code.Trim()) is { } codeProblem) { CodeError = codeProblem; return; }
        var result = await _cloud.VerifyEmailAsync(new VerifyEmailRequest(Email.Trim(), Code.Trim()));
        if (!result.IsOk)
        {
            // A network failure is not a wrong code; don't send the user off to retype it.
            if (result.Offline) Error = result.Error; else CodeError = result.Error;
            return;
        }
        await ActivateAsync();
    }

    private async Task SignInAsync()
    {
        EmailError = AccountRules.Email(Email);
        // Sign-in only requires some password; the strength and length rules apply to new
        // passwords only.
        PasswordError = Password.Length == 0 ? "Enter the password" : null;
        if ((EmailError ?? PasswordError) is not null) return;
        await ActivateAsync();
    }

    private async Task ForgotAsync()
    {
        if ((EmailError = AccountRules.Email(Email)) is not null) return;
        var result = await _cloud.ForgotPasswordAsync(Email.Trim());       // same answer whether or not the email is known
        if (!result.IsOk) { Error = result.Error; return; }
        // Clears the fields the Reset screen reuses before it appears.
        Code = Password = ConfirmPassword = string.Empty;
        Go(OnboardingStep.Reset);
        // Set after Go, because Go clears Info.
        Info = "If this email is registered, a code is on its way.";
    }

    private async Task ResetAsync()
    {
        CodeError = AccountRules.Code(Code.Trim());
        PasswordError = AccountRules.Password(Password);
        ConfirmError = PasswordError is null && ConfirmPassword != Password ? "The passwords don't match" : null;
        if ((CodeError ?? PasswordError ?? ConfirmError) is not null) return;

        var result = await _cloud.ResetPasswordAsync(new ResetPasswordRequest(Email.Trim(), Code.Trim(), Password));
        if (!result.IsOk)
        {
            // Only code problems land under the code box; everything else goes to the general
            // error line.
            if (result.ErrorCode is "bad_code" or "too_many") CodeError = result.Error;
            else Error = result.Error;
            return;
        }
        // Any failure during activation is handled by ActivateAsync's own branches.
        await ActivateAsync();                                        // signs this PC in with the new password
    }

    /// <summary>
    /// Tells the licence service this PC has the shop, then stores the token.
    /// A device-limit answer means another PC is signed in for this shop: offer to
    /// move it here by proving the change with an emailed code.
    /// Anything that then fails is reported where the admin typed it.
    /// </summary>
    private async Task ActivateAsync()
    {
        var result = await _cloud.ActivateAsync(new ActivateRequest(
            Email.Trim(), Password, _licence.DeviceId, Environment.MachineName, _licence.AppVersion,
            Step == OnboardingStep.MovePc ? Code.Trim() : null));

        ActivateResponse? response;
        // A failed call and a successful call with no body are handled the same way.
        if (!result.IsOk || (response = result.Value) is null)
        {
            // On the MovePc step a second device_limit is not rerouted but falls through to the
            // general error.
            if (result.ErrorCode == "device_limit" && Step != OnboardingStep.MovePc)
            {
                // Set before Go so the MovePc subtitle already shows the server's reason.
                MoveMessage = result.Error ?? "This shop is in use on another PC.";
                MoveCodeSent = false;
                Code = string.Empty;
                Go(OnboardingStep.MovePc);
                return;
            }
            // Only the typed code is blamed for these two answers; other failures show on the
            // general line.
            if (Step == OnboardingStep.MovePc && result.ErrorCode is "bad_code" or "validation") { CodeError = result.Error; return; }
            if (result.ErrorCode == "not_verified")
            {
                // Answer with another code and let it be typed now instead of ending the onboarding.
                _ = await _cloud.ResendCodeAsync(Email.Trim());
                Code = string.Empty;
                Go(OnboardingStep.Verify);
                return;
            }
            if (result.ErrorCode == "bad_credentials")
            {
                // The email is confirmed, so a password typed while starting onboarding (or a new
                // one just chosen) may not be the account's; ask for it again instead of ending.
                if (Step == OnboardingStep.SignIn) PasswordError = result.Error;
                else { Go(OnboardingStep.SignIn); Error = "Your email is confirmed. Sign in with your email and password to finish setting up this PC."; }
                return;
            }
            Error = result.Error;
            return;
        }

        // Held so the window keeps the wait screen and doesn't close while the records can still be restored.
        HoldsScreen = response.HasCloudData && _restore is not null;
        _licence.Activate(response, Email.Trim());
        _activated = new Activated(response.OwnerName, response.ShopName, response.HasCloudData,
            response.Phone, response.BusinessType, response.Address, response.Header);
        // Passwords are dropped once activation has succeeded.
        ConfirmPassword = Password = string.Empty;

        // The Restore step is offered only with cloud data, a restore delegate and the
        // cloud_backup feature; otherwise the wizard finishes with the data flag unchanged.
        if (response.HasCloudData && _restore is not null && _licence.Has("cloud_backup"))
        {
            await LoadRestoreOptionsAsync();
            Go(OnboardingStep.Restore);
            return;
        }
        await FinishAsync(_activated);
    }

    /// <summary>
    /// Emails the code that authorises the change, after proving the account's password.
    /// Nothing changes on the other PC while the code sits unused.
    /// </summary>
    private async Task SendMoveCodeAsync()
    {
        var result = await _cloud.RequestMoveCodeAsync(new MoveCodeRequest(Email.Trim(), Password));
        if (!result.IsOk)
        {
            Error = result.Error;
            return;
        }
        // Cleared so the box is empty when the code screen appears.
        Code = string.Empty;
        // The next Submit then validates the code and activates with it.
        MoveCodeSent = true;
        StepShown?.Invoke(OnboardingStep.MovePc);
    }

    /// <summary>
    /// Pulls the shop's records down and writes them into the local database.
    /// The window stays up with the progress line; on a failure it stays open so
    /// the cashier can read the reason and retry.
    /// </summary>
    private async Task RestoreAsync()
    {
        if (_restore is null || _activated is not { } done) return;
        // Each progress line from the restore is shown through Info while it runs.
        var progress = new Progress<string>(text => Info = text);
        // A null Day, the latest-records option, takes the _restore path below.
        var day = SelectedRestore?.Day;
        string? failure;
        try
        {
            // A chosen day comes from the daily backups; otherwise the latest records are restored.
            failure = day is { } chosen && _dailyBackups is not null
                ? await _dailyBackups.RestoreAsync(chosen, false, progress)
                : await _restore(progress);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // The restore handles its own failures; this is for one that didn't.
            failure = "The restore didn't finish. Nothing was changed on this PC. Check the internet connection, then try again.";
        }

        if (failure is not null)
        {
            // The last progress line is removed so only the failure reason shows.
            Info = null;
            Error = failure;
            return;
        }
        // Restarting comes only after FinishAsync, and only when a daily backup was restored.
        await FinishAsync(done);
        if (day is not null) _restartApp?.Invoke();
    }

    private async Task FinishAsync(Activated done)
    {
        try
        {
            if (_onActivated is not null) await _onActivated(done);
        }
        finally
        {
            // Always release the wait screen, even if finishing activation threw.
            HoldsScreen = false;
        }
    }

    /// <summary>
    /// Error and Info are not touched here; callers clear them separately.
    /// </summary>
    private void ClearErrors()
    {
        OwnerNameError = ShopNameError = EmailError = AddressError = HeaderError = PasswordError = ConfirmError = CodeError = null;
    }

    // ---------- passwords ----------

    partial void OnPasswordChanged(string value)
    {
        // These values are computed from Password, so they are raised whenever it changes.
        OnPropertyChanged(nameof(PasswordStrength));
        OnPropertyChanged(nameof(PasswordStrengthText));
        OnPropertyChanged(nameof(HasPassword));
    }

    [RelayCommand]
    private void ToggleShowPassword() => ShowPassword = !ShowPassword;

    /// <summary>
    /// 0 too short, 1 weak, 2 fair, 3 good, 4 strong.
    /// The policy is length; the strength bar only adds feedback for people who choose weak ones.
    /// </summary>
    public int PasswordStrength => Strength(Password);
    public bool HasPassword => Password.Length > 0;
    /// <summary>
    /// Any score above 3 reads as Strong.
    /// </summary>
    public string PasswordStrengthText => PasswordStrength switch
    {
        0 => $"Too short: use at least {AccountRules.MinPassword} characters",
        1 => "Weak: add numbers, symbols or capital letters",
        2 => "Fair: a longer password is harder to guess",
        3 => "Good",
        _ => "Strong",
    };

    /// <summary>
    /// Worked example: "abcdefgh" scores 1 (weak); "Abcdefgh12!x" gets 1 plus 1 each for length 12,
    /// mixed case, a digit and a symbol, which makes 5, capped to 4. Null counts as empty and
    /// scores 0.
    /// </summary>
    public static int Strength(string password)
    {
        var value = password ?? string.Empty;
        if (value.Length < AccountRules.MinPassword) return 0;
        int score = 1;
        if (value.Length >= 12) score++;
        if (value.Any(char.IsLower) && value.Any(char.IsUpper)) score++;
        if (value.Any(char.IsDigit)) score++;
        if (value.Any(c => !char.IsLetterOrDigit(c))) score++;
        return Math.Min(4, score);
    }
}

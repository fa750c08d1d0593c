/*
 * Builds a modal dialog from a StartupResult: it logs the outcome, picks a localized heading for
 * it, shows the message plus any detail or backup path, and offers Try again only for outcomes
 * that may clear up. AskRetry is the only way in, since the constructor is private; the button
 * handlers set DialogResult, which ends ShowDialog and becomes its answer.
 */
using System.Windows;
using Pos.Core.Localization;
using Pos.Infrastructure.Database;

namespace Pos.Desktop.Views;

// Shown when the store database can't be made ready — the reason says what a person
// should do: set the counter up, type the right password for this device, move to a
// newer app, or wait for the other counter to come back and retry.
public partial class StartupProblemWindow : Window
{
    private StartupProblemWindow(StartupResult result)
    {
        InitializeComponent();
        // StartFinished runs only once the window has been drawn; when Program.Guard is null, both
        // Guard calls are skipped.
        ContentRendered += (_, _) => Program.Guard?.StartFinished();
        Program.Guard?.Log(
            $"Startup problem: {result.Outcome}. {result.Message} {result.Detail}".TrimEnd());

        // Any outcome not listed gets the generic heading.
        Heading.Text = L.T(result.Outcome switch
        {
            StartupOutcome.NotConfigured => "This counter isn't set up",
            StartupOutcome.CannotConnect => "Can't reach the store database",
            StartupOutcome.NewerSchema => "Update POS Desktop on this counter",
            StartupOutcome.BackupFailed => "Database update stopped",
            StartupOutcome.LockTimeout => "Another counter is updating",
            StartupOutcome.MigrationFailed => "Database update failed",
            _ => "POS Desktop can't start",
        });
        Message.Text = L.T(result.Message);

        // Blank entries are dropped. With Detail empty and BackupFile "a.bak", the box shows the
        // single line "Backup: a.bak"; with neither, detail is empty and the box collapses.
        var lines = new[] { result.Detail,
            result.BackupFile == null ? null : $"Backup: {result.BackupFile}" }
            .Where(s => !string.IsNullOrWhiteSpace(s));
        var detail = string.Join(Environment.NewLine, lines);
        Detail.Text = detail;
        DetailBox.Visibility = detail.Length == 0 ? Visibility.Collapsed : Visibility.Visible;

        // The three outcomes that can succeed on a later attempt show Try again; the rest only
        // close.
        bool retry = result.Outcome is StartupOutcome.CannotConnect
            or StartupOutcome.BackupFailed or StartupOutcome.LockTimeout;
        RetryButton.Visibility = retry ? Visibility.Visible : Visibility.Collapsed;
        // The XAML makes RetryButton the default, so when it is hidden Enter is moved to Close.
        if (!retry) CloseButton.IsDefault = true;
    }

    // True → try again now. False → exit.
    public static bool AskRetry(StartupResult result) =>
        new StartupProblemWindow(result).ShowDialog() == true;

    private void OnRetry(object sender, RoutedEventArgs e) => DialogResult = true;
    private void OnClose(object sender, RoutedEventArgs e) => DialogResult = false;
}

/*
 * Backs a window that shows one supplier return and drives the actions on it. Every displayed
 * value and every Can gate is worked out from Detail each time it is read, so assigning a new
 * Detail after a save refreshes the whole screen through its change notifications. The user opens
 * one step at a time through Open, fills in its fields, and ConfirmAsync sends that step to
 * ISupplierReturns. A saved step closes its form, reloads the return and may print the note, while
 * a refusal leaves the form open with the message. Close backs out of an open step first;
 * otherwise it raises Closed and reports whether anything was saved.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pos.Core.Billing;
using Pos.Core.Catalog;
using Pos.Core.Suppliers;

namespace Pos.Presentation.Suppliers;

/// <summary>
/// One return and its trail. Hand-over, decision,
/// rejection, cancel, reversal, replacement and printing are each gated by
/// the rules here; the window merely obeys.
///
/// Each step of the trail opens on its own (ReturnStep), one at a time.
/// </summary>
public sealed partial class ReturnDetailsViewModel : ObservableObject
{
    /// <summary>
    /// A fixed culture keeps month names and the AM/PM marker in the trail the same, whatever
    /// culture the machine uses.
    /// </summary>
    private static readonly CultureInfo Display = CultureInfo.GetCultureInfo("en-US");
    private readonly ISupplierReturns _returns;
    /// <summary>
    /// Set after any saved step and never cleared, so Close can tell the host through Closed that
    /// it should refresh.
    /// </summary>
    private bool _changed;

    public ReturnDetailsViewModel(ISupplierReturns returns, ReturnDetail detail)
    {
        _returns = returns;
        Detail = detail;
    }

    /// <summary>True when the window should refresh what is behind it.</summary>
    public event Action<bool>? Closed;

    /// <summary>Replacement goods have arrived; the host takes over receiving them.</summary>
    public event Action<ReturnDetail>? ReplacementRequested;

    /// <summary>
    /// Every view value below reads Detail, so assigning a new Detail raises change notifications
    /// for all of them at once.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Title), nameof(StatusText), nameof(Lines),
        nameof(History), nameof(ClaimText), nameof(AgreedText), nameof(CanHandOver),
        nameof(CanDecide), nameof(CanReject), nameof(CanCancel),
        nameof(CanReceiveReplacement), nameof(CanPrint), nameof(Status),
        nameof(CanReverse), nameof(IsOneStep), nameof(ClaimCaption))]
    public partial ReturnDetail Detail { get; set; }

    /// <summary>
    /// Only one step form is shown at a time; None means no form is open.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsHandOver), nameof(IsDecide), nameof(IsReject),
        nameof(IsCancel), nameof(IsReverse), nameof(IsStepOpen))]
    public partial ReturnStep Step { get; set; }

    [ObservableProperty]
    public partial string? StepError { get; set; }

    [ObservableProperty]
    public partial string? PrintProblem { get; set; }

    /// <summary>
    /// While this is true, ConfirmCommand cannot run, so a second click cannot send the same step
    /// twice.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ConfirmCommand))]
    public partial bool IsBusy { get; set; }

    public string Title => "Return to supplier " + Detail.Return.ReturnNo;
    public string Supplier => Detail.SupplierName;
    public SupplierReturnStatus Status => Detail.Return.Status;
    public string StatusText => SupplierReturnRules.StatusText(Detail.Return);

    /// <summary>
    /// Builds a fresh list on every read, ordered by LineNo whatever order the lines are stored in.
    /// </summary>
    public IReadOnlyList<ReturnDetailLine> Lines => Detail.Return.Lines
        .OrderBy(l => l.LineNo)
        .Select(l => new ReturnDetailLine(l))
        .ToList();

    public string ClaimText => "Rs " + Money.Format(Detail.Return.ClaimTotal);

    /// <summary>
    /// What the claim value stands for: on a one-step return "off the
    /// supplier's balance", or "reversed" once that return was reversed.
    /// </summary>
    public string ClaimCaption => IsOneStep
        ? (Status == SupplierReturnStatus.Cancelled ? "reversed" : "off the supplier's balance")
        : "claim value";

    /// <summary>
    /// Null when no amount has been agreed, or for a one-step return, whose claim caption already
    /// says what happened. Only Refund reads "Refunded"; any other decision that carries an amount
    /// reads "Credit agreed".
    /// </summary>
    public string? AgreedText =>
        Detail.Return.AgreedAmount is { } agreed && !IsOneStep
            ? (Detail.Return.Decision == SupplierDecision.Refund
                    ? "Refunded "
                    : "Credit agreed ")
              + "Rs " + Money.Format(agreed)
            : null;

    /// <summary>
    /// The dated trail, in order: who did what, and when.
    /// </summary>
    public IReadOnlyList<string> History
    {
        get
        {
            // Each entry is added only when its timestamp or value is present, so a return that
            // was only set aside shows a single line.
            var r = Detail.Return;
            var history = new List<string>();

            // IsOneStep holds when CollectedBy is null and the hand-over time equals the set-aside
            // time exactly, for example when both were stamped at the same instant by one action.
            if (IsOneStep && r.SetAsideAtUtc is { } claimed)
            {
                // The goods went back on the spot and the supplier's balance
                // was credited at once, so the trail is the return and, at
                // most, its reversal.
                history.Add($"Returned by {r.SetAsideBy} on {Local(claimed)}"
                            + (Detail.CounterName.Length > 0 ? " · " + Detail.CounterName : string.Empty)
                            + $": Rs {Money.Format(r.ClaimTotal)} off the supplier's balance");

                if (r.CancelledAtUtc is { } reversed)
                {
                    // The reversal, traceable like every other move.
                    history.Add($"Reversed by {r.CancelledBy} on {Local(reversed)}"
                                + $": {r.CancelReason}. The goods came back into stock and the balance went back.");
                }
                // Returning early keeps the staged entries below from showing again; on a one-step
                // return the hand-over time matches the set-aside time, so a second line would
                // repeat it.
                return history;
            }

            if (r.SetAsideAtUtc is { } set)
            {
                history.Add($"Set aside by {r.SetAsideBy} on {Local(set)}"
                            + (Detail.CounterName.Length > 0 ? " · " + Detail.CounterName : string.Empty));
            }

            if (r.HandedOverAtUtc is { } handed)
            {
                // The supplier's reference is appended only when one was recorded.
                history.Add($"Handed over to {r.CollectedBy} by {r.HandedOverBy} on {Local(handed)}"
                            + (r.SupplierRef is not null ? " · their ref " + r.SupplierRef : string.Empty));
            }

            // The switch treats every decision other than Credit, Refund or Replacement as a
            // rejection, and every outcome except BackOnSale as a write-off.
            if (r.DecidedAtUtc is { } decided)
            {
                // The supplier's decision; for a rejected claim, also where
                // the goods went: back on sale or written off.
                string verdict = r.Decision switch
                {
                    SupplierDecision.Credit => "Credit agreed",
                    SupplierDecision.Refund => "Refunded",
                    SupplierDecision.Replacement => "Replacement agreed",
                    _ => r.Outcome == RejectedOutcome.BackOnSale
                        ? "Rejected by the supplier; put back on sale"
                        : "Rejected by the supplier; written off",
                };
                history.Add($"{verdict}, recorded by {r.DecidedBy} on {Local(decided)}"
                            + (r.DecisionNote is not null ? ": " + r.DecisionNote : string.Empty));
            }
            else if (r.DecisionNote is { } attempt)
            {
                // A rejected claim that is being tried again:
                // the rejection is remembered even before the second claim closes.
                history.Add("Rejected once; trying again: " + attempt);
            }

            // The receipt number comes from Detail rather than from the return record.
            if (Detail.ReplacementReceiptNo is { } receiptNo)
            {
                history.Add("Replacement received on " + receiptNo);
            }

            if (r.CancelledAtUtc is { } cancelled)
            {
                history.Add($"Cancelled by {r.CancelledBy} on {Local(cancelled)}: {r.CancelReason}. The goods went back into stock.");
            }

            return history;
        }
    }

    /// <summary>
    /// Every action gate also requires WhyReadOnly to be null, so a single read-only reason from
    /// the service turns all of them off. Hand-over needs a held return with no decision yet.
    /// </summary>
    public bool CanHandOver => Status == SupplierReturnStatus.Held
        && Detail.Return.Decision == SupplierDecision.Pending
        && _returns.WhyReadOnly is null;

    public bool CanDecide => Status == SupplierReturnStatus.HandedOver
        && Detail.Return.Decision == SupplierDecision.Pending
        && _returns.WhyReadOnly is null;

    /// <summary>
    /// Rejection is open both before and after hand-over, as long as no decision has been recorded.
    /// </summary>
    public bool CanReject => Status is SupplierReturnStatus.Held or SupplierReturnStatus.HandedOver
        && Detail.Return.Decision == SupplierDecision.Pending
        && _returns.WhyReadOnly is null;

    /// <summary>
    /// Cancelling follows exactly the hand-over rule, so it is possible only until the goods are
    /// handed over.
    /// </summary>
    public bool CanCancel => CanHandOver;

    /// <summary>
    /// A replacement needs a Replacement decision while the status is still Held or HandedOver.
    /// </summary>
    public bool CanReceiveReplacement => Status is SupplierReturnStatus.Held or SupplierReturnStatus.HandedOver
        && Detail.Return.Decision == SupplierDecision.Replacement
        && _returns.WhyReadOnly is null;

    /// <summary>
    /// Printing needs only a return number, so it stays possible even while the service reports
    /// read-only.
    /// </summary>
    public bool CanPrint => Detail.Return.ReturnNo is not null;

    /// <summary>
    /// The return went back the moment the goods were set aside: there is
    /// no collection step between.
    /// </summary>
    public bool IsOneStep => Detail.Return.CollectedBy is null
        && Detail.Return.HandedOverAtUtc is { } collected
        && Detail.Return.SetAsideAtUtc is { } claimed
        && collected == claimed;

    /// <summary>
    /// A one-step return credited at once can be reversed.
    /// </summary>
    public bool CanReverse => IsOneStep
        && Status == SupplierReturnStatus.Closed
        && Detail.Return.Decision == SupplierDecision.Credit
        && _returns.WhyReadOnly is null;

    public bool IsReverse => Step == ReturnStep.Reverse;
    public bool IsHandOver => Step == ReturnStep.HandOver;
    public bool IsDecide => Step == ReturnStep.Decide;
    public bool IsReject => Step == ReturnStep.Reject;
    public bool IsCancel => Step == ReturnStep.Cancel;
    public bool IsStepOpen => Step != ReturnStep.None;
    /// <summary>
    /// Only Credit and Refund carry an amount, which tells the view when AmountText matters.
    /// </summary>
    public bool NeedsAmount => Decision is SupplierDecision.Credit or SupplierDecision.Refund;

    [ObservableProperty]
    public partial string CollectedBy { get; set; } = string.Empty;

    /// <summary>
    /// Typing clears the last refusal, so an old message does not sit beside new input.
    /// </summary>
    partial void OnCollectedByChanged(string value) => StepError = null;

    [ObservableProperty]
    public partial string SupplierRef { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to on, and it is read only after a saved hand-over.
    /// </summary>
    [ObservableProperty]
    public partial bool PrintNote { get; set; } = true;

    /// <summary>
    /// Starts at Credit, so NeedsAmount is true on a fresh form.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NeedsAmount))]
    public partial SupplierDecision Decision { get; set; } = SupplierDecision.Credit;

    [ObservableProperty]
    public partial string AmountText { get; set; } = string.Empty;

    partial void OnAmountTextChanged(string value) => StepError = null;

    /// <summary>
    /// Nullable and passed as it stands to RejectAsync; it starts at WrittenOff.
    /// </summary>
    [ObservableProperty]
    public partial RejectedOutcome? RejectOutcome { get; set; } = RejectedOutcome.WrittenOff;

    [ObservableProperty]
    public partial string NoteText { get; set; } = string.Empty;

    /// <summary>
    /// Opens one step, with whatever it needs laid out: for the decision,
    /// the claim total pre-filled as the amount when none was entered yet.
    /// </summary>
    [RelayCommand]
    private void Open(ReturnStep step)
    {
        // Both messages are cleared so that a message from an earlier step never shows under the
        // new one.
        StepError = null;
        PrintProblem = null;
        Step = step;

        // Fills the amount only when the field is empty, so an amount typed earlier survives
        // closing and reopening the decision form.
        if (step == ReturnStep.Decide && AmountText.Length == 0)
        {
            AmountText = ProductRules.FormatAmount(Detail.Return.ClaimTotal);
        }
    }

    [RelayCommand]
    private void ChooseDecision(SupplierDecision decision) => Decision = decision;

    [RelayCommand]
    private void ChooseOutcome(RejectedOutcome? outcome) => RejectOutcome = outcome;

    private bool CanConfirm() => !IsBusy;

    [RelayCommand(CanExecute = nameof(CanConfirm))]
    private async Task ConfirmAsync()
    {
        IsBusy = true;
        StepError = null;
        try
        {
            long id = Detail.Return.Id;
            // Step is read at the moment of confirming, and each step passes only the fields it
            // uses. AmountText goes as raw text, and any refusal comes back as a message.
            SupplierReturnResult result = Step switch
            {
                ReturnStep.HandOver => await _returns.HandOverAsync(id, CollectedBy, SupplierRef),
                ReturnStep.Decide => await _returns.DecideAsync(id, Decision, AmountText, NoteText),
                ReturnStep.Reject => await _returns.RejectAsync(id, RejectOutcome, NoteText),
                ReturnStep.Cancel => await _returns.CancelAsync(id, NoteText),
                ReturnStep.Reverse => await _returns.ReverseAsync(id, NoteText),
                _ => null!,
            };

            switch (result)
            {
                case SupplierReturnResult.Saved:
                    // Captured before Step is reset below, because after that it no longer says
                    // which step was saved.
                    bool printAfter = Step == ReturnStep.HandOver && PrintNote;
                    _changed = true;
                    Step = ReturnStep.None;
                    // Only NoteText is cleared; CollectedBy, SupplierRef and AmountText keep their
                    // values for the next time a step opens.
                    NoteText = string.Empty;

                    var refreshed = await _returns.GetAsync(id);
                    // If the reload returns null, the previous detail stays, so the screen keeps
                    // showing the return.
                    Detail = refreshed ?? Detail;

                    if (printAfter)
                    {
                        // Printing runs after the reload, and any problem it reports is shown on
                        // its own without undoing the save.
                        PrintProblem = await _returns.PrintNoteAsync(id);
                    }
                    break;

                case SupplierReturnResult.Refused refused:
                    // The step stays open with the message, so the user can correct it and confirm
                    // again.
                    StepError = refused.Message;
                    break;
            }
        }
        finally
        {
            // Runs even when a call throws, so the confirm button is never left disabled.
            IsBusy = false;
        }
    }

    /// <summary>
    /// Prints from the current detail; a null result clears any earlier print problem.
    /// </summary>
    [RelayCommand]
    private async Task PrintAsync() => PrintProblem = await _returns.PrintNoteAsync(Detail.Return.Id);

    [RelayCommand]
    private void ReceiveReplacement()
    {
        // Checks the gate again, so a stale button cannot ask for a replacement that the rules no
        // longer allow.
        if (CanReceiveReplacement)
        {
            ReplacementRequested?.Invoke(Detail);
        }
    }

    /// <summary>
    /// Closing first backs out of an open step, before it closes the window:
    /// no one loses an open form to a stray click.
    /// </summary>
    [RelayCommand]
    private void Close()
    {
        if (IsStepOpen)
        {
            Step = ReturnStep.None;
            // Leaving a step drops its error but keeps the values already typed into its fields.
            StepError = null;
            return;
        }

        Closed?.Invoke(_changed);
    }

    /// <summary>
    /// When something happened to a return: in this
    /// venue's local time, so the trail is the one the users remember.
    /// </summary>
    private static string Local(DateTime utc)
        => DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime()
            .ToString("d MMM yyyy, h:mm tt", Display);
}

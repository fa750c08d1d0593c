/*
 * Runs label print jobs one at a time for the whole shell. Each request is saved through the job
 * store before any printing, and later jobs wait in a first-in, first-out queue. EnqueueAsync
 * either makes the job Current and drives RunAsync, or queues it behind the job already present.
 * RunAsync fetches batches from LabelJobRunner on a worker thread and stops when a batch pauses.
 * When a job completes or a cancel is pending, it calls EndAsync, which writes the result, raises
 * JobEnded and promotes the next waiting job so the same loop keeps going. Only Resume and Cancel
 * leave a pause, and both read the count the cashier typed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pos.Core.Labels;

namespace Pos.Presentation.Products;

/// <summary>
/// Stateful print queue that lives across the whole shell, not one page: a job that
/// jams keeps printing and keeps recording after the cashier navigates away, and the
/// result is readable on whichever screen is current once it finishes.
///
/// One job is active at a time; started jobs queue behind it in request order. Every
/// job is persisted before it starts, so anything this object forgets is recoverable.
/// </summary>
public sealed partial class LabelPrintQueue : ObservableObject
{
    private readonly ILabelJobStore _store;
    private readonly LabelJobRunner _runner;
    private readonly Queue<LabelJobItem> _waiting = new();
    /// <summary>
    /// Created on the first run and replaced in EndAsync after every job, so each new job starts
    /// with a fresh token.
    /// </summary>
    private CancellationTokenSource? _cancel;
    /// <summary>
    /// Keeps RunAsync to a single loop at a time.
    /// </summary>
    private bool _running;

    public LabelPrintQueue(ILabelPort port, ILabelJobStore store)
    {
        _store = store;
        _runner = new LabelJobRunner(port, store);
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsVisible), nameof(StatusText), nameof(IsActive),
                              nameof(HasCurrent))]
    private LabelJobItem? _current;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText), nameof(IsActive))]
    [NotifyCanExecuteChangedFor(nameof(ResumeCommand))]
    private bool _isPaused;

    [ObservableProperty]
    private string? _pauseMessage;

    /// <summary>The count the cashier typed after a jam; kept as text and parsed when it's used.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ResumeCommand))]
    private string _printedText = "0";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsVisible), nameof(HasResult))]
    private string? _resultText;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(WaitingText))]
    private int _waitingCount;

    /// <summary>
    /// The control belongs to the app, not one page - so any page it's on can show it.
    /// A finished job's result stays until the cashier starts their next one or
    /// dismisses it.
    /// </summary>
    public bool IsVisible => Current is not null || ResultText is not null;

    public bool HasCurrent => Current is not null;

    public bool HasResult => ResultText is not null;

    /// <summary>
    /// False while paused, so a jammed job counts as present but not active.
    /// </summary>
    public bool IsActive => Current is not null && !IsPaused;

    /// <summary>Set only while something waits - a quiet one-liner, not another progress bar.</summary>
    public string? WaitingText => WaitingCount switch
    {
        0 => null,
        1 => "1 more job waiting",
        _ => $"{WaitingCount} more jobs waiting"
    };

    public string StatusText =>
        Current is { } job
            ? $"{(IsPaused ? "Paused" : "Printing")} " +
              $"{LabelQuantity.Format(job.ConfirmedPrinted)} of {LabelQuantity.Format(job.Request.Count)} " +
              $"· {job.Request.ProductName}"
            : string.Empty;

    /// <summary>Raised when a job ends, for any reason — the label dialog mirrors Finish/Cancel into the sale here.</summary>
    public event EventHandler<LabelJobItem>? JobEnded;

    /// <summary>
    /// Persists the request first — it's durable before the printer hears of it —
    /// then starts it now or after whatever is running. Failures end up in
    /// <see cref="ResultText"/> rather than being thrown.
    /// </summary>
    public async Task EnqueueAsync(LabelPrintRequest request)
    {
        long id;
        try
        {
            // If saving throws, nothing is queued or started and the exception goes no further.
            id = await _store.CreateAsync(request);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // The printer never heard of the job - say so, and never start a job
            // that isn't durable.
            if (Current is null)
            {
                // Set only when no job is current.
                ResultText = "The label job couldn't be saved, so nothing was printed. Try again.";
            }
            return;
        }

        var item = new LabelJobItem(id, request);
        if (Current is null)
        {
            // Clears the previous job's result so the control shows the new job instead.
            ResultText = null;
            Current = item;
            // Awaited, so this call returns only once this job and any queued behind it have
            // finished, or one of them pauses.
            await RunAsync();
        }
        else
        {
            // A current job, running or paused, keeps this one waiting; a running loop picks it up
            // in EndAsync, a paused job only after Resume or Cancel.
            _waiting.Enqueue(item);
            WaitingCount = _waiting.Count;
        }
    }

    private async Task RunAsync()
    {
        // Returns at once if a loop is already printing, so no second batch runs in parallel.
        if (_running || Current is null)
        {
            return;
        }

        _running = true;
        _cancel ??= new CancellationTokenSource();
        try
        {
            while (true)
            {
                // Re-read on each pass because EndAsync swaps Current for the next waiting job, so
                // one loop drains the whole queue.
                var job = Current;
                if (job is null)
                {
                    break;
                }

                // A cancel requested during the last batch is seen here, before another batch
                // starts; EndAsync then promotes the next job and the loop carries on with it.
                if (_cancel.IsCancellationRequested)
                {
                    await EndAsync(job, cancelled: true);
                    continue;
                }

                LabelStep step;
                try
                {
                    // Off the UI thread. The cancellation token isn't passed in: a
                    // cancel takes effect between batches, never in the middle of one.
                    step = await Task.Run(
                        () => _runner.PrintNextBatchAsync(job.Id, job.Request, job.ConfirmedPrinted));
                }
                catch (Exception e) when (e is not OutOfMemoryException)
                {
                    // The tick write failed: pause rather than guess - the
                    // persisted ConfirmedPrinted stays behind what was really sent.
                    step = new LabelStep(
                        LabelStepOutcome.Paused, job.ConfirmedPrinted,
                        $"The job's progress couldn't be saved ({e.Message}). " +
                        $"About {LabelQuantity.Format(job.ConfirmedPrinted)} printed. Check the roll.");
                }

                // After a failed save the step carries the old count, so this leaves it unchanged.
                job.ConfirmedPrinted = step.ConfirmedPrinted;
                // ConfirmedPrinted lives on the job item, so StatusText is raised by hand.
                OnPropertyChanged(nameof(StatusText));

                if (step.Outcome == LabelStepOutcome.Paused)
                {
                    PauseMessage = step.Message;
                    // Prefilled with the estimate so a clean cut costs the cashier
                    // nothing; they correct it if the roll said otherwise.
                    PrintedText = job.ConfirmedPrinted.ToString(CultureInfo.InvariantCulture);
                    IsPaused = true;
                    // Current stays set; the finally clears _running, so Resume or Cancel can call
                    // RunAsync again.
                    break;
                }

                // Any other outcome loops on to the next batch of the same job.
                if (step.Outcome == LabelStepOutcome.Done)
                {
                    await EndAsync(job, cancelled: false);
                }
            }
        }
        finally
        {
            _running = false;
        }
    }

    /// <summary>Ends the current job with a result on every path, then moves on to the next waiting job.</summary>
    private async Task EndAsync(LabelJobItem job, bool cancelled)
    {
        if (cancelled)
        {
            // The persisted marker stops a restart re-asking the question this
            // answer already gave.
            await _runner.CancelAsync(job.Id, job.ConfirmedPrinted);
            ResultText = LabelJobRunner.CancelledText(job.ConfirmedPrinted, job.Request.Count);
        }
        else
        {
            // Reports the requested count, not ConfirmedPrinted; a request of 1 gets the singular
            // text.
            ResultText = job.Request.Count == 1
                ? "Printed 1 label."
                : "Printed " + LabelQuantity.Format(job.Request.Count) + " labels.";
        }

        // Raised before the next job is promoted, so handlers get the ended job with its final
        // count.
        JobEnded?.Invoke(this, job);

        // Pause state is cleared here too, so a cancel made from a pause leaves no stale message
        // for the next job.
        IsPaused = false;
        PauseMessage = null;
        _cancel = new CancellationTokenSource();
        // Null when nothing waits, which ends RunAsync's loop.
        Current = _waiting.Count > 0 ? _waiting.Dequeue() : null;
        WaitingCount = _waiting.Count;
    }

    private bool CanResume()
    {
        if (!IsPaused)
        {
            return false;
        }

        var job = Current;
        var typed = ParsePrinted();
        // Typing the full count, e.g. 80 of 80, disables Resume since nothing is left to print;
        // Cancel still accepts it.
        return job is not null && typed is { } n && n < job.Request.Count;
    }

    /// <summary>"0" is always accepted: "I know nothing printed" is a valid answer to "how many of these 80 printed?".</summary>
    private int? ParsePrinted() =>
        PrintedText.Trim() == "0"
            ? 0
            : LabelQuantity.TryParse(PrintedText, out var n, out _) ? n : null;

    [RelayCommand(CanExecute = nameof(CanResume))]
    private async Task ResumeAsync()
    {
        var job = Current;
        // The same conditions as CanResume, checked again when the command runs.
        if (job is not { } item || ParsePrinted() is not { } typed || typed >= item.Request.Count)
        {
            return;
        }

        // The typed count replaces the estimate, up or down, and the next batch starts from it.
        item.ConfirmedPrinted = typed;
        IsPaused = false;
        PauseMessage = null;
        // await, not fire-and-forget, so the command stays busy while the job prints.
        await RunAsync();
    }

    /// <summary>
    /// Works while paused too: the count the cashier typed replaces the estimate
    /// before the job ends. While printing, the cancel takes effect before the next
    /// batch.
    /// </summary>
    [RelayCommand]
    private async Task CancelAsync()
    {
        var job = Current;
        if (job is null)
        {
            return;
        }

        // No loop is running during a pause, so the job is ended here directly.
        if (IsPaused)
        {
            // Unlike Resume, the full count is accepted here; an entry that doesn't parse keeps
            // the estimate.
            if (ParsePrinted() is { } typed && typed <= job.Request.Count)
            {
                job.ConfirmedPrinted = typed;
            }

            await EndAsync(job, cancelled: true);
            // Starts the next waiting job, if EndAsync promoted one.
            await RunAsync();
            return;
        }

        // Only signals the token. If the batch in flight completes, the job ends as printed; if it
        // pauses, the request stays pending and the next RunAsync ends the job as cancelled.
        _cancel?.Cancel();
    }

    /// <summary>
    /// Hides a finished job's result (and with it the control, when nothing is
    /// printing). A cancelled result stays visible until the cashier starts next
    /// work or dismisses it.
    /// </summary>
    [RelayCommand]
    private void Dismiss() => ResultText = null;
}

/*
 * Prints a label job one batch at a time for the label queue. PrintNextBatchAsync checks the
 * printer, builds the next batch of identical labels in the printer's language with its offsets,
 * sends it through the port and records the new running total, so a job that stops part-way
 * resumes from what was confirmed. A printer that isn't ready, a label that can't be built or a
 * send that fails pauses the job with a sentence for the cashier instead of throwing; only a
 * failed progress write reaches the caller. CancelAsync records a cancelled job, and
 * CancelledText words its result.
 */
using System.Globalization;
using Pos.Core.Billing;
using Pos.Core.Settings;

namespace Pos.Core.Labels;

/// <summary>
/// The printing step behind the label queue: one batch per call, with the job's progress saved
/// after every batch. Holds no state of its own between calls.
/// </summary>
public sealed class LabelJobRunner
{
    /// <summary>
    /// Labels sent in one printer job. A jam or a dropped connection leaves at most this many in
    /// doubt for the cashier to count, and a cancel waits for at most one batch, about a quarter
    /// of a minute on a typical thermal label printer.
    /// </summary>
    public const int BatchSize = 50;

    private const string DocumentName = "POS labels";

    private readonly ILabelPort _port;
    private readonly ILabelJobStore _store;

    /// <summary>A runner that prints through <paramref name="port"/> and records progress in
    /// <paramref name="store"/>.</summary>
    public LabelJobRunner(ILabelPort port, ILabelJobStore store)
    {
        _port = port;
        _store = store;
    }

    /// <summary>
    /// Prints the next batch of job <paramref name="jobId"/>, starting after
    /// <paramref name="confirmedPrinted"/> labels. Returns <see cref="LabelStepOutcome.Printed"/>
    /// when labels remain, <see cref="LabelStepOutcome.Done"/> when the job is complete, or
    /// <see cref="LabelStepOutcome.Paused"/> with a message when the printer isn't ready, the
    /// label can't be built or the send fails; each outcome is saved as Printing, Done or Paused.
    /// A failure to save progress is thrown.
    /// </summary>
    public async Task<LabelStep> PrintNextBatchAsync(long jobId, LabelPrintRequest request, int confirmedPrinted)
    {
        ArgumentNullException.ThrowIfNull(request);
        var done = Math.Max(0, confirmedPrinted);
        if (done >= request.Count)
        {
            // Nothing left, e.g. after a resume that typed the full count: finish without sending.
            await _store.SaveProgressAsync(jobId, done, LabelJobStatus.Done);
            return new LabelStep(LabelStepOutcome.Done, done, null);
        }

        var check = _port.Check(request.PrinterName);
        if (!check.IsReady)
        {
            return await PauseAsync(jobId, done, check.Message);
        }

        var batch = Math.Min(BatchSize, request.Count - done);
        byte[] data;
        try
        {
            // Priced as the preview shows it, e.g. "Rs 1,450".
            var label = new LabelContent(request.StoreName, request.ProductName, request.Barcode,
                "Rs " + Money.Format(request.Price));
            data = LabelRules.Commands(label, request.Size, request.Language,
                request.OffsetXMm, request.OffsetYMm, batch);
        }
        catch (ArgumentException)
        {
            // Code 128 refuses characters outside printable ASCII. That fails the same way every
            // time, so the message steers the cashier to cancel rather than resume.
            return await PauseAsync(jobId, done,
                $"The barcode \"{request.Barcode}\" can't be printed as Code 128. Cancel the job and correct the product's barcode.");
        }

        try
        {
            _port.Send(request.PrinterName, DocumentName, data);
        }
        catch (Exception e) when (e is not OperationCanceledException and not OutOfMemoryException)
        {
            // Nothing from this batch is counted: the cashier checks the roll and corrects the
            // count before resuming.
            return await PauseAsync(jobId, done,
                $"The label printer \"{request.PrinterName}\" didn't take the labels ({e.Message}). " +
                $"{Count(done)} of {Count(request.Count)} printed before this. Check the printer and the roll, then resume.");
        }

        var printed = done + batch;
        var finished = printed >= request.Count;
        await _store.SaveProgressAsync(jobId, printed, finished ? LabelJobStatus.Done : LabelJobStatus.Printing);
        return new LabelStep(finished ? LabelStepOutcome.Done : LabelStepOutcome.Printed, printed, null);
    }

    /// <summary>Records job <paramref name="jobId"/> as Cancelled with
    /// <paramref name="confirmedPrinted"/> labels printed. A failed write is thrown.</summary>
    public Task CancelAsync(long jobId, int confirmedPrinted) =>
        _store.SaveProgressAsync(jobId, Math.Max(0, confirmedPrinted), LabelJobStatus.Cancelled);

    /// <summary>
    /// The result line for a cancelled job, with grouped counts: "Cancelled after 40 of 100
    /// labels." or, for a single label, "Cancelled after 0 of 1 label."
    /// </summary>
    public static string CancelledText(int printed, int requested) =>
        $"Cancelled after {Count(printed)} of {Count(requested)} {(requested == 1 ? "label" : "labels")}.";

    private async Task<LabelStep> PauseAsync(long jobId, int confirmedPrinted, string message)
    {
        await _store.SaveProgressAsync(jobId, confirmedPrinted, LabelJobStatus.Paused);
        return new LabelStep(LabelStepOutcome.Paused, confirmedPrinted, message);
    }

    /// <summary>A label count with thousands separators, e.g. "1,000", whatever the PC's culture.</summary>
    private static string Count(int count) => count.ToString("N0", CultureInfo.InvariantCulture);
}

/*
 * Runs LabelPrintQueue against an in-memory printer port and job store. The port can jam on a
 * chosen send, report offline, or call back after each send. The store records every progress
 * write so the tests can compare the exact sequence of confirmed counts and statuses. The saved
 * counts move in steps of 50, so each send carries a batch of up to 50 labels. A paused job waits
 * for the cashier to type how many labels really printed, then resumes or is cancelled from that
 * count.
 */
using Pos.Core.Labels;
using Pos.Core.Sales;
using Pos.Core.Settings;
using Pos.Presentation.Products;
using Xunit;
using static Pos.Core.Labels.LabelJobStatus;

namespace Pos.Tests.Presentation;

public class LabelPrintQueueTests
{
    /// <summary>A label printer that answers Check with <see cref="State"/> and counts what it is sent.</summary>
    private sealed class Port : ILabelPort
    {
        /// <summary>
        /// Check reports Ready only in this state; any other state gives the offline message that
        /// the queue shows as its pause reason.
        /// </summary>
        public PrinterState State = PrinterState.Ready;
        public int Sends;
        /// <summary>
        /// Receives the 1-based send number after it is counted, so n =&gt; n == 2 fails only the
        /// second send, and any later retries go through.
        /// </summary>
        public Func<int, bool> Jams = _ => false;
        /// <summary>
        /// Runs after a send succeeds, which lets a test act on the queue while a batch is in
        /// flight.
        /// </summary>
        public Action? OnSend;

        public PrinterCheck Check(string printerName) =>
            new(State, printerName, State == PrinterState.Ready ? "Ready" : "The label printer is offline.");

        public void Send(string printerName, string documentName, byte[] data)
        {
            Assert.NotEmpty(data);
            // The exception message becomes part of the queue's PauseMessage.
            if (Jams(++Sends)) throw new IOException("paper jam");
            OnSend?.Invoke();
        }
    }

    /// <summary>Keeps jobs in memory and every progress write in order.</summary>
    private sealed class Store : ILabelJobStore
    {
        private long _next;
        /// <summary>
        /// Job ids start at 1 and rise by one per CreateAsync, which is why the expected tuples use
        /// 1L and 2L.
        /// </summary>
        public readonly List<(long Job, int Printed, LabelJobStatus Status)> Saved = [];

        public Task<long> CreateAsync(LabelPrintRequest request, CancellationToken ct = default) =>
            Task.FromResult(++_next);

        public Task SaveProgressAsync(long jobId, int confirmedPrinted, LabelJobStatus status, CancellationToken ct = default)
        {
            // The list is locked because progress may be saved from a thread other than the
            // test's.
            lock (Saved) Saved.Add((jobId, confirmedPrinted, status));
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Only the label count changes between tests; every other field stays fixed.
    /// </summary>
    private static LabelPrintRequest Request(int count) => new(7, "Tapal Danedar", "8964000123456", 1450m,
        "ZDesigner GK420t", LabelSizes.Find(LabelSizes.DefaultId), "Corner Shop", LabelLanguage.Zpl, 0m, 0m, count);

    [Fact]
    public async Task A_jammed_job_pauses_and_resumes_from_the_count_the_cashier_typed()
    {
        // The first batch of 50 prints and is saved as Printing, then the second send throws, so
        // the job pauses at a confirmed 50 of 120.
        var port = new Port { Jams = n => n == 2 };
        var store = new Store();
        var queue = new LabelPrintQueue(port, store);

        await queue.EnqueueAsync(Request(120));

        Assert.True(queue.IsPaused);
        Assert.Contains("paper jam", queue.PauseMessage);
        Assert.Equal("50", queue.PrintedText);
        Assert.Equal("Paused 50 of 120 · Tapal Danedar", queue.StatusText);

        queue.PrintedText = "120";                          // nothing left to print: only Cancel takes it
        Assert.False(queue.ResumeCommand.CanExecute(null));
        // With 60 typed, 60 labels remain. A batch of 50 brings the total to 110 (Printing), and a
        // final 10 reaches 120 (Done).
        queue.PrintedText = "60";
        await queue.ResumeCommand.ExecuteAsync(null);

        Assert.Null(queue.Current);
        Assert.Equal("Printed 120 labels.", queue.ResultText);
        Assert.Equal([(1L, 50, Printing), (1L, 50, Paused), (1L, 110, Printing), (1L, 120, Done)], store.Saved);
    }

    [Fact]
    public async Task Cancelling_a_paused_job_records_the_typed_count_and_starts_the_waiting_one()
    {
        // While offline, the job pauses before any send and is saved as Paused at 0.
        var port = new Port { State = PrinterState.Offline };
        var store = new Store();
        var queue = new LabelPrintQueue(port, store);
        var results = new List<string?>();
        queue.JobEnded += (_, _) => results.Add(queue.ResultText);

        await queue.EnqueueAsync(Request(80));
        Assert.Equal("The label printer is offline.", queue.PauseMessage);
        // EnqueueAsync returns even though the first job is still paused; the second job waits
        // behind it and nothing is sent.
        await queue.EnqueueAsync(Request(5));
        Assert.Equal("1 more job waiting", queue.WaitingText);
        Assert.Equal(0, port.Sends);

        port.State = PrinterState.Ready;
        queue.PrintedText = "30";
        await queue.CancelCommand.ExecuteAsync(null);

        // JobEnded fires once per finished job. Cancelling records the typed 30, and the waiting
        // job then prints in full.
        Assert.Equal(["Cancelled after 30 of 80 labels.", "Printed 5 labels."], results);
        Assert.Equal([(1L, 0, Paused), (1L, 30, Cancelled), (2L, 5, Done)], store.Saved);
        Assert.Null(queue.Current);
    }

    [Fact]
    public async Task A_cancel_while_printing_ends_the_job_after_the_batch_in_flight()
    {
        // The send callback needs the queue, so the variable is declared first and assigned before
        // any send can run.
        LabelPrintQueue queue = null!;
        var port = new Port { OnSend = () => queue.CancelCommand.Execute(null) };
        var store = new Store();
        queue = new LabelPrintQueue(port, store);

        await queue.EnqueueAsync(Request(120));

        // The cancel arrives during the first send, so that batch of 50 counts and no second batch
        // is sent.
        Assert.Equal(1, port.Sends);
        Assert.Equal("Cancelled after 50 of 120 labels.", queue.ResultText);
        Assert.Equal([(1L, 50, Printing), (1L, 50, Cancelled)], store.Saved);
    }
}

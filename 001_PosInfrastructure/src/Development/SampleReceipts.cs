/*
 * Simulates a receipt printer, recording what it would print instead of driving hardware. Tests
 * steer it through two properties. FailNextWith makes the next print throw once. State picks which
 * spooler status CheckAsync reports, and that status goes through the shared
 * ReceiptPrinterMessages.Check. PrintAsync first runs that check, then renders the bill twice, as
 * display text and as bytes, and records its bill number. PrintReturnAsync only renders
 * refund-note text into PrintedReturns.
 */
using Pos.Core.Sales;
using Pos.Core.Settings;
using Pos.Infrastructure.Printing;


namespace Pos.Infrastructure.Development;

/// <summary>
/// Fake receipt printer for UI work: keeps a copy of the last printed bill so the
/// screen can show it. Never touches real hardware.
/// </summary>
public sealed class SampleReceipts : IReceiptPrinter
{
    /// <summary>
    /// Lines given to every text and byte builder, so bills and refund notes open the same way.
    /// </summary>
    private static readonly string[] Header =
        ["Sample Mart", "Shop 1, Market Road, Example Town", "Tel 000 0000 0000"];

    /// <summary>
    /// Returned by both print methods as the printer used; CheckAsync withholds it when State is
    /// NotSetUp.
    /// </summary>
    private string _printerName;

    /// <summary>
    /// Bill numbers, one per successful PrintAsync, in print order.
    /// </summary>
    private readonly List<string> _printed = new();
    /// <summary>
    /// Byte payloads kept in step with _printed, so index n in both lists is the same bill.
    /// </summary>
    private readonly List<byte[]> _bytes = new();

    public SampleReceipts(string printerName = "Receipt printer (sample)")
    {
        _printerName = printerName;
    }

    /// <summary>Set to make the next print fail (simulate a jammed/offline printer).</summary>
    public string? FailNextWith { get; set; }

    /// <summary>Flip to simulate a printer that isn't there or can't take paper.</summary>
    public PrinterState State { get; set; } = PrinterState.Ready;

    public IReadOnlyList<string> PrintedBills => _printed;

    /// <summary>The raw bytes sent for the last bill.</summary>
    public IReadOnlyList<byte[]> PrintedBytes => _bytes;

    /// <summary>Exactly what the last bill would print as.</summary>
    public string? LastText { get; private set; }

    public Task<PrinterCheck> CheckAsync(CancellationToken ct = default)
    {
        // NotSetUp means no printer is chosen, so the message builder gets a null name rather than
        // the default one.
        var printer = State == PrinterState.NotSetUp ? null : _printerName;
        // Ready and NotSetUp both fall to the default arm and report a ready spooler; only Problem
        // carries a reason text.
        var status = State switch
        {
            PrinterState.NotFound => new SpoolerStatus(SpoolerState.NotFound, null),
            PrinterState.Offline => new SpoolerStatus(SpoolerState.Offline, null),
            PrinterState.Problem => new SpoolerStatus(SpoolerState.Problem, "out of paper"),
            _ => new SpoolerStatus(SpoolerState.Ready, null),
        };
        return Task.FromResult(ReceiptPrinterMessages.Check(printer, status));
    }

    /// <summary>The refund notes given out, so tests can check the wording and count.</summary>
    public List<string> PrintedReturns { get; } = [];

    public Task<string> PrintReturnAsync(SaleReturn ret, CancellationToken ct = default)
    {
        // One-shot failure: it is cleared before throwing, so the call after it proceeds normally.
        if (FailNextWith is { } fail)
        {
            FailNextWith = null;
            throw new ReceiptPrinterException(fail);
        }

        // The stored time is marked UTC before the conversion, so an unspecified kind is not read
        // as local time.
        PrintedReturns.Add(ReturnReceiptText.Build(Header, ret,
            new DateTimeOffset(DateTime.SpecifyKind(ret.CreatedAtUtc, DateTimeKind.Utc)).ToLocalTime()));
        return Task.FromResult(_printerName);
    }

    public async Task<string> PrintAsync(Sale sale, CancellationToken ct = default)
    {
        if (FailNextWith is { } fail)
        {
            FailNextWith = null;
            throw new InvalidOperationException(fail);
        }

        // Same refusal the real printer gives, including how it reads on screen.
        var check = await CheckAsync(ct);
        // A refusal throws before anything is recorded, so PrintedBills, PrintedBytes and LastText
        // stay as they were.
        if (!check.IsReady) throw new ReceiptPrinterException(check.Message);

        // One timestamp feeds both the text and the bytes, so the two renderings of a bill always
        // agree.
        var when = new DateTimeOffset(DateTime.SpecifyKind(sale.CreatedAtUtc, DateTimeKind.Utc)).ToLocalTime();
        LastText = ReceiptText.Build(Header, sale, when);
        _bytes.Add(EscPos.Build(Header, sale, when));
        _printed.Add(sale.BillNo);
        return _printerName;
    }
}

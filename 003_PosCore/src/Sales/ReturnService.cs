/*
 * Runs a customer return from the loaded bill to a saved refund and an optional printed receipt,
 * using IReturnsStore, ReturnRules and IReceiptPrinter. LoadAsync supplies the context, and
 * Preview prices a request against it with the signed-in cashier, this counter and the current
 * time. RefundAsync checks the cashier, prices again through Preview, saves, and only then prints.
 * Because printing comes after a successful save, a printer failure is reported inside a Saved
 * result rather than turning it into a failure.
 */
using Pos.Core.Abstractions;
using Pos.Core.Inventory;

namespace Pos.Core.Sales;

/// <summary>
/// The customer-return flow: load the receipt, price the quantities typed, save, and print.
/// </summary>
public sealed class ReturnService : IReturns
{
    public ReturnService(IReturnsStore store, IReceiptPrinter receipts, ISessionContext session,
                         ICounterIdentity counter, IClock clock)
    {
        this.store = store;
        this.receipts = receipts;
        this.session = session;
        this.counter = counter;
        this.clock = clock;
    }

    public Task<ReturnContext?> LoadAsync(long saleId, CancellationToken ct = default)
        => store.LoadAsync(saleId, ct);

    /// <summary>
    /// RefundAsync relies on a null priced return always coming with a non-null problem.
    /// </summary>
    public (NewReturn? priced, string? problem) Preview(ReturnContext context,
                                                              ReturnRequest request)
        => ReturnRules.Price(context, request, session.CashierName, counter.CounterId, clock.Now);

    public const string SaveFailed =
        "The return couldn't be saved. Nothing was refunded or put back in stock. Try again.";
    public const string NoCashier = "Sign in before making a return";

    /// <summary>
    /// Prices, saves, and prints.
    ///
    /// Saved means saved. The receipt may not print; the return still stands and the
    /// problem is reported alongside it.
    /// </summary>
    public async Task<ReturnResult> RefundAsync(ReturnContext context, ReturnRequest request,
                                                bool printReceipt,
                                                CancellationToken ct = default)
    {
        // Checked before pricing, so the store is never called without a cashier; a blank or
        // whitespace-only name counts as missing.
        if (string.IsNullOrWhiteSpace(session.CashierName))
            return new ReturnResult.Invalid(NoCashier);

        // Priced afresh rather than reusing an earlier preview, so the session and clock values at
        // save time are the ones used.
        var (priced, errorMessage) = Preview(context, request);
        if (priced is null)
            return new ReturnResult.Invalid(errorMessage!);

        SaleReturn saved;
        try
        {
            saved = await store.SaveAsync(priced, ct);
        }
        catch (ReturnRefusedException refused)
        {
            // The store refused for a known reason, so the cashier sees its words.
            return new ReturnResult.Invalid(refused.Message);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any other save error becomes the fixed SaveFailed text; cancellation is not caught
            // and reaches the caller.
            return new ReturnResult.Failed(SaveFailed);
        }

        string? receiptProblem = null;
        if (printReceipt)
        {
            try
            {
                await receipts.PrintReturnAsync(saved, ct);
                // The print time is taken only after the printer call returns, and it is set on
                // the in-memory return even if recording it below fails.
                var printedUtc = clock.Now.UtcDateTime;
                saved.ReceiptPrintedAtUtc = printedUtc;
                // A failure to record the print time is swallowed so a receipt that did print is
                // never reported as a problem.
                try { await store.MarkReturnPrintedAsync(saved.Id, printedUtc, ct); }
                catch (Exception) { /* the stored column stays null */ }
            }
            catch (ReceiptPrinterException ex)
            {
                // Printer errors keep their own wording, and other errors get a prefix; both say
                // the return is saved, and the result stays Saved.
                receiptProblem = ex.Message + " The return is saved.";
            }
            catch (Exception ex)
            {
                receiptProblem = "The return receipt didn't print: " + ex.Message + " The return is saved.";
            }
        }
        return new ReturnResult.Saved(saved, receiptProblem);
    }

    private readonly IReturnsStore store;
    private readonly IReceiptPrinter receipts;
    private readonly ISessionContext session;
    private readonly ICounterIdentity counter;
    private readonly IClock clock;
}

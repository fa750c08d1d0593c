/*
 * Turns a counter's draft sale into a saved sale and reports the outcome as one of three result
 * shapes. CompleteAsync validates the typed discount, cash and payment texts, requires a signed-in
 * cashier, and then builds a NewSale stamped with this counter and cashier. It hands that sale to
 * the store, maps store failures to messages, and prints receipts only after the save succeeds. A
 * print failure never undoes the sale and comes back as a separate problem. The store also
 * supplies the next bill number and the recent top sellers for this counter.
 */
using Pos.Core.Billing;
using Pos.Core.Settings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Pos.Core.Sales;

/// <summary>
/// What the counter asks the engine to ring: the sale lines, the discount and cash as typed,
/// whether to print a receipt (and how many copies), the exchange credit taken on this sale
/// and any further payments.
/// </summary>
public sealed record SaleDraft(
	IReadOnlyList<NewSaleLine> Lines,
	string DiscountText,
	string CashText,
	bool PrintReceipt,
	int ReceiptCopies = 1,
	ExchangeCredit? Exchange = null,
	IReadOnlyList<SalePaymentDraft>? Payments = null);

/// <summary>
/// The outcome of completing a sale. Three shapes the counter renders differently:
/// a Completed carries the posted sale and a separate receipt problem; Invalid
/// carries the billing panel's field→reason map to re-show; Failed is for a
/// problem no field explains (no cashier, store refusal) and is shown as a message.
/// </summary>
public abstract record CompleteSaleResult
{
	/// <summary>
	/// The private constructor limits derived types to the three nested records, so callers can
	/// switch over a closed set of outcomes.
	/// </summary>
	private CompleteSaleResult() { }

	/// <summary>The validation reasons, keyed by field.</summary>
	public sealed record Invalid(IReadOnlyDictionary<BillingField, string> Errors) : CompleteSaleResult;

	/// <summary>The sale is saved. ReceiptProblem is set when a requested receipt didn't
	/// print; null otherwise.</summary>
	public sealed record Completed(Sale Sale, string? ReceiptProblem) : CompleteSaleResult;

	/// <summary>Nothing went through. The message is shown as-is.</summary>
	public sealed record Failed(string Message) : CompleteSaleResult;
}

/// <summary>
/// The engine behind the sales screen's Bill button: a sale is validated and then either
/// completes through the store or is refused; a completed sale may then print its receipt.
///
/// ATTRIBUTION RULE: a sale rings at this counter, by its signed-in cashier — stamped here,
/// from the session, on the sale and on any returned goods.
/// </summary>
public sealed class SaleService : IBilling
{
	/// <summary>
	/// Assigned only in the constructor; every sale and lookup reads the counter and cashier from
	/// these rather than from the draft.
	/// </summary>
	private ISalesStore _store;
	private IReceiptPrinter _receipts;
	private Pos.Core.Abstractions.ISessionContext _session;
	private Pos.Core.Inventory.ICounterIdentity _counter;
	private Pos.Core.Abstractions.IClock _clock;

	/// <summary>
	/// Shown for any store exception other than a return refusal or a cancellation.
	/// </summary>
	public const string SaveFailed =
		"The sale couldn't be saved. Nothing was charged or taken from stock. Try again.";
	public const string NoCashier = "Sign in before completing a sale";

	/// <summary>Frequent combo: windowed over this many days.</summary>
	public const int FrequentDays = 30;

	/// <summary>The CounterId stamped on every sale is this counter's own; the session
	/// supplies the cashier name.</summary>
	public SaleService(ISalesStore store, IReceiptPrinter receipts,
		Pos.Core.Abstractions.ISessionContext session,
		Pos.Core.Inventory.ICounterIdentity counter,
		Pos.Core.Abstractions.IClock clock)
	{
		_store = store;
		_receipts = receipts;
		_session = session;
		_counter = counter;
		_clock = clock;
	}

	/// <summary>The number the Bill button will show — from THIS counter's own band.</summary>
	public Task<string> PeekNextBillNoAsync(CancellationToken ct = default)
		=> _store.PeekNextBillNoAsync(_counter.CounterId, ct);

	/// <summary>Frequent combo: this counter's top items over the last
	/// <see cref="FrequentDays"/> days.</summary>
	public Task<IReadOnlyList<int>> FrequentAsync(int take, CancellationToken ct = default)
		=> _store.TopSellersAsync(_counter.CounterId, _clock.Now.UtcDateTime.AddDays(-FrequentDays), take, ct);

	/// <summary>The whole commit: validate the values, then complete through the store,
	/// then (when asked) print the receipt.</summary>
	public async Task<CompleteSaleResult> CompleteAsync(SaleDraft draft, CancellationToken ct = default)
	{
		NewSale sale;
		{ // validate
			// An empty line list gives a total of 0, and the separate Count check lets the rules
			// report the missing lines.
			decimal billTotal = draft.Lines.Sum(l => l.Amount);
			decimal exchangeAmount = draft.Exchange?.Amount ?? 0m;
			var errors = BillingRules.Validate(
				billTotal, draft.Lines.Count > 0,
				draft.DiscountText, draft.CashText,
				credit: exchangeAmount,
				payments: draft.Payments);
			// Field errors are returned before the cashier check, so a cashier who is not signed
			// in still sees every field problem first.
			if (errors.Count > 0) return new CompleteSaleResult.Invalid(errors);
			if (string.IsNullOrWhiteSpace(_session.CashierName))
				return new CompleteSaleResult.Failed(NoCashier);

			// The parse results are ignored because Validate has already accepted these same
			// texts.
			BillingRules.TryReadDiscount(draft.DiscountText, out var discount);
			Money.TryParseRupees(draft.CashText, out decimal cash); // valid ⇒ parses
			// For example, lines of 300 and 200 with a discount of 50 give a total of 450.
			decimal total = billTotal - discount;
			// The with expression copies the return and overwrites any cashier or counter it came
			// with, and the draft's own Return stays unchanged.
			var returned = draft.Exchange?.Return is { } ret
				? ret with { Cashier = _session.CashierName, CounterId = _counter.CounterId }
				: null;
			// A null Payments list counts as none, and a blank or whitespace reference is stored
			// as null.
			var payments = (draft.Payments ?? Array.Empty<SalePaymentDraft>())
				.Select(p =>
				{
					Money.TryParseRupees(p.AmountText, out var amount);
					string? reference = p.Reference?.Trim();
					return new NewPayment(p.Method, amount, string.IsNullOrEmpty(reference) ? null : reference);
				})
				.ToList();
			decimal paymentSum = payments.Sum(p => p.Amount);
			// Change is everything tendered minus the total: cash 300 plus payments 100 plus
			// exchange 120 against 450 leaves 70.
			sale = new NewSale(
				_counter.CounterId, _session.CashierName,
				draft.Lines, billTotal, discount, total,
				cash, cash + paymentSum + exchangeAmount - total,
				returned,
				payments);
		}

		// Complete: the store either returns the committed sale or throws.
		Sale saved;
		// ReturnRefusedException is caught before the general handler so that its reason reaches
		// the cashier, and a cancellation propagates unchanged.
		try { saved = await _store.CompleteAsync(sale, ct); }
		catch (ReturnRefusedException refused)
		{
			return new CompleteSaleResult.Failed(
				"The exchange couldn't be saved: " + refused.Message + ". Nothing was charged, refunded or moved in stock.");
		}
		catch (Exception ex) when (ex is not OperationCanceledException)
		{
			return new CompleteSaleResult.Failed(SaveFailed);
		}

		string? receiptProblem = null;
		if (draft.PrintReceipt)
		{
			try
			{
				// The requested copies are held within 1 to 3, so 0 prints one copy and 5 prints
				// three.
				await _receipts.PrintAsync(saved, Math.Clamp(draft.ReceiptCopies, StoreRules.CopiesMin, StoreRules.CopiesMax), ct);
				// The time is taken only after a successful print and set on the returned sale, so
				// the result shows it even if saving the mark fails, because that failure is
				// swallowed.
				var printedAt = _clock.Now.UtcDateTime;
				saved.ReceiptPrintedAtUtc = printedAt;
				try { await _store.MarkReceiptPrintedAsync(saved.Id, printedAt, ct); } catch (Exception) { }
			}
			catch (ReceiptPrinterException ex)
			{
				// The sale is saved; only the print failed — named for what it is, never
				// dressed up as a failed sale, never silent.
				receiptProblem = ex.Message + " The sale is saved; reprint it from Sales.";
			}
			catch (Exception ex)
			{
				// A non-printer exception gets a prefix, while a ReceiptPrinterException message
				// is used as written; a cancellation is reported here too, as the sale is already
				// saved.
				receiptProblem = "The receipt didn't print: " + ex.Message + " The sale is saved; reprint it from Sales.";
			}
		}

		// receiptProblem stays null when no receipt was asked for or when printing succeeded.
		return new CompleteSaleResult.Completed(saved, receiptProblem);
	}
}

/*
 * Keeps the money side of a supplier account: due dates, balances, which bills are still unpaid
 * and overdue, checks on a payment entry, and statements as CSV or till-roll text. Unpaid applies
 * all live payments and credits to bills oldest-due first, and Account builds on it to get overdue
 * money, the oldest open due date and the last payment. Statement orders ledger lines by date and
 * id, carries earlier entries into a brought-forward figure and keeps a running balance. Csv and
 * PrintText then only format that statement.
 */
using Pos.Core.Billing;

namespace Pos.Core.Suppliers;

public static class SupplierLedgerRules
{
	/// <summary>
	/// Length limits are checked on text already collapsed to one line by OneLine.
	/// </summary>
	public const int MaxReference = 60;
	public const int MaxNote = 200;

	public const string OwnersOnly = "Only an owner can see or record money owed to suppliers.";
	public const string AmountInvalid = "Enter the amount in rupees";
	public const string MethodRequired = "Choose how it was paid";
	public const string DateInvalid = "Enter a date like 14/11/2026";
	public const string DateFuture = "The date can't be in the future";
	public const string ReasonRequired = "Say why it is being reversed";
	public const string OpeningExists = "This supplier already has an opening balance. Reverse it first to enter a new one.";
	public const string BalanceLine = "BALANCE OWED";

	public static string TooLong(int max) => $"Use {max} characters or fewer";

	/// <summary>
	/// Every method not listed here, Cheque included, is shown as "Cheque".
	/// </summary>
	public static string MethodText(PaymentMethod m) => m switch
	{
		PaymentMethod.Cash => "Cash",
		PaymentMethod.Bank => "Bank transfer",
		PaymentMethod.JazzCash => "JazzCash",
		PaymentMethod.Easypaisa => "Easypaisa",
		_ => "Cheque",
	};

	// --- aging --------------------------------------------------------------

	public static DateOnly DueDate(DateOnly invoiceDate, Supplier supplier) =>
		supplier.Terms == PaymentTerms.Credit && supplier.CreditDays is int d ? invoiceDate.AddDays(d) : invoiceDate;

	// Reversals stay in the ledger for the record. When working out what is still unpaid,
	// a reversal and the entry it reverses are both left out.
	static IEnumerable<SupplierLedgerEntry> Live(IReadOnlyCollection<SupplierLedgerEntry> entries)
	{
		// Every reversal must carry ReversesEntryId, because one without it throws here.
		HashSet<long> reversed = entries.Where(e => e.Kind == LedgerKind.Reversal).Select(e => e.ReversesEntryId!.Value).ToHashSet();
		return entries.Where(e => e.Kind != LedgerKind.Reversal && !reversed.Contains(e.Id));
	}

	/// <summary>
	/// Reversals are not filtered out here; every entry's signed amount counts.
	/// </summary>
	public static decimal Balance(IReadOnlyCollection<SupplierLedgerEntry> entries) => entries.Sum(e => e.Amount);

	// Payments and credits are applied to bills in the order they fall due. Whatever is
	// left short on a bill keeps it open.
	public static IReadOnlyList<(SupplierLedgerEntry Entry, decimal Unpaid)> Unpaid(IReadOnlyCollection<SupplierLedgerEntry> entries)
	{
		List<SupplierLedgerEntry> live = Live(entries).ToList();
		// Every live negative entry, payment or credit, goes into one pool as a positive amount,
		// whatever bill it came from.
		decimal owed = -live.Where(e => e.Amount < 0).Sum(e => e.Amount);
		List<(SupplierLedgerEntry, decimal)> result = [];
		// Oldest falls due first; the ledger's own order breaks ties deterministically.
		foreach (SupplierLedgerEntry bill in live.Where(e => e.Amount > 0).OrderBy(e => e.DueDate ?? e.EntryDate).ThenBy(e => e.EntryDate).ThenBy(e => e.Id))
		{
			// Example: bills of 1000 due 1 March and 500 due 10 March with a payment of -1200
			// leave the first at 0 unpaid and the second at 300. Every live positive entry counts
			// as a bill here, opening balances included.
			decimal covered = Math.Min(owed, bill.Amount);
			owed -= covered;
			result.Add((bill, bill.Amount - covered));
		}
		return result;
	}

	public static SupplierAccount Account(Supplier s, IReadOnlyCollection<SupplierLedgerEntry> entries, DateOnly today)
	{
		// Fully covered bills are dropped, so "oldest" below is the earliest due date still open.
		List<(SupplierLedgerEntry Entry, decimal Unpaid)> bills = Unpaid(entries).Where(u => u.Unpaid > 0).ToList();
		// "Due" is money owed that is past due now. A bill that has not fallen due yet isn't.
		decimal due = bills.Where(u => (u.Entry.DueDate ?? u.Entry.EntryDate) < today).Sum(u => u.Unpaid);
		DateOnly? oldest = bills.Select(u => (DateOnly?)(u.Entry.DueDate ?? u.Entry.EntryDate)).Min();
		// A payment that was reversed is not counted as the last payment.
		DateOnly? lastPay = Live(entries).Where(e => e.Kind == LedgerKind.Payment).Select(e => (DateOnly?)e.EntryDate).Max();
		return new SupplierAccount(s.Id, s.Code, s.Name, s.IsActive, SupplierRules.TermsText(s.Terms, s.CreditDays), Balance(entries), due, oldest, lastPay);
	}

	// --- lines --------------------------------------------------------------

	public static string Text(LedgerLine l)
	{
		SupplierLedgerEntry e = l.Entry;
		return e.Kind switch
		{
			LedgerKind.Opening => "Opening balance" + Note(e.Note),
			LedgerKind.Bill => "Bill " + l.ReceiptNo + (l.InvoiceNo is null ? string.Empty : " · invoice " + l.InvoiceNo),
			LedgerKind.Payment => "Payment · " + MethodText(e.Method.GetValueOrDefault()) + (e.Reference is null ? string.Empty : " · ref " + e.Reference) + Note(e.Note),
			LedgerKind.Credit => "Credit on return " + l.ReturnNo,
			_ => "Reversed: " + (l.ReversedKind switch { LedgerKind.Bill => "bill " + l.ReceiptNo, LedgerKind.Payment => "payment", LedgerKind.Opening => "opening balance", LedgerKind.Credit => "credit", _ => "entry" }) + Note(e.Note),
		};
	}

	public static Statement Statement(Supplier s, IReadOnlyList<LedgerLine> lines, DateOnly from, DateOnly to)
	{
		List<LedgerLine> all = lines.OrderBy(l => l.Entry.EntryDate).ThenBy(l => l.Entry.Id).ToList();
		// Entries before the period are folded into the brought-forward figure. Entries after `to`
		// count nowhere, so the closing balance is the balance as of `to`.
		decimal brought = all.Where(l => l.Entry.EntryDate < from).Sum(l => l.Entry.Amount);
		decimal running = brought;
		List<StatementRow> rows = [];
		foreach (LedgerLine l in all.Where(l => l.Entry.EntryDate >= from && l.Entry.EntryDate <= to))
		{
			running += l.Entry.Amount;
			bool canReverse = l.Entry.Kind is LedgerKind.Opening or LedgerKind.Payment && !l.IsReversed;
			// Positive amounts go in the bill column and negative ones in the paid column as a
			// positive number. A zero amount leaves both empty.
			rows.Add(new StatementRow(l.Entry.Id, l.Entry.EntryDate, Text(l), l.Entry.Amount > 0 ? l.Entry.Amount : null, l.Entry.Amount < 0 ? -l.Entry.Amount : null, running, canReverse, l.IsReversed));
		}
		return new Statement(s.Name, s.Code, from, to, brought, rows, running);
	}

	// --- validation ---------------------------------------------------------

	public static (decimal? Amount, PaymentMethod? Method, DateOnly? Date, string? Reference, string? Note, IReadOnlyDictionary<PaymentField, string> Errors)
		ValidatePayment(PaymentDraft d, DateOnly today)
	{
		Dictionary<PaymentField, string> errors = [];
		decimal? amount = null;
		// The amount must parse to at most two decimals and be above zero and at most 9,999,999.
		if (!Pos.Core.Catalog.ProductRules.TryParseAmount(d.AmountText, 2, out decimal? parsed) || parsed is null or <= 0 or > Money.MaxAmount)
			errors[PaymentField.Amount] = AmountInvalid;
		else
			amount = parsed;
		if (d.Method is null) errors[PaymentField.Method] = MethodRequired;
		DateOnly? date = ParseDate(d.DateText, today, errors, PaymentField.Date);
		string? reference = OneLine(d.Reference);
		if (reference is not null && reference.Length > MaxReference) errors[PaymentField.Reference] = TooLong(MaxReference);
		string? note = OneLine(d.Note);
		if (note is not null && note.Length > MaxNote) errors[PaymentField.Note] = TooLong(MaxNote);
		// Parsed values come back even when some fields failed, so callers must check that Errors
		// is empty before using them.
		return (amount, d.Method, date, reference, note, errors);
	}

	public static DateOnly? ParseDate(string text, DateOnly today, Dictionary<PaymentField, string> errors, PaymentField field)
	{
		if (!GoodsReceiptRules.TryParseDate(text, out DateOnly d))
		{
			errors[field] = DateInvalid;
			return null;
		}
		if (d > today)
		{
			errors[field] = DateFuture;
			return null;
		}
		return d;
	}

	public static string? OneLine(string? text)
	{
		// Splitting with no separator breaks on any whitespace, so tabs, newlines and runs of
		// spaces collapse to one space, e.g. "  a \n b " becomes "a b". Blank or null input gives
		// null.
		string s = string.Join(' ', (text ?? string.Empty).Split((char[])null!, StringSplitOptions.RemoveEmptyEntries));
		return s.Length == 0 ? null : s;
	}

	// --- printing -----------------------------------------------------------

	static readonly System.Globalization.CultureInfo Display = System.Globalization.CultureInfo.GetCultureInfo("en-US");

	public static string Csv(Statement st)
	{
		// Dates and amounts use invariant formats, so the CSV looks the same on any machine
		// culture.
		static string Csv(object? v) => v switch
		{
			DateOnly d => d.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture),
			decimal m => m.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
			_ => v?.ToString() ?? string.Empty,
		};
		// Only the details text is quoted, with inner quotes doubled, because it is the only field
		// that can hold commas or quotes.
		static string Quote(string s) => "\"" + s.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
		var b = new System.Text.StringBuilder();
		b.AppendLine("Date,Details,Bill (Rs),Paid or credit (Rs),Balance (Rs)");
		// Brought forward is dated at the start of the period and the closing balance at its end.
		b.AppendLine($"{Csv(st.From)},Brought forward,,,{Csv(st.BroughtForward)}");
		foreach (StatementRow r in st.Rows)
			b.AppendLine($"{Csv(r.Date)},{Quote(r.Text)},{(r.Charge is null ? string.Empty : Csv(r.Charge))},{(r.Paid is null ? string.Empty : Csv(r.Paid))},{Csv(r.Balance)}");
		b.AppendLine($"{Csv(st.To)},Closing balance,,,{Csv(st.Closing)}");
		return b.ToString();
	}

	public static string PrintText(IReadOnlyList<string> header, Statement st, DateTimeOffset printedAt, int paperMm = 80)
	{
		int cols = Pos.Core.Sales.ReceiptText.Columns(paperMm);
		string rule = new string('-', cols);
		var b = new System.Text.StringBuilder();
		// Blank header lines are skipped. The others are wrapped to the paper width and then
		// centred.
		foreach (string h in header.Where(h => !string.IsNullOrWhiteSpace(h))) foreach (string l in Pos.Core.Sales.ReceiptText.Wrap(h.Trim(), cols)) b.AppendLine(Center(l, cols));
		b.AppendLine(rule);
		b.AppendLine(Center("SUPPLIER LEDGER", cols));
		foreach (string l in Pos.Core.Sales.ReceiptText.Wrap(st.SupplierName + " (" + st.SupplierCode + ")", cols)) b.AppendLine(l);
		b.AppendLine($"{st.From.ToString("dd-MM-yyyy", Display)} to {st.To.ToString("dd-MM-yyyy", Display)}");
		b.AppendLine(rule);
		b.AppendLine(Row("Brought forward", Money.Format(st.BroughtForward), cols));
		foreach (StatementRow r in st.Rows)
		{
			foreach (string l in Pos.Core.Sales.ReceiptText.Wrap(r.Date.ToString("dd-MM", Display) + " " + r.Text, cols)) b.AppendLine(l);
			// A row with no charge is printed as a minus amount, so a zero-amount row shows as
			// minus zero.
			string amt = r.Charge is decimal c ? "+" + Money.Format(c) : "-" + Money.Format(r.Paid.GetValueOrDefault());
			b.AppendLine(Row("  " + amt, Money.Format(r.Balance), cols));
		}
		b.AppendLine(rule);
		b.AppendLine(Row(BalanceLine, "Rs " + Money.Format(st.Closing), cols));
		b.AppendLine($"Printed {printedAt.ToString("dd-MM-yyyy h:mm tt", Display)}");
		return b.ToString();
	}

	/// <summary>
	/// Pads on the left only, with half the spare space, e.g. 15 characters on 32 columns get 8
	/// spaces. Text at or over the width is left as it is.
	/// </summary>
	static string Center(string text, int width) => text.Length < width ? new string(' ', (width - text.Length) / 2) + text : text;

	static string Row(string left, string right, int width)
	{
		int max = width - right.Length - 1;
		// The right side always fits whole. With 32 columns and an 8-character amount, a left side
		// over 23 characters is cut to 22 plus an ellipsis. If there is no room at all, the left
		// side is dropped.
		if (left.Length > max) left = max > 1 ? left[..(max - 1)] + "…" : string.Empty;
		int gap = Math.Max(1, width - left.Length - right.Length);
		return left + new string(' ', gap) + right;
	}

	internal static string Note(string? note) => string.IsNullOrEmpty(note) ? string.Empty : " · " + note;
}

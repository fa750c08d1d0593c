/*
 * Holds one line of a supplier return as editable text plus the product's fixed details. Every
 * edit of quantity, reason or value clears that field's message, refreshes the amount and calls
 * the owner's callback; messages come back through ShowErrors. Draft takes a snapshot of the line
 * for the shared rules, and the amount preview is worked out from the same snapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Pos.Core.Billing;
using Pos.Core.Suppliers;

namespace Pos.Presentation.Suppliers
{
    /// <summary>
    /// One line of the raise-return panel. The quantity, reason and value are
    /// yours to edit, the name and code are the product's own. Editing a field
    /// clears that field's message.
    /// </summary>
    public sealed partial class ReturnLineViewModel : ObservableObject
    {
        /// <summary>
        /// Supplied by the owner and called after every edit of quantity, reason or value, but not
        /// when only a message changes.
        /// </summary>
        private readonly Action _changed;

        /// <summary>
        /// A new line starts at one unit.
        /// </summary>
        [ObservableProperty]
        private string _qtyText = "1";

        [ObservableProperty]
        private ReasonOption _reason;

        [ObservableProperty]
        private string _valueText = string.Empty;

        [ObservableProperty]
        private string _qtyError;

        [ObservableProperty]
        private string _reasonError;

        [ObservableProperty]
        private string _valueError;

        public string Detail { get; init; } = string.Empty;

        /// <summary>
        /// The receipt line, batch and expiry are optional and stay null when not given.
        /// </summary>
        public ReturnLineViewModel(int productId, string name, string barcode,
            Action changed, long? receiptLineId = null, string batchNo = null, DateOnly? expiry = null)
        {
            ProductId = productId;
            Name = name;
            Barcode = barcode;
            ReceiptLineId = receiptLineId;
            BatchNo = batchNo;
            ExpiryDate = expiry;
            _changed = changed;
        }

        public int ProductId { get; }

        public string Name { get; }

        public string Barcode { get; }

        /// <summary>The received line the stock leaves from, if any.</summary>
        public long? ReceiptLineId { get; }

        public string BatchNo { get; }

        public DateOnly? ExpiryDate { get; }

        /// <summary>The chooser's options with the line's current reason included, so a draft reloads exact.</summary>
        public IReadOnlyList<ReasonOption> Reasons =>
            Reason is { } r && !ReasonOption.Short.Contains(r)
                ? [..ReasonOption.Short, r] : ReasonOption.Short;

        /// <summary>True once the operator has entered a value by hand.</summary>
        public bool ValueTyped { get; set; }

        /// <summary>
        /// The first message in the order quantity, reason, value, or null when all three are
        /// clear.
        /// </summary>
        public string Error => QtyError ?? ReasonError ?? ValueError;

        public bool HasError => Error is not null;

        /// <summary>
        /// A missing reason is replaced by Other so the amount shows before a reason is picked;
        /// when the rules give back no line, a dash is shown instead.
        /// </summary>
        public string AmountText =>
            Draft() with { Reason = Reason?.Value ?? ReturnReason.Other }
                is var draft && SupplierReturnRules.ValidateLine(draft).Line is { } line
                ? Money.Format(line.Amount) : "—";

        /// <summary>
        /// Reason stays null here when none is chosen, unlike the replacement AmountText uses.
        /// </summary>
        public ReturnLineDraft Draft() => new()
        {
            ProductId = ProductId,
            Name = Name,
            QtyText = QtyText,
            Reason = Reason?.Value,
            ValueText = ValueText,
            ReceiptLineId = ReceiptLineId,
            BatchNo = BatchNo,
            ExpiryDate = ExpiryDate,
        };

        /// <summary>Shows what the shared rules said; a null entry or a null map clears that message.</summary>
        public void ShowErrors(IReadOnlyDictionary<ReturnLineField, string> errors)
        {
            QtyError = errors?.GetValueOrDefault(ReturnLineField.Qty);
            ReasonError = errors?.GetValueOrDefault(ReturnLineField.Reason);
            ValueError = errors?.GetValueOrDefault(ReturnLineField.Value);
        }

        /// <summary>
        /// The message is cleared before the owner is told, so the owner never sees the line with
        /// its old message.
        /// </summary>
        partial void OnQtyTextChanged(string value) => Changed(() => QtyError = null);

        partial void OnReasonChanged(ReasonOption value) => Changed(() => ReasonError = null);

        partial void OnValueTextChanged(string value) => Changed(() => ValueError = null);

        /// <summary>
        /// Each message change refreshes Error and HasError, so ShowErrors setting all three can
        /// raise them up to three times.
        /// </summary>
        partial void OnQtyErrorChanged(string value) => ErrorChanged();

        partial void OnReasonErrorChanged(string value) => ErrorChanged();

        partial void OnValueErrorChanged(string value) => ErrorChanged();

        private void Changed(Action clear)
        {
            clear();
            OnPropertyChanged(nameof(AmountText));
            _changed();
        }

        private void ErrorChanged()
        {
            OnPropertyChanged(nameof(Error));
            OnPropertyChanged(nameof(HasError));
        }
    }
}

using Pos.Core.Suppliers;

namespace Pos.Core.Billing;

/// <summary>A payment typed on the sale screen, before it is checked against the bill.</summary>
public sealed record SalePaymentDraft(PaymentMethod Method, string AmountText, string? Reference = null);

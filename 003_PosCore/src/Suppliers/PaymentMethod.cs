namespace Pos.Core.Suppliers;

/// <summary>How money was paid.</summary>
public enum PaymentMethod { Cash, Bank, JazzCash, Easypaisa, Cheque }

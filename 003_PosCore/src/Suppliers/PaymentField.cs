namespace Pos.Core.Suppliers;

/// <summary>The boxes a refused supplier payment can mark.</summary>
public enum PaymentField { Amount, Method, Date, Reference, Note }

namespace Pos.Core.Suppliers;

/// <summary>A receipt line that can still be returned: what was received, net of returns and voids.</summary>
public sealed record ReturnableLine(
    long ReceiptLineId, int ProductId, string Name, int Remaining,
    decimal UnitCost, string BatchNo, DateOnly? ExpiryDate);

namespace Pos.Core.Sales;

/// <summary>
/// Thrown when a receipt cannot be printed, so the screens can catch exactly this failure.
/// </summary>
public sealed class ReceiptPrinterException(string message) : Exception(message);

namespace Pos.Core.Settings;

/// <summary>How a receipt reaches the printer: raw ESC/POS bytes or the Windows driver.</summary>
public enum ReceiptPrintMethod { EscPos, WindowsDriver }

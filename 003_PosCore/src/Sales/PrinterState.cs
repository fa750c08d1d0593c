namespace Pos.Core.Sales;

/// <summary>What a printer check found.</summary>
public enum PrinterState { NotSetUp, Ready, NotFound, Offline, Problem }

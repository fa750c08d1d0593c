using Pos.Core.Sales;
using Win32Exception = System.ComponentModel.Win32Exception;

namespace Pos.Infrastructure.Printing;

/// <summary>A queue's state as the spooler reports it, with any detail.</summary>
public sealed record SpoolerStatus(SpoolerState State, string? Detail = null);

/// <summary>An installed queue: its name, its port, and what its status says.</summary>
public sealed record SpoolerPrinter(string Name, string Port, SpoolerStatus Status);

/*
 * Wraps the Windows print spooler for receipt printing and printer health. Status opens one
 * printer by name and reads its PRINTER_INFO_2 block, while List reads every local and connected
 * printer into one buffer; both pass the Attributes and Status bits through Interpret to get a
 * single SpoolerStatus. Send opens the printer, starts a RAW document and page, and writes the
 * bytes in one call. EndDocPrinter and ClosePrinter sit in finally blocks, so a failed write does
 * not leave a job or handle open, and every native buffer is freed before the method returns.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Pos.Infrastructure.Printing;

/// <summary>
/// Sends raw bytes to a printer via the Windows spooler (winspool.drv), and reads each printer's
/// health (Work Offline / Paper Out / Offline / Paused) for the printers page.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsRawPrinter : IRawPrinterPort
{
    // PRINTER_ATTRIBUTE_WORK_OFFLINE, and the PRINTER_STATUS_* bits of interest in `Status`.
    private const int AttributeWorkOffline = 0x00000400;
    private const int StatusPaused = 0x00000001;
    private const int StatusError = 0x00000002;
    private const int StatusPaperJam = 0x00000008;
    private const int StatusPaperOut = 0x00000010;
    private const int StatusPaperProblem = 0x00000040;
    private const int StatusOffline = 0x00000080;
    private const int StatusNotAvailable = 0x00001000;
    private const int StatusUserIntervention = 0x00100000;
    private const int StatusDoorOpen = 0x00400000;

    #region P/Invoke

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DocInfo1
    {
        public string DocName;
        public string OutputFile;
        public string DataType;
    }

    // Mirrors PRINTER_INFO_2; the strings stay as pointers into the spooler's buffer.
    private struct PrinterInfo2
    {
        public nint ServerName, PrinterName, ShareName, PortName, DriverName, Comment, Location, DevMode,
            SepFile, PrintProcessor, DataType, Parameters, SecurityDescriptor;
        /// <summary>
        /// Field order and widths must match PRINTER_INFO_2 exactly, because PtrToStructure reads
        /// it by sequential layout and List steps through the array by its size; Attributes and
        /// Status are the only fields Interpret reads.
        /// </summary>
        public int Attributes, Priority, DefaultPriority, StartTime, UntilTime, Status, Jobs, AveragePpm;
    }

    [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinterW(string printerName, out nint handle, nint defaults);

    [DllImport("winspool.drv", EntryPoint = "ClosePrinter", SetLastError = true)]
    private static extern bool ClosePrinter(nint handle);

    [DllImport("winspool.drv", EntryPoint = "GetPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetPrinterW(nint handle, int level, nint buffer, int size, out int needed);

    [DllImport("winspool.drv", EntryPoint = "EnumPrintersW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool EnumPrintersW(int flags, string name, int level, nint buffer, int size, out int needed, out int returned);

    [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int StartDocPrinterW(nint handle, int level, ref DocInfo1 doc);

    [DllImport("winspool.drv", EntryPoint = "EndDocPrinter", SetLastError = true)]
    private static extern bool EndDocPrinter(nint handle);

    [DllImport("winspool.drv", EntryPoint = "StartPagePrinter", SetLastError = true)]
    private static extern bool StartPagePrinter(nint handle);

    [DllImport("winspool.drv", EntryPoint = "EndPagePrinter", SetLastError = true)]
    private static extern bool EndPagePrinter(nint handle);

    [DllImport("winspool.drv", EntryPoint = "WritePrinter", SetLastError = true)]
    private static extern bool WritePrinter(nint handle, byte[] data, int count, out int written);

    #endregion

    public SpoolerStatus Status(string printerName)
    {
        if (!OpenPrinterW(printerName, out var handle, nint.Zero))
            return new SpoolerStatus(SpoolerState.NotFound); // lets the UI say "pick another printer"

        try
        {
            GetPrinterW(handle, 2, nint.Zero, 0, out var needed); // first call reports the size
            // The sizing call is expected to fail with no buffer; if it still reports no size, the
            // printer is reported as Ready rather than as an error.
            if (needed <= 0) return new SpoolerStatus(SpoolerState.Ready);

            var buffer = Marshal.AllocHGlobal(needed);
            try
            {
                // A failure on the second call also falls back to Ready, so NotFound is returned
                // only when OpenPrinterW itself fails.
                if (!GetPrinterW(handle, 2, buffer, needed, out _))
                    return new SpoolerStatus(SpoolerState.Ready);
                return Interpret(Marshal.PtrToStructure<PrinterInfo2>(buffer));
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }
        finally { ClosePrinter(handle); }
    }

    /// <summary>Every installed printer with its current spooler status (level 2 of EnumPrinters).</summary>
    public IReadOnlyList<SpoolerPrinter> List()
    {
        const int Local = 0x02, Connections = 0x04; // printers attached here + ones this machine uses

        // Same two-call pattern as Status: a null name enumerates this machine's printers, and the
        // first call only fills needed with the byte count for all entries plus their strings.
        EnumPrintersW(Local | Connections, null!, 2, nint.Zero, 0, out var needed, out _);
        if (needed <= 0) return Array.Empty<SpoolerPrinter>();

        var buffer = Marshal.AllocHGlobal(needed);
        try
        {
            // count comes only from this second call; the entries sit back to back at the start of
            // the buffer, with the strings they point to further into the same block.
            if (!EnumPrintersW(Local | Connections, null!, 2, buffer, needed, out _, out var count))
                return Array.Empty<SpoolerPrinter>();

            var size = Marshal.SizeOf<PrinterInfo2>();
            var printers = new List<SpoolerPrinter>();
            for (var i = 0; i < count; i++)
            {
                // Each entry, with its name and port strings, must be read here, before the
                // finally frees the buffer that all their pointers refer to.
                var info = Marshal.PtrToStructure<PrinterInfo2>(buffer + i * size);
                var name = Marshal.PtrToStringUni(info.PrinterName);
                // Entries without a name are skipped, so the list can hold fewer printers than
                // count.
                if (string.IsNullOrEmpty(name)) continue;

                printers.Add(new SpoolerPrinter(
                    name,
                    Marshal.PtrToStringUni(info.PortName) ?? string.Empty,
                    Interpret(info)));
            }
            // Sorting by name, ignoring case under the current culture, gives the printers page a
            // stable order whatever order the spooler returns.
            return printers.OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    /// <summary>
    /// Collapses winspool's flag soup into the one thing the cashier needs to know. Working offline,
    /// being offline and being unavailable are all reported as Offline; paper, cover, pause and error
    /// states are reported as a Problem with a short reason.
    /// </summary>
    private static SpoolerStatus Interpret(PrinterInfo2 info)
    {
        // Offline wins over every alarm: a printer set to Work Offline whose Status also has the
        // paper-out bit is reported only as Offline.
        if ((info.Attributes & AttributeWorkOffline) != 0
            || (info.Status & (StatusOffline | StatusNotAvailable)) != 0)
        {
            return new SpoolerStatus(SpoolerState.Offline);
        }

        // Alarms take a bit longer to clear than going offline, so say which one it is.
        var alarm = (info.Status & StatusPaperOut) != 0 ? "out of paper"
            : (info.Status & (StatusPaperJam | StatusPaperProblem)) != 0 ? "paper problem"
            : (info.Status & StatusDoorOpen) != 0 ? "cover open"
            : (info.Status & StatusPaused) != 0 ? "paused"
            : (info.Status & (StatusError | StatusUserIntervention)) != 0 ? "error"
            : null;

        // The first matching bit in the chain above decides the reason, so a Status of paper out
        // plus paused (0x10 | 0x01) gives Problem with "out of paper", and a Status of 0 gives
        // Ready.
        return alarm is null
            ? new SpoolerStatus(SpoolerState.Ready)
            : new SpoolerStatus(SpoolerState.Problem, alarm);
    }

    // The slip is raw ESC/POS — never touch the GDI driver, which would rasterise the text.
    public void Send(string printerName, string documentName, byte[] data)
    {
        // Unlike Status, a printer that cannot be opened is an exception here, carrying the Win32
        // error from OpenPrinterW.
        if (!OpenPrinterW(printerName, out var handle, nint.Zero))
            throw new Win32Exception(Marshal.GetLastWin32Error());

        try
        {
            var doc = new DocInfo1 { DocName = documentName, DataType = "RAW" };
            // StartDocPrinterW returns a job id, and zero means failure; from this point
            // EndDocPrinter runs in the finally even if a later step throws.
            if (StartDocPrinterW(handle, 1, ref doc) == 0)
                throw new Win32Exception(Marshal.GetLastWin32Error());

            try
            {
                if (!StartPagePrinter(handle))
                    throw new Win32Exception(Marshal.GetLastWin32Error());

                // A write that reports success but accepts fewer bytes than given is also treated
                // as a failure, because the whole slip goes out in this single call.
                if (!WritePrinter(handle, data, data.Length, out var written) || written != data.Length)
                    throw new Win32Exception(Marshal.GetLastWin32Error());

                // Reached only when the write succeeds; when a step throws, the page is left to
                // EndDocPrinter in the finally.
                EndPagePrinter(handle);
            }
            finally { EndDocPrinter(handle); }
        }
        finally { ClosePrinter(handle); }
    }
}

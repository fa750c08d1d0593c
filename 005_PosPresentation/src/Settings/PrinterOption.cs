/*
 * Maps a printer's state to owner-facing status text and rebuilds the dropdown list. Missing saved
 * or chosen printers are placed at the front, and the previous list instance is reused when its
 * contents are unchanged.
 */
using Pos.Core.Sales;

namespace Pos.Presentation.Settings;

/// <summary>An installed printer as the dropdown presents it, with its live state.</summary>
public sealed record PrinterOption(string Name, string PortLabel, PrinterState State)
{
    /// <summary>The status a shop owner reads — never a Windows error code.</summary>
    public string StatusText => State switch
    {
        PrinterState.Ready => "Connected",
        PrinterState.Offline => "Offline",
        PrinterState.NotFound => "Not installed",
        _ => "Needs attention",
    };

    /// <summary>True when a sale can print now — the only state without a warning.</summary>
    public bool IsReady => State == PrinterState.Ready;

    /// <summary>
    /// Lists the installed printers and keeps today's choice on screen.
    /// </summary>
    /// <remarks>
    /// When the configured printer is no longer installed it is listed anyway — marked
    /// Not installed — because the person must still be able to see and change what is
    /// plugged in. Returns <paramref name="current"/> itself when nothing has changed,
    /// so an observable property raises no spurious change.
    /// </remarks>
    public static IReadOnlyList<PrinterOption> Merge(
        IEnumerable<PrinterOption> installed,
        IReadOnlyList<PrinterOption> current,
        string chosen,
        string saved,
        out PrinterOption selected)
    {
        // Copying into a new list lets the inserts below leave the caller's sequence untouched.
        var merged = installed.ToList();

        // The configured name and the picked name both stay listed, marked Not installed
        // when they are missing, so the person can still see them.
        foreach (var name in new[] { saved, chosen }.OfType<string>().Distinct())
        {
            // Names compare ordinally and case-sensitively. Each missing name goes to index 0, so
            // installed [A], saved B, chosen C gives [C, B, A].
            if (merged.All(o => o.Name != name))
                merged.Insert(0, new PrinterOption(name, string.Empty, PrinterState.NotFound));
        }

        // Record value equality lets a rebuilt but identical list keep the old reference.
        IReadOnlyList<PrinterOption> next = merged.SequenceEqual(current) ? current : merged;
        // A non-null chosen name always matches here, because a missing one was inserted above.
        selected = next.FirstOrDefault(o => o.Name == chosen);
        return next;
    }
}

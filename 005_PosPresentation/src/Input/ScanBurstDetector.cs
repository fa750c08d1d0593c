/*
 * Separates scanner input from hand typing by timing each keystroke as it arrives. The caller
 * feeds characters to OnCharacter and group separators to OnSeparator, then calls OnEnter on
 * Enter, which returns the held code or null. Reset clears the state. IsInBurst lets the caller
 * ask whether a keystroke would extend the burst already held. The held text and the two ticks are
 * the only state, and every method shares them.
 */
namespace Pos.Presentation.Input;

/// <summary>
/// Tells a barcode scanner's keystroke burst apart from the cashier's typing. A scanner sends its
/// characters and the closing Enter milliseconds apart, while a person's keystrokes are far apart.
/// The caller holds the keystrokes while the detector decides. It plays them through only when they
/// turn out to have been typed by hand.
///
/// All timing is in whole milliseconds, so the class works with plain integers and needs no clock
/// or framework type.
/// </summary>
public sealed class ScanBurstDetector
{
    /// <summary>How close together, in milliseconds, one keystroke must follow the last to continue a burst.</summary>
    public int MaxGapMs { get; init; } = 100;

    /// <summary>The fewest characters a burst must hold before its Enter to count as a scanned code.</summary>
    public int MinLength { get; init; } = 6;

    /// <summary>
    /// The most the inter-key gap may average across a burst. A scanner's keystrokes run together,
    /// and a person's average out higher.
    /// </summary>
    public int MaxMeanGapMs { get; init; } = 35;

    private readonly System.Text.StringBuilder _burst = new();
    /// <summary>
    /// Tick of the burst's second character, where the span that OnEnter averages begins. Both
    /// ticks hold long.MinValue when there is no value, and the methods test for that before they
    /// subtract.
    /// </summary>
    private long _secondAt = long.MinValue;
    private long _lastAt = long.MinValue;

    /// <summary>Group separator (FNC1), as a scanner sends it between the fields of a GS1 code.</summary>
    public const char Gs = (char)0x1D;

    /// <summary>Characters of the burst held so far.</summary>
    public int BurstLength => _burst.Length;

    /// <summary>
    /// Whether a keystroke at this tick would still be part of the burst held so far. That needs at
    /// least two characters held, and this keystroke must follow the last within <see cref="MaxMeanGapMs"/>.
    /// </summary>
    public bool IsInBurst(long atMs)
    {
        // A single held character gives no gap to judge yet.
        if (_burst.Length < 2 || _lastAt == long.MinValue)
        {
            return false;
        }
        return atMs - _lastAt <= MaxMeanGapMs;
    }

    /// <summary>
    /// Record a character. Returning true means it was the first of a fresh burst, because it
    /// followed a pause longer than <see cref="MaxGapMs"/>. That tells the caller to let go of the
    /// keystrokes still being held from before this one.
    /// </summary>
    public bool OnCharacter(char c, long atMs)
    {
        // A new burst starts when nothing is held or the pause exceeds MaxGapMs. With the default
        // of 100, a keystroke at 650 after one at 500 starts over. The MinValue test runs first,
        // so the subtraction never uses the empty marker.
        bool start = _lastAt == long.MinValue || atMs - _lastAt > MaxGapMs;
        if (start)
        {
            _burst.Clear();
            _secondAt = long.MinValue;
        }
        else if (_burst.Length == 1)
        {
            _secondAt = atMs;
        }
        _burst.Append(c);
        _lastAt = atMs;
        return start;
    }

    /// <summary>Record a scanner's group separator (<see cref="Gs"/>) as part of the burst.</summary>
    public void OnSeparator(long atMs)
    {
        _burst.Append(Gs);
        _lastAt = atMs;
    }

    /// <summary>
    /// An Enter has arrived. Returns the held burst when it has a scanned code's shape, and null
    /// otherwise. The shape needs at least <see cref="MinLength"/> characters and an Enter within
    /// <see cref="MaxGapMs"/> of the last one. The gaps since the second character must also average
    /// no more than <see cref="MaxMeanGapMs"/>. The held burst is discarded either way.
    /// </summary>
    public string? OnEnter(long atMs)
    {
        string? burst = null;
        // With eight characters, the second at 1000 and Enter at 1210, the gaps average 210 / 7 =
        // 30 ms, within the default of 35. If the Enter comes at 1300 instead, they average about
        // 43 and the burst is refused.
        if (_burst.Length >= MinLength
            && _lastAt != long.MinValue
            && atMs - _lastAt <= MaxGapMs
            && ((double)(atMs - _secondAt) / (_burst.Length - 1)) <= MaxMeanGapMs)
        {
            burst = _burst.ToString();
        }
        // Resetting before returning discards the held text whether or not it qualified.
        Reset();
        return burst;
    }

    /// <summary>Start over — after a burst has been delivered or discarded.</summary>
    public void Reset()
    {
        _burst.Clear();
        _secondAt = long.MinValue;
        _lastAt = long.MinValue;
    }
}

/*
 * Encodes text as Code 128 for every printer path and the on-screen preview. Symbols gives the
 * symbol values from the start code to the stop code, using code set B for printable ASCII and
 * code set C for runs of digit pairs wherever that makes the symbol shorter. Widths turns those
 * symbols into alternating bar and space module widths from the standard pattern table, and
 * Modules adds them up. No quiet zone is included; callers leave their own margins.
 */
namespace Pos.Core.Labels;

/// <summary>
/// Code 128 (sets B and C) as symbol values and bar/space module widths, shared by the receipt,
/// label and screen renderers so every barcode is the same.
/// </summary>
public static class Code128
{
    private const int StartB = 104;
    private const int StartC = 105;
    private const int CodeB = 100;
    private const int CodeC = 99;
    private const int Stop = 106;

    /// <summary>
    /// Bar/space widths for symbol values 0 to 106, bar first. Values 0 to 105 are 11 modules
    /// each; the stop code 106 is 13 modules because it carries the final bar.
    /// </summary>
    private static readonly string[] Patterns =
    [
        "212222", "222122", "222221", "121223", "121322", "131222", "122213", "122312", "132212", "221213",
        "221312", "231212", "112232", "122132", "122231", "113222", "123122", "123221", "223211", "221132",
        "221231", "213212", "223112", "312131", "311222", "321122", "321221", "312212", "322112", "322211",
        "212123", "212321", "232121", "111323", "131123", "131321", "112313", "132113", "132311", "211313",
        "231113", "231311", "112133", "112331", "132131", "113123", "113321", "133121", "313121", "211331",
        "231131", "213113", "213311", "213131", "311123", "311321", "331121", "312113", "312311", "332111",
        "314111", "221411", "431111", "111224", "111422", "121124", "121421", "141122", "141221", "112214",
        "112412", "122114", "122411", "142112", "142211", "241211", "221114", "413111", "241112", "134111",
        "111242", "121142", "121241", "114212", "124112", "124211", "411212", "421112", "421211", "212141",
        "214121", "412121", "111143", "111341", "131141", "114113", "114311", "411113", "411311", "113141",
        "114131", "311141", "411131", "211412", "211214", "211232", "2331112",
    ];

    /// <summary>
    /// The symbol values for <paramref name="value"/>: the start code (104 for set B, 105 for set
    /// C), the data symbols with 99/100 switches between sets C and B, the mod 103 check symbol
    /// and the stop code 106. "ABC" gives 104, 33, 34, 35, 1, 106.
    /// </summary>
    /// <exception cref="ArgumentException">A character is outside printable ASCII (space to DEL),
    /// which sets B and C cannot carry.</exception>
    public static IReadOnlyList<int> Symbols(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        foreach (var ch in value)
        {
            if (ch is < ' ' or > (char)127)
            {
                throw new ArgumentException(
                    $"Code 128 can't carry the character U+{(int)ch:X4}; use printable ASCII only.", nameof(value));
            }
        }

        // cost[i, s] is the fewest symbols that encode value[i..] when the current set is s
        // (0 = B, 1 = C). Filled from the end so each choice looks ahead to the cheapest rest.
        var n = value.Length;
        var cost = new int[n + 1, 2];
        for (var i = n - 1; i >= 0; i--)
        {
            var pair = IsDigitPair(value, i);
            // In B: one character here, or switch to C and take a digit pair.
            var stayB = 1 + cost[i + 1, 0];
            cost[i, 0] = pair ? Math.Min(stayB, 2 + cost[i + 2, 1]) : stayB;
            // In C: a digit pair here, or switch to B and take one character.
            var toB = 2 + cost[i + 1, 0];
            cost[i, 1] = pair ? Math.Min(1 + cost[i + 2, 1], toB) : toB;
        }

        // Start C only when it is strictly shorter; a tie keeps the plainer set B.
        var set = n > 0 && cost[0, 1] < cost[0, 0] ? 1 : 0;
        var symbols = new List<int>(cost[0, set] + 3) { set == 1 ? StartC : StartB };
        for (var i = 0; i < n;)
        {
            var pair = IsDigitPair(value, i);
            if (set == 0)
            {
                // A switch to C happens only when it is strictly shorter than staying in B.
                if (pair && 2 + cost[i + 2, 1] < 1 + cost[i + 1, 0])
                {
                    symbols.Add(CodeC);
                    set = 1;
                    continue;
                }
                // Set B: the symbol value is the ASCII code minus 32, so 'A' is 33.
                symbols.Add(value[i] - 32);
                i++;
            }
            else
            {
                if (pair && 1 + cost[i + 2, 1] <= 2 + cost[i + 1, 0])
                {
                    // Set C: two digits as one value, so "12" is 12.
                    symbols.Add(((value[i] - '0') * 10) + (value[i + 1] - '0'));
                    i += 2;
                    continue;
                }
                symbols.Add(CodeB);
                set = 0;
            }
        }

        // The check symbol weights the start code by 1 and each later symbol by its position.
        var sum = symbols[0];
        for (var k = 1; k < symbols.Count; k++)
        {
            sum += k * symbols[k];
        }
        symbols.Add(sum % 103);
        symbols.Add(Stop);
        return symbols;
    }

    /// <summary>
    /// Module widths for <paramref name="value"/>, alternating bar and space and starting with a
    /// bar: six per symbol and seven for the stop code, which ends on the final bar. No quiet zone.
    /// </summary>
    /// <exception cref="ArgumentException">As for <see cref="Symbols"/>.</exception>
    public static IReadOnlyList<int> Widths(string value)
    {
        var symbols = Symbols(value);
        var widths = new List<int>((symbols.Count * 6) + 1);
        foreach (var symbol in symbols)
        {
            foreach (var digit in Patterns[symbol])
            {
                widths.Add(digit - '0');
            }
        }
        return widths;
    }

    /// <summary>
    /// Total width of the symbol in modules, without quiet zones: 11 per symbol plus 2 for the
    /// stop code's final bar, so "ABC" (6 symbols) is 68.
    /// </summary>
    /// <exception cref="ArgumentException">As for <see cref="Symbols"/>.</exception>
    public static int Modules(string value) => Widths(value).Sum();

    private static bool IsDigitPair(string value, int i) =>
        i + 1 < value.Length && char.IsAsciiDigit(value[i]) && char.IsAsciiDigit(value[i + 1]);
}

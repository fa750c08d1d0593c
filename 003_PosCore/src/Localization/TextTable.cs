/*
 * Translates English UI strings into Urdu from a flat key-to-text catalogue. The constructor
 * splits entries into exact keys and placeholder templates. Translate checks exact keys, then a
 * bounded memo, then Compose. Compose tries, in order: value/unit pair lists, a sentence ending in
 * such pairs, a strict template match, each part between ' · ' separators on its own, and finally
 * a lenient template match. Template arguments go back through Word, which may call Translate, so
 * templates nest inside one another.
 */
namespace Pos.Core.Localization;

using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;

/// <summary>
/// The English-to-Urdu catalogue the resources cannot supply.
/// </summary>
/// <remarks>
/// Two entry shapes. An exact key comes first and always wins: it is how a screen owns a
/// specific wording, which a general rule cannot. An entry whose English carries a
/// placeholder is a template - "{0} day sales total" with its Urdu sentence - and matches
/// the sentences the host builds; filling the arguments back in keeps them in their order
/// however the Urdu places them.
///
/// A filled argument can itself be run through the table, because many of the host's
/// sentences are composed of parts that are templates in their own right.
/// </remarks>
public sealed partial class TextTable
{
    /// <summary>
    /// Caps the memoised compositions; reaching the cap clears the whole memo rather than evicting
    /// single entries.
    /// </summary>
    private const int MaxRemembered = 8192;
    private const string Separator = " · ";

    private readonly Dictionary<string, string> _exact = new(StringComparer.Ordinal);
    private readonly List<Template> _templates = new();
    /// <summary>
    /// Holds only Compose results, never exact hits; it is emptied whole once it reaches
    /// MaxRemembered.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _seen = new(StringComparer.Ordinal);

    public TextTable(IReadOnlyDictionary<string, string> entries)
    {
        foreach (var (english, translated) in entries)
        {
            // "_comment" and any blank value are notes, not translations.
            if (english.StartsWith('_') || string.IsNullOrWhiteSpace(translated))
            {
                continue;
            }

            // Any {n} placeholder makes the key a template: '{0} day sales total' becomes one,
            // while 'Sales' stays exact.
            if (Blank().IsMatch(english))
            {
                // A key that is nothing but placeholders would match any text.
                if (Blank().Replace(english, string.Empty).Length > 0)
                {
                    _templates.Add(Template.Parse(english, translated));
                }
            }
            else
            {
                _exact[english] = translated;
            }
        }

        // The longest fixed text goes first, so one template cannot eat another's anchors.
        _templates.Sort((a, b) => b.FixedLength.CompareTo(a.FixedLength));
    }

    /// <summary>Exact keys plus templates the host builds sentences from.</summary>
    public int Count => _exact.Count + _templates.Count;

    /// <summary>True when the catalogue holds this English string as an exact key or a template.</summary>
    public bool Has(string english) => _exact.ContainsKey(english) || _templates.Exists(t => t.English == english);

    /// <summary>The English with its words filled from this catalogue; text it has no entry for comes back unchanged.</summary>
    public string Translate(string english)
    {
        // Exact keys are checked before the memo, so they are never stored there.
        if (_exact.TryGetValue(english, out var exact))
        {
            return exact;
        }

        // The same handful of strings is asked for again and again, so the composition
        // below runs once per distinct string until the memory is full.
        if (_seen.TryGetValue(english, out var remembered))
        {
            return remembered;
        }

        var filled = Compose(english);
        // A full memo is emptied first, then refills from this result onward.
        if (_seen.Count >= MaxRemembered)
        {
            _seen.Clear();
        }

        // Untranslated results are remembered too, so a miss also skips Compose the next time.
        return _seen[english] = filled;
    }

    // The detail strip joins counts and units ("60 boxes"); walking them as value/unit pairs
    // translates them without a template for every arrangement.
    private static readonly HashSet<string> s_units = new(StringComparer.Ordinal)
    {
        "box", "boxes", "piece", "pieces", "tablet", "tablets", "capsule", "capsules",
        "vial", "vials", "ampoule", "ampoules", "sachet", "sachets", "strip", "strips",
    };

    private string PackWords(string english)
    {
        var tokens = english.Split(' ');
        // An odd token count cannot be number/unit pairs, so '60 boxes 10' is rejected here.
        if (tokens.Length % 2 != 0 || tokens.Length == 0)
        {
            return null;
        }

        // Every pair must lead with a number and end with a known unit; anything else is a
        // sentence and is left to the templates.
        var packed = new List<string>(tokens.Length);
        for (var i = 0; i < tokens.Length; i += 2)
        {
            // A number may hold ASCII digits and commas, like '1,200', but no other sign; a
            // decimal point or a minus sign makes the string a sentence.
            if (tokens[i].Any(c => !(char.IsAsciiDigit(c) || c == ','))
                || !s_units.Contains(tokens[i + 1]))
            {
                return null;
            }

            packed.Add(tokens[i]);
            // Numbers pass through untouched, and a unit with no exact entry stays English, so '60
            // boxes 10 strips' keeps its pair order with each unit translated where the catalogue
            // has it.
            packed.Add(_exact.TryGetValue(tokens[i + 1], out var unit) ? unit : tokens[i + 1]);
        }

        return string.Join(" ", packed);
    }

    private string Compose(string english)
    {
        // A string that is nothing but value/unit pairs is translated pair by pair.
        var packed = PackWords(english);
        if (packed is not null)
        {
            return packed;
        }

        // A sentence that ends in value/unit pairs: the words before them name a template
        // with one argument, and the translated pairs fill it.
        var words = english.Split(' ');
        // cut starts at 1 and stops two words short of the end, so the head has at least one word
        // and the tail at least two; the longest tail is tried first.
        for (var cut = 1; cut < words.Length - 1; cut++)
        {
            var pairs = PackWords(string.Join(" ", words[cut..]));
            if (pairs is null)
            {
                continue;
            }

            // For 'Stock 60 boxes', cut 1 gives the tail '60 boxes' and the head 'Stock {0}',
            // which must be some template's exact English.
            var head = string.Join(" ", words[..cut]) + " {0}";
            var template = _templates.FirstOrDefault(t => t.English == head);
            // The word function ignores the captured text and returns the pairs already
            // translated; the pass is non-strict, so the separator rule does not apply.
            if (template is not null && template.TryApply(english, _ => pairs, strict: false, out var composed))
            {
                return composed;
            }
        }

        // Strict first: an argument that holds the separator belongs to a longer sentence,
        // not to a template that does not carry the separator itself.
        if (Fill(english, strict: true) is { } strictFill)
        {
            return strictFill;
        }

        if (english.Contains(Separator, StringComparison.Ordinal))
        {
            // Each part goes back through Translate, so it can hit exact keys, the memo, its own
            // templates or a further split.
            var parts = english.Split(Separator);
            var changed = false;
            for (var i = 0; i < parts.Length; i++)
            {
                var translated = Translate(parts[i]);
                changed |= !string.Equals(translated, parts[i], StringComparison.Ordinal);
                parts[i] = translated;
            }

            // Each separated part is translated on its own.
            if (changed)
            {
                return string.Join(Separator, parts);
            }

            // No part changed, so the whole string is tried against the templates once more,
            // this time letting an argument hold the separator.
            return Fill(english, strict: false) ?? english;
        }

        return english;
    }

    // The first matching template wins; they are sorted longest fixed text first.
    private string Fill(string english, bool strict)
    {
        foreach (var template in _templates)
        {
            if (template.TryApply(english, Word, strict, out var composed))
            {
                return composed;
            }
        }

        return null;
    }

    private string Word(string value)
    {
        if (value.Length == 0)
        {
            return value;
        }

        if (_exact.TryGetValue(value, out var exact))
        {
            return exact;
        }

        // A value that starts with a capital and holds no separator is kept as it is; one that
        // starts with a digit or a lower-case letter, or holds the separator, goes through the
        // whole catalogue.
        if (!char.IsDigit(value[0]) && !char.IsLower(value[0]) && !value.Contains(Separator, StringComparison.Ordinal))
        {
            // A value starting with a capital, or with a sign such as '(' for which IsLower is
            // also false, is kept as typed, like 'BILL000041'.
            return value;
        }

        // Digits and lower-case starts go through Translate, so an argument like '3 days' can
        // itself match a template or a pair list.
        return Translate(value);
    }

    /// <summary>
    /// A name-to-translation JSON object, the shape the catalogue files use.
    /// </summary>
    public static TextTable Parse(string json)
        => new(JsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? new());

    /// <summary>The catalogue compiled into the assembly - no file copy to keep in step.</summary>
    internal static TextTable LoadEmbedded()
    {
        // The resource name must match the embedded file; a missing resource yields the empty
        // catalogue instead of an exception.
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Pos.Core.Localization.ur.json");
        if (stream is null)
        {
            return Empty;
        }

        using var reader = new StreamReader(stream, System.Text.Encoding.UTF8);
        return Parse(reader.ReadToEnd());
    }

    /// <summary>A catalogue with no entries.</summary>
    public static TextTable Empty { get; } = new(new Dictionary<string, string>());

    [GeneratedRegex(@"\{\d+\}")]
    private static partial Regex Blank();

    /// <summary>An English pattern and the catalogue's words for it.</summary>
    private sealed class Template
    {
        /// <param name="english">the sentence the host builds, with "{0}" where something was spliced in.</param>
        /// <param name="translated">the same sentence in Urdu order, with the words in the catalogue.</param>
        public static Template Parse(string english, string translated)
        {
            // The fixed text around the placeholders: '{0} day sales total' splits into '' and '
            // day sales total'.
            var fixedParts = Blank().Split(english);
            // Placeholder indices in the order they appear in the English, which is also the order
            // of the regex groups.
            var order = Blank().Matches(english)
                .Select(m => int.Parse(m.Value[1..^1], CultureInfo.InvariantCulture))
                .ToArray();

            // Each placeholder becomes a non-greedy group between the escaped fixed text.
            var body = new System.Text.StringBuilder("^");
            for (var i = 0; i < fixedParts.Length; i++)
            {
                body.Append(Regex.Escape(fixedParts[i]));
                if (i < order.Length)
                {
                    // Each group is lazy and needs at least one character, so with adjacent
                    // placeholders the earlier ones take as little text as they can.
                    body.Append("(.+?)");
                }
            }

            body.Append('$');
            return new Template
            {
                English = english,
                FixedLength = fixedParts.Sum(p => p.Length),
                _match = new Regex(body.ToString(), RegexOptions.Singleline | RegexOptions.CultureInvariant),
                _translated = translated,
                _order = order,
            };
        }

        public int FixedLength { get; private init; }

        public string English { get; private init; } = string.Empty;

        private Regex _match;
        private string _translated;
        private int[] _order = Array.Empty<int>();

        /// <returns>whether <paramref name="text"/> is this sentence, with its spliced parts translated.</returns>
        public bool TryApply(string text, Func<string, string> word, bool strict, out string filled)
        {
            filled = text;
            var match = _match.Match(text);
            if (!match.Success)
            {
                return false;
            }

            // In a strict pass an argument may not hold the separator unless the template
            // itself does.
            if (strict)
            {
                for (var i = 1; i < match.Groups.Count; i++)
                {
                    if (match.Groups[i].Value.Contains(Separator, StringComparison.Ordinal)
                        && !English.Contains(Separator, StringComparison.Ordinal))
                    {
                        return false;
                    }
                }
            }

            // Sized by the largest index, so '{1} of {0}' fills words[1] from the first group and
            // words[0] from the second; an index never used stays null and formats as empty.
            var words = new string[_order.Length == 0 ? 0 : _order.Max() + 1];
            for (var i = 0; i < _order.Length; i++)
            {
                words[_order[i]] = word(match.Groups[i + 1].Value);
            }

            // The Urdu text places {0} and {1} wherever its word order needs them, and the
            // invariant culture keeps the formatting fixed.
            filled = string.Format(CultureInfo.InvariantCulture, _translated, words);
            return true;
        }
    }
}

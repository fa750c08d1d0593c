/*
 * Describes a medicine's packing as levels, largest first. It splits a tablet count greedily into
 * whole packs, prices the split and words quantities. Build derives any untyped price from the
 * level above.
 */
namespace Pos.Core.Catalog;
public sealed record PackSizes(IReadOnlyList<PackLevel> Levels)
{
	public const string Box = "Box";
	public const string Strip = "Strip";
	public const string Tablet = "Tablet";
	public const string Capsule = "Capsule";
	public const string Sachet = "Sachet";
	public const string Ampoule = "Ampoule";
	public const string Vial = "Vial";
	public const string Piece = "Piece";
	public const int MaxTablets = 10000;
/// <summary>
/// Sorted copy of the given levels with most tablets first. Ties go Box, then Strip, then the rest,
/// so a box holding one strip sorts ahead of that strip.
/// </summary>
private readonly IReadOnlyList<PackLevel> _levels = new List<PackLevel>(
			Levels.OrderByDescending(l => l.Tablets)
				  .ThenBy(l => l.Name switch { Box => 0, Strip => 1, _ => 2 }));
	public IReadOnlyList<PackLevel> Levels => _levels;
	public PackLevel Smallest => _levels[^1];
	public PackLevel Biggest => _levels[0];
	public PackLevel? StripLevel => _levels.FirstOrDefault(l => l.Name == Strip);
	public PackLevel ScanLevel => StripLevel ?? Biggest;
	/// <summary>
	/// True for levels such as Box 10, Strip 10, Tablet 1. CountLevels then drops the box, so
	/// counts come out in strips.
	/// </summary>
	public bool BoxIsOneStrip => StripLevel is { } s && _levels.Count > 2 && Biggest.Tablets == s.Tablets;
	public IReadOnlyList<PackLevel> CountLevels => BoxIsOneStrip
		? new List<PackLevel>(_levels.Skip(1))
		: _levels;
	public PackLevel ListLevel => CountLevels[0];
	/// <summary>
	/// Takes as many whole packs of each level as fit, biggest first. For example, Box 30, Strip
	/// 10, Tablet 1 splits 47 into 1 box, 1 strip and 7 tablets. Negative input gives an empty
	/// list.
	/// </summary>
	public IReadOnlyList<(PackLevel Level, int Count)> Split(int tablets)
	{
		var parts = new List<(PackLevel, int)>();
		var left = Math.Max(0, tablets);
		foreach (var level in CountLevels)
		{
			var n = left / level.Tablets;
			if (n <= 0)
				continue;
			parts.Add((level, n));
			left -= n * level.Tablets;
		}
		return parts;
	}
	public decimal PriceOf(int tablets)
		=> Split(tablets).Sum(p => p.Level.Price * p.Count);
	public PackLevel PriceLevel(int tablets)
		=> Split(tablets).FirstOrDefault().Level ?? Smallest;
	public string Describe(decimal tablets)
		=> Words((int)Math.Max(0m, Math.Floor(tablets)), Smallest.Name);
	public static string Words(int count, string level)
		=> string.Create(System.Globalization.CultureInfo.InvariantCulture,
			$"{count:N0} {(count == 1 ? level.ToLowerInvariant() : Plural(level))}");
	public static string Plural(string level)
	=> level == Box ? "boxes" : level.ToLowerInvariant() + "s";
	public static readonly IReadOnlyList<string> SmallestNames = new List<string>(
		[Tablet, Capsule, Sachet, Ampoule, Vial, Piece]);
/// <summary>
/// Rounds the share up to a whole unit, so 100 over 3 gives 34. A count of zero or less returns the
/// price unchanged.
/// </summary>
public static decimal WorkedOut(decimal priceAbove, int howMany)
		=> howMany > 0 ? Math.Ceiling(priceAbove / howMany) : priceAbove;
public static PackSizes Build(int? tabletsPerStrip, int perBox, decimal boxPrice, decimal? stripPrice, decimal? tabletPrice, string? boxBarcode = null, string? stripBarcode = null, string smallest = Tablet)
	{
		smallest = SmallestNames.Contains(smallest) ? smallest : Tablet;
		var levels = new List<PackLevel>();
		if (tabletsPerStrip is { } strip)
		{
			var stripValue = stripPrice ?? WorkedOut(boxPrice, perBox);
			levels.Add(new PackLevel(Box, strip * perBox, boxPrice, true, boxBarcode));
			levels.Add(new PackLevel(Strip, strip, stripValue, stripPrice is not null, stripBarcode));
			levels.Add(new PackLevel(smallest, 1, tabletPrice ?? WorkedOut(stripValue, strip), tabletPrice is not null));
		}
		else
		{
			levels.Add(new PackLevel(Box, perBox, boxPrice, true, boxBarcode));
			levels.Add(new PackLevel(smallest, 1, tabletPrice ?? WorkedOut(boxPrice, perBox), tabletPrice is not null));
		}
		return new PackSizes(levels);
	}
	public int TabletsPerBox => Biggest.Tablets;
	public int? TabletsPerStrip => StripLevel?.Tablets;
	public int PerBox => StripLevel is { } strip ? Biggest.Tablets / strip.Tablets : Biggest.Tablets;
}

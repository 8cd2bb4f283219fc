/*
 * Builds immutable, canonical map metadata and rejects any input that breaks its rules by throwing
 * ArgumentException or one of its subclasses. Player records are built first through their own
 * CreateValidated. The map-level CreateValidated then checks text, sorts players by name, checks
 * the grid and cells, checks that player relationships resolve, and finally enforces a total size
 * budget over every projected string. Every string passes through Ra2ValidatedMapText, which
 * requires NFC form, no control or line/paragraph separator characters, and at most 64 KiB of
 * UTF-8. Name sets are sorted ordinally, so equal input yields equal output whatever the input
 * order.
 */
namespace ZenlaTec.Mods.RA2.Content;

using System.Collections.Immutable;
using System.Text;

using ZenlaTec.Primitives;

/// <summary>
/// Immutable record for one player. It can only be built through CreateValidated, so every instance
/// already satisfies the text rules.
/// </summary>
public sealed class ValidatedMapPlayerMetadata
{
	private ValidatedMapPlayerMetadata(
		string name,
		string? palette,
		string? bot,
		string? startingUnitsClass,
		bool allowBots,
		bool playable,
		bool required,
		bool ownsWorld,
		bool spectating,
		bool nonCombatant,
		bool lockFaction,
		string? faction,
		bool lockColor,
		Color color,
		CPos homeLocation,
		bool lockSpawn,
		int spawn,
		bool lockTeam,
		int team,
		bool lockHandicap,
		int handicap,
		ImmutableArray<string> allies,
		ImmutableArray<string> enemies)
	{
		Name = name;
		Palette = palette;
		Bot = bot;
		StartingUnitsClass = startingUnitsClass;
		AllowBots = allowBots;
		Playable = playable;
		Required = required;
		OwnsWorld = ownsWorld;
		Spectating = spectating;
		NonCombatant = nonCombatant;
		LockFaction = lockFaction;
		Faction = faction;
		LockColor = lockColor;
		Color = color;
		HomeLocation = homeLocation;
		LockSpawn = lockSpawn;
		Spawn = spawn;
		LockTeam = lockTeam;
		Team = team;
		LockHandicap = lockHandicap;
		Handicap = handicap;
		Allies = allies;
		Enemies = enemies;
	}

	public string Name { get; }
	public string? Palette { get; }
	public string? Bot { get; }
	public string? StartingUnitsClass { get; }
	public bool AllowBots { get; }
	public bool Playable { get; }
	public bool Required { get; }
	public bool OwnsWorld { get; }
	public bool Spectating { get; }
	public bool NonCombatant { get; }
	public bool LockFaction { get; }
	public string? Faction { get; }
	public bool LockColor { get; }
	public Color Color { get; }
	public CPos HomeLocation { get; }
	public bool LockSpawn { get; }
	public int Spawn { get; }
	public bool LockTeam { get; }
	public int Team { get; }
	public bool LockHandicap { get; }
	public int Handicap { get; }
	public ImmutableArray<string> Allies { get; }
	public ImmutableArray<string> Enemies { get; }

	/// <summary>
	/// Optional strings stay null when absent, but an empty string is rejected. Allies and enemies
	/// are each capped at 63 entries, must be unique even ignoring case, and are stored sorted. For
	/// example, ["Multi2","Creeps"] is stored as ["Creeps","Multi2"]. Name references are not
	/// resolved here; the map-level validation does that.
	/// </summary>
	internal static ValidatedMapPlayerMetadata CreateValidated(
		string name,
		string? palette,
		string? bot,
		string? startingUnitsClass,
		bool allowBots,
		bool playable,
		bool required,
		bool ownsWorld,
		bool spectating,
		bool nonCombatant,
		bool lockFaction,
		string? faction,
		bool lockColor,
		Color color,
		CPos homeLocation,
		bool lockSpawn,
		int spawn,
		bool lockTeam,
		int team,
		bool lockHandicap,
		int handicap,
		ImmutableArray<string> allies,
		ImmutableArray<string> enemies)
	{
		name = Ra2ValidatedMapText.Required(name, nameof(name));
		palette = Ra2ValidatedMapText.Optional(palette, nameof(palette));
		bot = Ra2ValidatedMapText.Optional(bot, nameof(bot));
		startingUnitsClass = Ra2ValidatedMapText.Optional(startingUnitsClass, nameof(startingUnitsClass));
		faction = Ra2ValidatedMapText.Optional(faction, nameof(faction));
		var validatedAllies = Ra2ValidatedMapText.StringArray(allies, 63, nameof(allies), sort: true);
		var validatedEnemies = Ra2ValidatedMapText.StringArray(enemies, 63, nameof(enemies), sort: true);
		return new(name, palette, bot, startingUnitsClass, allowBots, playable, required, ownsWorld, spectating,
			nonCombatant, lockFaction, faction, lockColor, color, homeLocation, lockSpawn, spawn, lockTeam, team,
			lockHandicap, handicap, validatedAllies, validatedEnemies);
	}

	/// <summary>
	/// Lists each non-null string this player contributes, in a fixed order. ValidateStringBudget
	/// consumes it to count strings and UTF-8 bytes.
	/// </summary>
	internal IEnumerable<string> ProjectStrings()
	{
		yield return Name;
		if (Palette is not null)
			yield return Palette;
		if (Bot is not null)
			yield return Bot;
		if (StartingUnitsClass is not null)
			yield return StartingUnitsClass;
		if (Faction is not null)
			yield return Faction;
		foreach (var ally in Allies)
			yield return ally;
		foreach (var enemy in Enemies)
			yield return enemy;
	}
}

/// <summary>
/// Map-level record whose players and spawn points have been checked against each other and against
/// the map grid.
/// </summary>
public sealed class ValidatedMapMetadata
{
	private ValidatedMapMetadata(
		string title,
		string author,
		ImmutableArray<string> categories,
		string tileset,
		MapGridType gridType,
		int2 mapSize,
		Rectangle bounds,
		ImmutableArray<ValidatedMapPlayerMetadata> players,
		ImmutableArray<CPos> spawnPoints)
	{
		Title = title;
		Author = author;
		Categories = categories;
		Tileset = tileset;
		GridType = gridType;
		MapSize = mapSize;
		Bounds = bounds;
		Players = players;
		SpawnPoints = spawnPoints;
		// Derived once at construction from the already-validated player list.
		PlayablePlayers = players.Count(player => player.Playable);
	}

	public string Title { get; }
	public string Author { get; }
	public ImmutableArray<string> Categories { get; }
	public string Tileset { get; }
	public MapGridType GridType { get; }
	public int2 MapSize { get; }
	public Rectangle Bounds { get; }
	public ImmutableArray<ValidatedMapPlayerMetadata> Players { get; }
	public ImmutableArray<CPos> SpawnPoints { get; }
	public int PlayablePlayers { get; }

	internal static ValidatedMapMetadata CreateValidated(
		string title,
		string author,
		ImmutableArray<string> categories,
		string tileset,
		MapGridType gridType,
		int2 mapSize,
		Rectangle bounds,
		ImmutableArray<ValidatedMapPlayerMetadata> players,
		ImmutableArray<CPos> spawnPoints)
	{
		title = Ra2ValidatedMapText.Required(title, nameof(title));
		author = Ra2ValidatedMapText.Required(author, nameof(author));
		tileset = Ra2ValidatedMapText.Required(tileset, nameof(tileset));
		// Categories are capped at 64 and are deduplicated like other sets, but they keep their
		// input order because sort is false.
		var validatedCategories = Ra2ValidatedMapText.StringArray(categories, 64,
			nameof(categories), sort: false);
		// Order matters here. Players are deduplicated and sorted before the shape and reference
		// checks use them, and the budget runs last so that it only counts strings that have
		// already been validated.
		var validatedPlayers = ValidatePlayers(players);
		var validatedSpawns = ValidateMapShape(gridType, mapSize, bounds, validatedPlayers, spawnPoints);
		ValidatePlayerReferences(validatedPlayers);
		ValidateStringBudget(title, author, tileset, validatedCategories, validatedPlayers);
		return new(title, author, validatedCategories, tileset, gridType, mapSize, bounds, validatedPlayers, validatedSpawns);
	}

	/// <summary>
	/// Players must form a non-default array of at most 63 non-null entries with names unique
	/// ignoring case. "Neutral" and "neutral" together fail, because the second Add into the
	/// case-insensitive set returns false. The result is ordered by ordinal name, so uppercase
	/// letters sort before lowercase ones.
	/// </summary>
	private static ImmutableArray<ValidatedMapPlayerMetadata> ValidatePlayers(ImmutableArray<ValidatedMapPlayerMetadata> players)
	{
		if (players.IsDefault)
			throw new ArgumentException("The player collection must be initialized.", nameof(players));
		if (players.Length > 63)
			throw new ArgumentOutOfRangeException(nameof(players));
		if (players.Any(static player => player is null))
			throw new ArgumentException("The player collection contains a null value.", nameof(players));

		var ordinalNames = new HashSet<string>(StringComparer.Ordinal);
		var caseInsensitiveNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		foreach (var player in players)
			if (!ordinalNames.Add(player.Name) || !caseInsensitiveNames.Add(player.Name))
				throw new ArgumentException("Player names must be ordinally unique without case aliases.", nameof(players));
		return players.OrderBy(static player => player.Name, StringComparer.Ordinal).ToImmutableArray();
	}

	private static ImmutableArray<CPos> ValidateMapShape(
		MapGridType gridType,
		int2 mapSize,
		Rectangle bounds,
		ImmutableArray<ValidatedMapPlayerMetadata> players,
		ImmutableArray<CPos> spawnPoints)
	{
		if (gridType is not (MapGridType.Rectangular or MapGridType.RectangularIsometric))
			throw new ArgumentOutOfRangeException(nameof(gridType));
		// Each axis must be between 1 and 512 cells. The area product is taken in long, so it
		// cannot overflow.
		if (mapSize.X is <= 0 or > 512 || mapSize.Y is <= 0 or > 512 ||
			(long)mapSize.X * mapSize.Y > 262144L)
			throw new ArgumentOutOfRangeException(nameof(mapSize));
		// Computed in long so that a large X plus Width cannot wrap around int and slip past the
		// map-size check. For example, with a 100x80 map, bounds (2,4,96,76) give right 98 and
		// bottom 80 and pass, while width 99 gives 101 and throws.
		var boundsRight = (long)bounds.X + bounds.Width;
		var boundsBottom = (long)bounds.Y + bounds.Height;
		if (bounds.X < 0 || bounds.Y < 0 || bounds.Width <= 0 || bounds.Height <= 0 || boundsRight > mapSize.X ||
			boundsBottom > mapSize.Y || (long)bounds.Width * bounds.Height > 262144L)
			throw new ArgumentOutOfRangeException(nameof(bounds));
		if (spawnPoints.IsDefault)
			throw new ArgumentException("The spawn collection must be initialized.", nameof(spawnPoints));
		// At most 8 spawn points. Each one must lie inside the bounds and appear only once.
		if (spawnPoints.Length > 8)
			throw new ArgumentOutOfRangeException(nameof(spawnPoints));
		var seenSpawns = new HashSet<CPos>();
		foreach (var cell in spawnPoints)
		{
			ValidateCell(cell, gridType, bounds, nameof(spawnPoints));
			if (!seenSpawns.Add(cell))
				throw new ArgumentException("Spawn points must be unique.", nameof(spawnPoints));
		}

		// A home location equal to CPos.Zero is not checked. Every other home location must fall
		// within the bounds, just like a spawn point.
		foreach (var player in players)
			if (player.HomeLocation != CPos.Zero)
				ValidateCell(player.HomeLocation, gridType, bounds, nameof(players));

		// Returns the spawn points in their input order; only the players are re-sorted.
		return ImmutableArray.CreateRange(spawnPoints);
	}

	private static void ValidateCell(CPos cell, MapGridType gridType, Rectangle bounds, string parameterName)
	{
		// Cells must be on layer 0. In the isometric grid, a cell whose X is less than its Y is
		// rejected before the conversion to map coordinates.
		if (cell.Layer != 0 || gridType == MapGridType.RectangularIsometric && cell.X < cell.Y)
			throw new ArgumentException("The map cell is outside the supported grid projection.", parameterName);
		// The bounds are in map (U,V) coordinates, so the cell is converted with the grid type
		// before the containment test.
		var position = cell.ToMPos(gridType);
		if (!bounds.Contains(position.U, position.V))
			throw new ArgumentException("The map cell is outside the playable bounds.", parameterName);
	}

	/// <summary>
	/// Every ally and enemy name must match a player name exactly under ordinal comparison.
	/// Case-only matches count as missing. A player may list its own name.
	/// </summary>
	private static void ValidatePlayerReferences(ImmutableArray<ValidatedMapPlayerMetadata> players)
	{
		var names = new HashSet<string>(players.Select(static player => player.Name), StringComparer.Ordinal);
		foreach (var player in players)
			if (player.Allies.Any(ally => !names.Contains(ally)) || player.Enemies.Any(enemy => !names.Contains(enemy)))
				throw new ArgumentException("Player relationship sets contain a dangling reference.", nameof(players));
	}

	private static void ValidateStringBudget(
		string title,
		string author,
		string tileset,
		ImmutableArray<string> categories,
		ImmutableArray<ValidatedMapPlayerMetadata> players)
	{
		// Counters for the strings and bytes accumulated across the whole map. They are checked on
		// every Add, so validation stops at the first string that crosses a limit.
		long count = 0;
		long bytes = 0;
		void Add(string value)
		{
			// checked arithmetic throws OverflowException instead of wrapping. With the caps below
			// it cannot be reached in practice.
			count = checked(count + 1);
			bytes = checked(bytes + Ra2ValidatedMapText.Utf8Length(value));
			// The limits are at most 262144 strings and 8388608 UTF-8 bytes in total for the
			// title, author, tileset, categories and every player's projected strings.
			if (count > 262144L ||
				bytes > 8388608L)
				throw new ArgumentException("The map metadata string projection exceeds its bounded envelope.");
		}

		Add(title);
		Add(author);
		Add(tileset);
		foreach (var category in categories)
			Add(category);
		foreach (var player in players)
			foreach (var value in player.ProjectStrings())
				Add(value);
	}
}

internal static class Ra2ValidatedMapText
{
	/// <summary>
	/// Throws on unencodable input such as a lone surrogate, instead of silently substituting a
	/// replacement character.
	/// </summary>
	private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

	public static string Required(string? value, string parameterName)
		=> Validate(value, parameterName, optional: false)!;
	public static string? Optional(string? value, string parameterName)
		=> Validate(value, parameterName, optional: true);

	private static string? Validate(string? value, string parameterName, bool optional)
	{
		if (value is null)
		{
			if (optional)
				return null;
			throw new ArgumentNullException(parameterName);
		}

		// Even an optional value, once present, must be non-empty and in NFC form. For example,
		// "e" followed by a combining acute accent is rejected, while the single precomposed "é"
		// passes. Any control character, including tab and newline, as well as U+2028 and U+2029,
		// is rejected.
		if (value.Length == 0 || !value.IsNormalized(NormalizationForm.FormC) || value.Any(character =>
			char.IsControl(character) || character is '\u2028' or '\u2029'))
			throw new ArgumentException("The map metadata scalar is not canonical.", parameterName);

		int utf8Length;
		try
		{
			// The strict encoder turns invalid UTF-16 into EncoderFallbackException, which is
			// rethrown as ArgumentException so callers see one failure type.
			utf8Length = StrictUtf8.GetByteCount(value);
		}
		catch (EncoderFallbackException exception)
		{
			throw new ArgumentException("The map metadata scalar is not valid UTF-8.", parameterName, exception);
		}
		// A single value may take up to 65536 UTF-8 bytes, so a string of 65536 ASCII characters
		// passes and one more character fails.
		if (utf8Length is <= 0 or > 65536)
			throw new ArgumentOutOfRangeException(parameterName);
		return value;
	}

	public static ImmutableArray<string> StringArray(
		ImmutableArray<string> values,
		int maximum,
		string parameterName,
		bool sort)
	{
		if (values.IsDefault)
			throw new ArgumentException("The string collection must be initialized.", parameterName);
		// The count limit is checked before any element is validated.
		if (values.Length > maximum)
			throw new ArgumentOutOfRangeException(parameterName);
		var ordinal = new HashSet<string>(StringComparer.Ordinal);
		var caseInsensitive = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		var validated = new string[values.Length];
		for (var index = 0; index < values.Length; index++)
		{
			validated[index] = Required(values[index], parameterName);
			// An exact duplicate fails on the first set and a case-only variant on the second. For
			// example, "Snow" after "snow" fails.
			if (!ordinal.Add(validated[index]) || !caseInsensitive.Add(validated[index]))
				throw new ArgumentException("The string collection contains a duplicate or case alias.", parameterName);
		}

		if (sort)
			Array.Sort(validated, StringComparer.Ordinal);
		return ImmutableArray.Create(validated);
	}

	/// <summary>
	/// Callers pass only strings that Validate has already accepted, so the strict encoder does not
	/// throw here.
	/// </summary>
	public static int Utf8Length(string value) => StrictUtf8.GetByteCount(value);
}

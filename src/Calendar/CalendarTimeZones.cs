using System.Text.Json;
using Obdevel.Platform.Calendar;

namespace Obdevel.Calendar;

/// <summary>
/// The time zones a calendar is read in: the primary clock and the world clocks.
/// </summary>
/// <remarks>
/// The last zone is the primary clock; it starts as the <c>local</c> identifier,
/// which follows the machine's zone. Earlier ones are world clocks, each labelled
/// by its own name or, failing one, a GMT offset. The zones and the recently
/// chosen identifiers are saved as JSON in the app settings.
/// </remarks>
sealed class CalendarTimeZones
{
	const string ListKey = "calendarTimeZoneList";
	const string RecentKey = "calendarRecentTimeZones";

	public sealed record Zone(string Identifier, string? Name = null)
	{
		/// <summary>The identifier stored for the machine's own zone.</summary>
		public const string LocalId = "local";

		public bool IsLocal => Identifier == LocalId;

		/// <summary>
		/// An identifier the platform cannot resolve falls back to the machine's zone instead of
		/// failing.
		/// </summary>
		public TimeZoneInfo TimeZone => IsLocal ? TimeZoneInfo.Local : CalendarTime.Zone(Identifier) ?? TimeZoneInfo.Local;
	}

	public static CalendarTimeZones Shared { get; } = new();

	/// <summary>All zones, in the order saved; the last is the primary clock.</summary>
	public List<Zone> Zones { get; private set; }

	/// <summary>Zones recently chosen in the editor, newest first, at most three.</summary>
	public List<string> Recent { get; private set; }

	public event EventHandler? Changed;

	private CalendarTimeZones()
	{
		var saved = Read<List<Zone>>(ListKey);
		// A missing, unreadable or empty saved list becomes a single local primary clock, so Zones
		// is never empty.
		Zones = saved is { Count: > 0 } ? saved : [new(Zone.LocalId)];

		Recent = Read<List<string>>(RecentKey) ?? [];
	}

	/// <summary>
	/// Any read or parse failure yields the default, so corrupt settings start fresh instead of
	/// throwing.
	/// </summary>
	static T? Read<T>(string key)
	{
		try
		{
			var json = Platform.AppSettings.GetString(key);
			return json is null ? default : JsonSerializer.Deserialize<T>(json);
		}
		catch
		{
			return default;
		}
	}

	/// <summary>The world-clock cards, in saved order.</summary>
	public List<Zone> Extra => Zones.Take(Zones.Count - 1).ToList();

	/// <summary>The primary clock's zone, last in the list.</summary>
	public Zone Primary => Zones[^1];

	public bool CanRemove => Zones.Count > 1;

	/// <summary>Adds a zone as a world clock, unless that zone is already shown.</summary>
	public void Add(string identifier)
	{
		// Compares resolved IANA identifiers, so the local entry also blocks adding the machine's
		// own zone by name.
		if (Zones.Any(z => CalendarTime.IanaId(z.TimeZone) == identifier))
		{
			return;
		}

		// New clocks go at the front, keeping the primary clock last.
		Zones.Insert(0, new(identifier));
		Save();
	}

	/// <summary>Repoints a clock to another zone, keeping its place.</summary>
	public void Change(Zone zone, string identifier)
	{
		var index = Zones.IndexOf(zone);
		// The zone being changed is skipped, so re-pointing it to its own zone is allowed.
		if (index < 0 || Zones.Any(z => z != zone && CalendarTime.IanaId(z.TimeZone) == identifier))
		{
			return;
		}

		// Choosing the machine's zone is stored as the local identifier, so it keeps following the
		// machine if that zone changes.
		Zones[index] = new(identifier == CalendarTime.IanaId(TimeZoneInfo.Local) ? Zone.LocalId : identifier);
		Save();
	}

	public void Remove(Zone zone)
	{
		// The last remaining zone is the primary clock and must stay, so Primary always has an
		// entry.
		if (!CanRemove)
		{
			return;
		}

		Zones.Remove(zone);
		Save();
	}

	/// <summary>Names a zone; a blank name falls back to its offset.</summary>
	public void Rename(Zone zone, string name)
	{
		var index = Zones.IndexOf(zone);
		if (index < 0)
		{
			return;
		}

		var trimmed = name.Trim();
		// The record is replaced rather than mutated, so the caller's old Zone no longer matches
		// by IndexOf.
		Zones[index] = zone with { Name = trimmed.Length == 0 ? null : trimmed };
		Save();
	}

	/// <summary>Remembers a zone chosen in the editor, most recent first.</summary>
	public void NoteRecent(string identifier)
	{
		Recent.Remove(identifier);
		Recent.Insert(0, identifier);
		// Removing first and then inserting keeps each identifier once, newest first, and caps the
		// list at three.
		Recent = Recent.Take(3).ToList();
		Platform.AppSettings.SetString(RecentKey, JsonSerializer.Serialize(Recent));
	}

	public string Label(Zone zone) => zone.Name ?? ShortName(zone.TimeZone);

	/// <summary>A zone's current GMT offset as a label, such as <c>GMT+5:30</c>.</summary>
	public static string ShortName(TimeZoneInfo zone)
	{
		var offset = zone.GetUtcOffset(DateTimeOffset.Now);
		return "GMT" + Offset(offset, false);
	}

	/// <summary><c>−7</c>, or <c>+5:30</c>: the sign, then hours, then minutes when there are some.</summary>
	public static string Offset(TimeSpan offset, bool padded)
	{
		// The minus is the Unicode minus sign, not a hyphen.
		var sign = offset < TimeSpan.Zero ? "−" : "+";
		var abs = offset.Duration();
		if (padded)
		{
			return $"{sign}{abs.Hours:00}:{abs.Minutes:00}";
		}

		// Without padding, 5:30 shows as +5:30 and -7:00 as −7.
		return abs.Minutes == 0 ? $"{sign}{abs.Hours}" : $"{sign}{abs.Hours}:{abs.Minutes:00}";
	}

	/// <summary>A zone's city, from its <c>Region/City</c> identifier: what stands in for a name left out.</summary>
	public static string City(string identifier)
		=> (identifier.Split('/').LastOrDefault() ?? identifier).Replace('_', ' ');

	void Save()
	{
		Platform.AppSettings.SetString(ListKey, JsonSerializer.Serialize(Zones));
		Changed?.Invoke(this, EventArgs.Empty);
	}
}

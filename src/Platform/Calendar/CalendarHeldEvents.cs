namespace Obdevel.Platform.Calendar;

/// <summary>A Google calendar's name, colour, whether it's the primary one, and the account's access to it.</summary>
sealed record GoogleCalendarInfo(string Name, string Color, bool IsPrimary, string? AccessRole = null)
{
	/// <summary>
	/// Only owner and writer roles allow edits; a null or any other role is read-only.
	/// </summary>
	public bool CanWrite => AccessRole is "owner" or "writer";
}

/// <summary>Points at one event of the signed-in account and everything the client needs to act on it.</summary>
sealed record GoogleEventRef
{
	/// <summary>
	/// Empty string defaults mean an unset ref has no null ids, not that it points at a real event.
	/// </summary>
	public string CalendarId { get; init; } = "";
	public string EventId { get; init; } = "";
	public string? Link { get; init; }
	public GoogleCalendarInfo? Calendar { get; init; }
	/// <summary>The recurring series this event belongs to, if any.</summary>
	public string? SeriesId { get; init; }
	/// <summary>
	/// Whether the signed-in account organises this event.
	/// </summary>
	public bool IsOrganizer { get; init; }
}

/// <summary>A local calendar's own metadata: its id, title and colour.</summary>
sealed record LocalCalendarInfo
{
	public string Id { get; init; } = "";
	public string Title { get; init; } = "";
	public string? Color { get; init; }
}

/// <summary>Points at one event on a local calendar and the calendar it lives on.</summary>
sealed record LocalEventRef
{
	public string CalendarId { get; init; } = "";
	public string Uid { get; init; } = "";
	/// <summary>
	/// Defaults to an empty calendar info rather than null, so Calendar can always be read.
	/// </summary>
	public LocalCalendarInfo Calendar { get; init; } = new();
	/// <summary>Whether the event repeats at all.</summary>
	public bool Repeats { get; init; }
}

/*
 * Sends one calendar event to a destination picked from a menu. Add routes by destination: this PC
 * goes to the shared calendar store, Google and Outlook get prefilled links opened through the
 * shell, and anything else is saved as an .ics file through a save picker. Both link builders
 * share Notes for the description and Query for escaping, and both fill in a missing end the same
 * way.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace Obdevel.Platform.Calendar;

/// <summary>
/// Puts an event somewhere it can go: the calendar on this PC, Google Calendar, Outlook, or a
/// .ics file. The two web ones are prefilled links; Outlook's host follows the account's domain.
/// </summary>
static class CalendarExport
{
	/// <summary>The destinations, in menu order.</summary>
	public static readonly Destination[] All =
		[Destination.ThisPC, Destination.Google, Destination.Outlook, Destination.File];

	public enum Destination { ThisPC, Google, Outlook, File }

	/// <summary>
	/// Any value other than the three named ones gets the file label, so File needs no case of its
	/// own.
	/// </summary>
	public static string Title(Destination destination) => destination switch
	{
		Destination.ThisPC => "Calendar on This PC",
		Destination.Google => "Google Calendar",
		Destination.Outlook => "Outlook",
		_ => "Calendar File (.ics)…",
	};

	/// <summary>Sends the event to a destination: an import on this PC, a web link, or a
	/// saved file.</summary>
	public static async Task Add(CalendarEntry entry, Destination destination, string? accountEmail)
	{
		switch (destination)
		{
			case Destination.ThisPC:
				CalendarStore.Shared.ImportToLocal(entry.Event);
				break;
			case Destination.Google:
				Open(Google(entry.Event));
				break;
			case Destination.Outlook:
				Open(Outlook(entry.Event, accountEmail));
				break;
			default:
				await Save(entry.Event);
				break;
		}
	}

	/// <summary>
	/// Launch failures are swallowed, so Add gives no sign when a link didn't open.
	/// </summary>
	static void Open(string url)
	{
		try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
		catch (Exception) { }
	}

	/// <summary>Saves a .ics for one event where the user picks.</summary>
	public static async Task Save(InviteEvent invite)
	{
		var picker = new FileSavePicker { SuggestedFileName = SafeName(invite.Title) };
		picker.FileTypeChoices.Add("Calendar file", [".ics"]);
		// A desktop app must tie the picker to its window handle before PickSaveFileAsync, or the
		// picker can't show.
		InitializeWithWindow.Initialize(
			picker,
			MainWindow.Handle);
		// A cancelled picker gives null, so nothing is written.
		if (await picker.PickSaveFileAsync() is { } file)
			try
			{
				// UTF-8 is written without a byte order mark.
				await File.WriteAllTextAsync(
					file.Path,
					ICalendar.Publish(invite),
					new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false));

			}
			catch (Exception) { }
	}

	static string SafeName(string title)
	{
		// Each character not allowed in a file name becomes a dash, so "Q3: Plan/Review" gives
		// "Q3- Plan-Review"; a title that trims to nothing falls back to "Event".
		var cleaned = new string(title.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '-' : c).ToArray()).Trim();
		return cleaned.Length > 0 ? cleaned : "Event";
	}

	/// <summary>
	/// Null parts are dropped and the rest are joined with a blank line between them; with no link
	/// and no notes the result is empty, and callers then leave the field out.
	/// </summary>
	static string Notes(InviteEvent invite) => string.Join("\n\n", new[]
	{
		invite.MeetingUrl is not null ? "Join: " + invite.MeetingUrl : null,
		invite.Notes,
	}.OfType<string>());

	/// <summary>
	/// Only values are escaped, since every name is a fixed literal.
	/// </summary>
	static string Query(IEnumerable<(string Name, string Value)> items) => string.Join("&",
		items.Select(i => i.Name + "=" + Uri.EscapeDataString(i.Value)));

	public static string Google(InviteEvent invite)
	{
		// With no end, an all-day event runs for one day and a timed one for an hour, so a 09:00
		// start ends at 10:00.
		var ends = invite.End ?? (invite.IsAllDay ? CalendarTime.AddDays(invite.Start, 1) : invite.Start.AddHours(1));
		// All-day dates are bare days, and timed ones are UTC with a trailing Z.
		var dates = invite.IsAllDay
			? $"{CalendarTime.Day(invite.Start):yyyyMMdd}/{CalendarTime.Day(ends):yyyyMMdd}"
			: invite.Start.UtcDateTime.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture)
				+ "/" + ends.UtcDateTime.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
		var items = new List<(string, string)>
		{
			("action", "TEMPLATE"), ("text", invite.Title), ("dates", dates),
		};
		if (invite.Location is not null) items.Add(("location", invite.Location));
		var details = Notes(invite);
		if (details.Length > 0) items.Add(("details", details));
		// Google's spelling: the RRULE keeps its "RRULE:" prefix and a separate zone.
		if (invite.Rule is { } rule)
		{
			// The event's own rule text is preferred over text rebuilt from the parsed rule.
			items.Add(("recur", "RRULE:" + (invite.RuleText ?? rule.Text())));
			// The zone is sent only with a recurrence.
			items.Add(("ctz", CalendarTime.IanaId(invite.TimeZone)));
		}
		return "https://calendar.google.com/calendar/render?" + Query(items);
	}

	/// <summary>The "addevent" deep link, on the consumer host for personal Microsoft
	/// addresses and the work host otherwise.</summary>
	public static string Outlook(InviteEvent invite, string? accountEmail)
	{
		// The domain is whatever follows the last '@', lowercased. A null email gives "", which
		// matches no prefix, so it goes to the work host; "hotmail.co.uk" matches "hotmail." and
		// goes to the consumer host.
		var domain = accountEmail?.Split('@').LastOrDefault()?.ToLowerInvariant() ?? "";
		var consumer = new[] { "outlook.", "hotmail.", "live.", "msn." }.Any(p => domain.StartsWith(p, StringComparison.Ordinal));
		var host = consumer ? "outlook.live.com" : "outlook.office.com";

		string Iso(DateTimeOffset date) =>
			date.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
		var ends = invite.End ?? (invite.IsAllDay ? CalendarTime.AddDays(invite.Start, 1) : invite.Start.AddHours(1));
		// All-day events send bare yyyy-MM-dd days, and timed events send UTC times.
		var items = new List<(string, string)>
		{
			("path", "/calendar/action/compose"),
			("rru", "addevent"),
			("subject", invite.Title),
			("startdt", invite.IsAllDay
				? CalendarTime.Day(invite.Start).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
				: Iso(invite.Start)),
			("enddt", invite.IsAllDay
				? CalendarTime.Day(ends).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
				: Iso(ends)),
			("allday", invite.IsAllDay ? "true" : "false"),
		};
		if (invite.Location is not null) items.Add(("location", invite.Location));
		var body = Notes(invite);
		if (body.Length > 0) items.Add(("body", body));
		return $"https://{host}/calendar/0/deeplink/compose?" + Query(items);
	}
}

/*
 * Runs against the shared LocalCalendar instance and its real events file, so no test starts from
 * an empty store. Each test creates events with fresh uids and looks only at entries carrying
 * those uids. Helpers build one-hour events at 9:00 on a given day, find a series' master, and
 * expand occurrences across days 1 to 30. Edits and deletes pass the occurrence start they target
 * along with a RecurrenceScope.
 */
using Obdevel.Platform.Calendar;
using Xunit;

namespace Obdevel.Tests.Calendar;

/// The calendar on this PC (LocalCalendar, written to events.json under the app's folder): events
/// created, moved, deleted, and repeating ones changed for one occurrence or the ones after it.
/// Times are local wall times in June, when no common zone changes its clocks.
public class LocalCalendarTests
{

    static LocalCalendar Store => LocalCalendar.Shared;

    /// <summary>
    /// Local wall-clock time on the given day, turned into an offset by CalendarTime.At.
    /// </summary>
    static DateTimeOffset At(int day, int hour) => CalendarTime.At(new DateTime(2025, 6, day, hour, 0, 0));

    /// <summary>
    /// Every event runs from 9:00 to 10:00 in the default local calendar. A rule string, if given,
    /// is parsed with a resolver that always returns null.
    /// </summary>
    static string Create(string title, int day, string? rule = null) => Store.Create(new CalendarDraft
    {
        Title = title, Start = At(day, 9), End = At(day, 10),
        Target = new CalendarTarget { Kind = CalendarKind.Local, AccountId = LocalCalendar.AccountId, CalendarId = Store.DefaultCalendarId },
        Rule = rule is null ? null : RecurrenceRule.Parse(rule, _ => null),
    });

    static List<CalendarEntry> Entries(params string[] uids) => Store.Entries().Where(e => uids.Contains(e.Event.Uid)).ToList();

    /// <summary>
    /// The master is the one entry for a uid without a RecurrenceId; overrides carry one.
    /// </summary>
    static CalendarEntry Master(string uid) => Entries(uid).Single(e => e.Event.RecurrenceId is null);

    /// <summary>
    /// Expanded from midnight on day 1 to midnight on day 30, which covers every event these tests
    /// create.
    /// </summary>
    static List<CalendarOccurrence> Occurrences(params string[] uids) => CalendarStore.Occurrences(Entries(uids), At(1, 0), At(30, 0));

    [Fact]
    public void Create_WritesTheEventToTheDefaultCalendar()
    {
        var uid = Create("Dentist", 10);
        var entry = Assert.Single(Entries(uid));
        Assert.Equal(("Dentist", At(10, 9), At(10, 10)), (entry.Event.Title, entry.Event.Start, entry.Event.End));
        Assert.Equal(Store.DefaultCalendarId, entry.Local?.CalendarId);
        Assert.False(entry.Repeats);
    }

    [Fact]
    public void Edit_MovesAndRenamesAnEvent()
    {
        var uid = Create("Call", 11);
        Store.Edit(Master(uid), At(11, 9), new LocalCalendar.Fields { Title = "Call Anna", Times = new(At(12, 14), At(12, 15), false) }, RecurrenceScope.ThisEvent);

        var occurrence = Assert.Single(Occurrences(uid));
        Assert.Equal(("Call Anna", At(12, 14), (DateTimeOffset?)At(12, 15)), (occurrence.Event.Title, occurrence.Start, occurrence.End));
    }

    [Fact]
    public void Delete_RemovesTheEvent()
    {
        var uid = Create("Gone", 12);
        Store.Delete(Master(uid), At(12, 9), RecurrenceScope.AllEvents);
        Assert.Empty(Entries(uid));
    }

    [Fact]
    public void Edit_ThisEventOfASeriesMovesOnlyThatOccurrence()
    {
        var uid = Create("Standup", 2, "FREQ=DAILY;COUNT=5");
        // Moving the day-4 occurrence to 13:00 adds an override whose RecurrenceId is its original
        // start, 9:00 on day 4. The other four occurrences keep their times.
        Store.Edit(Master(uid), At(4, 9), new LocalCalendar.Fields { Times = new(At(4, 13), At(4, 14), false) }, RecurrenceScope.ThisEvent);

        Assert.Equal(new[] { At(2, 9), At(3, 9), At(4, 13), At(5, 9), At(6, 9) }, Occurrences(uid).Select(o => o.Start));
        Assert.Equal(At(4, 9), Entries(uid).Single(e => e.Event.RecurrenceId is not null).Event.RecurrenceId);
    }

    [Fact]
    public void Edit_FutureEventsSplitsTheSeries()
    {
        var uid = Create("Review", 2, "FREQ=DAILY;COUNT=5");
        // Splitting at day 4 yields two uids. The original keeps days 2 and 3 with the old title,
        // and a new series holds days 4 to 6 with the new title.
        var touched = Store.Edit(Master(uid), At(4, 9), new LocalCalendar.Fields { Title = "Review v2" }, RecurrenceScope.FutureEvents);

        Assert.Equal(2, touched.Count);
        var titles = Occurrences([.. touched]).Select(o => (o.Start, o.Event.Title)).ToList();
        Assert.Equal(new[]
        {
            (At(2, 9), "Review"), (At(3, 9), "Review"),
            (At(4, 9), "Review v2"), (At(5, 9), "Review v2"), (At(6, 9), "Review v2"),
        }, titles);
    }

    [Fact]
    public void Delete_ThisEventOfASeriesLeavesTheRest()
    {
        var uid = Create("Gym", 2, "FREQ=DAILY;COUNT=3");
        // A series on days 2, 3 and 4 with day 3 removed leaves days 2 and 4.
        Store.Delete(Master(uid), At(3, 9), RecurrenceScope.ThisEvent);
        Assert.Equal(new[] { At(2, 9), At(4, 9) }, Occurrences(uid).Select(o => o.Start));
    }

    [Fact]
    public void Restore_PutsASnapshotBack()
    {
        var uid = Create("Undo me", 20);
        // The snapshot is taken by uid and put back whole, undoing the title change.
        var before = Store.Snapshot([uid]);
        Store.Edit(Master(uid), At(20, 9), new LocalCalendar.Fields { Title = "Changed" }, RecurrenceScope.ThisEvent);
        Store.Restore([uid], before);
        Assert.Equal("Undo me", Master(uid).Event.Title);
    }

    [Fact]
    public void Import_AddsAnInviteOnce()
    {
        // A fresh uid stops earlier runs against the same store from counting as the import
        // already done. Re-importing the same uid returns false, and the invite still expands to 3
        // occurrences within the month after its start.
        var invite = ICalendar.Events(IcsTests.Invite)[0] with { Uid = Guid.NewGuid() + "@example.com" };
        Assert.True(Store.Import(invite));
        Assert.False(Store.Import(invite));
        Assert.Equal(3, CalendarStore.Occurrences(Entries(invite.Uid), invite.Start.AddDays(-1), invite.Start.AddDays(30)).Count);
    }

    [Fact]
    public void Reload_KeepsADamagedFileAsideForTheNextSave()
    {
        var file = Path.Combine(Obdevel.Platform.AppSettings.Folder, "Calendar", "events.json");
        Create("Kept", 3);
        // An extra closing brace makes the file unreadable. After Reload, the save made by the
        // next Create must leave a .bak copy that still holds the earlier event.
        File.AppendAllText(file, "}");
        Store.Reload();
        Create("After", 4);
        Assert.Contains(Directory.GetFiles(Path.GetDirectoryName(file)!, "events.json.*.bak"), bak => File.ReadAllText(bak).Contains("\"Kept\""));
    }
}

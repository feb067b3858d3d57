using System.Globalization;

namespace Obdevel.Platform.AI;

/// <summary>
/// Pulls the structured parts out of a search the person typed, so the phrase "emails from Alex about
/// the refund last week" reaches the database as words and a date instead of as one unmatchable string.
/// </summary>
internal static class InboxSearchQuery
{
    // Each date phrase found in the text stands for the earliest date it covers. When several appear,
    // the earliest of them wins, and each phrase is taken out of the words.
    public static (List<string> Words, DateTimeOffset? AfterDate, bool Unread) Parse(string text)
    {
        // Padding with spaces lets every phrase be matched as " phrase ", so "today" at the very
        // start or end still matches and "recently" isn't caught by "recent".
        var words = " " + text.ToLowerInvariant() + " ";
        DateTimeOffset? after = null;
        DateTimeOffset today = new(DateTime.Today);
        // "this week" goes back to the culture's first day of the week. On a Wednesday with Monday
        // first, that's (3 - 1 + 7) % 7 = 2 days.
        foreach (var (phrase, date) in new[]
        {
            ("today", today),
            ("yesterday", today.AddDays(-1)),
            ("this week", today.AddDays(-(((int)today.DayOfWeek - (int)CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek + 7) % 7))),
            ("last week", today.AddDays(-14)),
            ("this month", new DateTimeOffset(new DateTime(today.Year, today.Month, 1))),
            ("last month", new DateTimeOffset(new DateTime(today.Year, today.Month, 1)).AddMonths(-1)),
            ("this year", new DateTimeOffset(new DateTime(today.Year, 1, 1))),
            ("recent", today.AddDays(-7)),
            ("recently", today.AddDays(-7))
        })
        {
            // The phrases are checked in order, so "recent" is looked for before "recently". Each
            // phrase only matches as a whole word, so the two never both match one word.
            if (!words.Contains(" " + phrase + " "))
                continue;

            // Every date phrase is a lower bound, so the widest one wins: "today" plus "last
            // month" keeps the first of last month.
            if (after == null || date < after)
                after = date;

            // The phrase is removed so its words, such as "week", aren't also searched for in the
            // message text.
            words = words.Replace(" " + phrase + " ", " ");
        }

        var unread = words.Contains(" unread ");
        words = words.Replace(" unread ", " ");

        // Filler words, and the words that only introduce a sender or a topic, are left out of the
        // words to match.
        string[] filler = ["from", "about", "the", "a", "an", "my", "in", "to", "of", "for", "and", "or",
            "emails", "email", "mail", "messages", "message", "any", "with", "on"];
        // Words are split on single spaces only, so punctuation stays attached, as in "refund?".
        return (words.Split(' ', StringSplitOptions.RemoveEmptyEntries).Where(w => !filler.Contains(w)).ToList(), after, unread);
    }
}

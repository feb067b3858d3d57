using System.Globalization;

namespace Obdevel.Platform;

/// <summary>
/// Following up — the letters sent that nobody has replied to yet.
///
/// Found straight off the mail on disk: a letter that asks something, sent
/// from one of the accounts, that nobody else has answered since and that
/// wasn't followed up from the sent folder.
///
/// Nothing is written or sent — it only shows — so there's no "done" to keep,
/// and a thread that's been answered since simply stops showing.
/// </summary>
internal static class FollowUps
{
    public const string LabelKey = "followup";

    /// <summary>The setting's key, read and written in whole days.</summary>
    public const string DaysKey = "followUpDays";

    /// <summary>How many days a letter waits before it shows, where 0 is off.</summary>
    public static int Days
    {
        // The setting is stored as a double; any fraction is cut off, and 3 days is the default
        // when nothing is set.
        get => (int)AppSettings.GetDouble(DaysKey, 3);
        set
        {
            AppSettings.Set(DaysKey, value);
            Changed?.Invoke(null, EventArgs.Empty);
        }
    }

    public static event EventHandler? Changed;

    /// <summary>The choices, with 0 for it off.</summary>
    public static readonly int[] DayChoices = [0, 2, 3, 5, 7];

    /// <summary>How far back the letters are looked for — older than this has given up.</summary>
    private static readonly TimeSpan Lookback = TimeSpan.FromDays(30);

    /// <summary>
    /// The letters sent out that are still waiting, newest first.
    ///
    /// Read off the mail that's already on disk.
    /// </summary>
    public static List<MessageSummary> Waiting(IEnumerable<MailAccount>? accounts = null,
        DateTimeOffset? now = null)
    {
        var days = Days;
        if (days == 0)
        {
            return [];
        }

        var reference = now ?? DateTimeOffset.Now;

        // The addresses the letters were sent from, so a reply from anyone
        // but one of them is the one that answers.
        var mine = new HashSet<string>(AccountStore.Shared.Accounts.Select(a => a.Email),
            StringComparer.OrdinalIgnoreCase);
        var waiting = new List<MessageSummary>();

        foreach (var account in accounts ?? AccountStore.Shared.Accounts)
        {
            var mailboxes = MailboxStore.Shared.Mailboxes(account.Id);
            var sent = mailboxes.FirstOrDefault(m => m.Role == MailboxRole.Sent)?.Path;
            if (sent is null)
            {
                continue;
            }

            // Replies are looked for in every mailbox but Sent, so a reply that was filed away
            // still counts.
            var everything = mailboxes.Where(m => m.Path != sent)
                .SelectMany(m => MessageStore.Shared.Messages(account.Id, m.Path))
                .ToList();
            var replies = MessageStore.Shared.Messages(account.Id, sent);

            foreach (var message in replies)
            {
                var age = reference - message.Date;
                // Only letters between the chosen number of days and thirty days old are shown.
                // With 3 days, a letter sent 2 days ago is too new, and one sent 31 days ago is
                // too old.
                if (age < TimeSpan.FromDays(days) || age > Lookback)
                {
                    continue;
                }

                // A letter is skipped when it has no To recipients, when it went only to the
                // accounts' own addresses, or when neither its subject nor its snippet holds a
                // question mark.
                if (message.To.Count == 0
                    || message.To.All(t => mine.Contains(t.Email))
                    || !(message.Subject.Contains('?')
                        || message.Snippet.Contains('?')))
                {
                    continue;
                }

                var conversation = (id: message.ThreadKey, after: message.Date);
                // A letter counts as answered if someone outside the accounts wrote in its thread
                // after it, or if anything later in the same thread was sent from Sent, since that
                // is a follow-up already made.
                var answered =
                    everything.Any(o => o.ThreadKey == conversation.id
                        && o.Date > conversation.after
                        && !mine.Contains(o.From.Email))
                    || replies.Any(o => o.ThreadKey == conversation.id
                        && o.Date > conversation.after);
                if (!answered)
                {
                    waiting.Add(message);
                }
            }
        }

        return waiting.OrderByDescending(m => m.Date).ToList();
    }

    public static string Describe(int days) => days == 0
        ? "Off"
        : string.Format(CultureInfo.CurrentCulture, "After {0} days", days);
}

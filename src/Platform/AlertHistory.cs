/*
 * Keeps a capped, newest-first list of new-mail alerts, the time the user last viewed it, and an
 * optional pause deadline, all stored through AppSettings and reloaded by the single shared
 * instance's constructor. Record, Clear, MarkSeen, Pause and Resume each write their state and
 * then raise Changed so listeners can refresh.
 */
using System.Globalization;
using System.Text.Json;

namespace Obdevel.Platform;

/// <summary>Recent new-mail alerts, plus pausing, kept across launches.</summary>
internal sealed class AlertHistory
{
    public static AlertHistory Shared { get; } = new();

    /// <summary>One remembered alert.</summary>
    public sealed record Entry(
        Guid AccountId, string Path, long Uid, string SenderName, string SenderEmail,
        string Subject, string Preview, DateTimeOffset Date)
    {
        /// <summary>
        /// Identifies a message across rounds, so Record can replace an earlier alert for the same
        /// account, mailbox path and UID.
        /// </summary>
        public string Id => $"{AccountId:N}/{Path}/{Uid}";
    }

    private const string EntriesKey = "alertHistory";
    private const string SeenKey = "alertHistorySeen";
    private const string PausedKey = "alertsPausedUntil";
    private const int Limit = 50;

    private List<Entry> entries;
    private DateTimeOffset? pausedUntil;

    public event EventHandler? Changed;

    public IReadOnlyList<Entry> Entries => entries;

    /// <summary>When the user last looked at the list; MinValue until they first do.</summary>
    public DateTimeOffset Seen { get; private set; }

    private AlertHistory()
    {
        try
        {
            var raw = AppSettings.GetString(EntriesKey);
            // Missing or unreadable stored JSON starts an empty list rather than failing startup.
            entries = raw is null ? new() : JsonSerializer.Deserialize<List<Entry>>(raw) ?? new();
        }
        catch { entries = new(); }

        Seen = ParseDate(AppSettings.GetString(SeenKey)) ?? DateTimeOffset.MinValue;
        pausedUntil = ParseDate(AppSettings.GetString(PausedKey));
    }

    /// <summary>
    /// Because Seen starts at MinValue, every entry counts as unseen until MarkSeen is first
    /// called.
    /// </summary>
    public int UnseenCount => entries.Count(e => e.Date > Seen);

    /// <summary>When alerts unpause again, or null if they're on.</summary>
    public DateTimeOffset? PausedUntil => IsPaused ? pausedUntil : null;

    /// <summary>
    /// A deadline that has passed simply reads as not paused; the stored value stays until Pause or
    /// Resume overwrites it.
    /// </summary>
    public bool IsPaused => pausedUntil is { } until && until > DateTimeOffset.Now;

    /// <summary>Adds a round's new mail, newest first, replacing any earlier entry for the same message.</summary>
    public void Record(IEnumerable<MessageSummary> messages)
    {
        var now = DateTimeOffset.Now;
        // Messages are ordered by their own date, but each Entry's Date is the recording time,
        // which is what UnseenCount compares with Seen.
        var fresh = messages.OrderByDescending(m => m.Date)
            .Select(m => new Entry(m.AccountId, m.MailboxPath, m.Uid, m.From.Name, m.From.Email, m.Subject, m.Snippet, now))
            .ToList();
        var ids = fresh.Select(e => e.Id).ToHashSet();
        // With 45 stored and 10 fresh, none shared, the result is the 10 fresh followed by the
        // first 40 stored.
        entries = fresh.Concat(entries.Where(e => !ids.Contains(e.Id))).Take(Limit).ToList();
        Save();
    }

    public void MarkSeen()
    {
        Seen = DateTimeOffset.Now;
        AppSettings.SetString(SeenKey, Seen.ToString("o", CultureInfo.InvariantCulture));
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Clear()
    {
        entries = [];
        Save();
    }

    public void Pause(DateTimeOffset until)
    {
        pausedUntil = until;
        AppSettings.SetString(PausedKey, until.ToString("o", CultureInfo.InvariantCulture));
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Resume()
    {
        pausedUntil = null;
        AppSettings.SetString(PausedKey, null);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>8 AM tomorrow.</summary>
    public static DateTimeOffset TomorrowMorning
        => new DateTimeOffset(DateTime.Today.AddDays(1).AddHours(8));

    private void Save()
    {
        // A failed write is ignored, yet Changed still fires for the in-memory list.
        try { AppSettings.SetString(EntriesKey, JsonSerializer.Serialize(entries)); }
        catch { }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private static DateTimeOffset? ParseDate(string? value)
        => value is not null && DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            ? date : null;
}

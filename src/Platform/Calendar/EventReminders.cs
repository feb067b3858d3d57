using Microsoft.UI.Dispatching;
using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppNotifications.Builder;

namespace Obdevel.Platform.Calendar;

/// <summary>Notifications for a calendar event, a configurable number of minutes before it starts
/// (default 5).</summary>
internal sealed class EventReminders
{
    /// <summary>Settings key for how many minutes ahead of an event its notification fires.</summary>
    public const string MinutesKey = "eventReminderMinutes";

    /// <summary>How many minutes before an event it says so (0 turns reminders off).</summary>
    public static int Minutes { get => (int)AppSettings.GetDouble(MinutesKey, 5); set { AppSettings.Set(MinutesKey, value); Shared.Reschedule(); } }

    /// <summary>The advance times offered in the settings menu.</summary>
    public static readonly int[] Choices = { 0, 1, 5, 10, 15 };

    /// <summary>
    /// Minutes' setter reschedules through this single shared instance.
    /// </summary>
    public static EventReminders Shared { get; } = new();
    /// <summary>
    /// Occurrence ids already notified; they are skipped on every later reschedule so that an event
    /// never fires twice.
    /// </summary>
    readonly HashSet<string> reminded = new();
    DispatcherQueueTimer? refresh, timer;
    Windows.Foundation.TypedEventHandler<DispatcherQueueTimer, object>? tick;
    DispatcherQueue? dispatcher;

    EventReminders() { }

    /// <summary>Starts the periodic calendar refresh: first after a short delay, then every
    /// <see cref="RefreshEvery"/>.</summary>
    public void Start()
    {
        dispatcher ??= DispatcherQueue.GetForCurrentThread();
        // A second call is a no-op once the refresh timer exists, or when no dispatcher is
        // available on this thread.
        if (refresh != null || dispatcher is null) return;
        refresh = dispatcher.CreateTimer();
        refresh.Interval = TimeSpan.FromSeconds(20);
        // The first tick comes after 20 seconds; from then on the interval is switched to the
        // 15-minute refresh period.
        refresh.Tick += async (_, _) => { refresh.Interval = RefreshEvery; await CalendarStore.Shared.Refresh(TimeSpan.FromSeconds(60)); };
        refresh.Start();
    }

    /// <summary>Works out when the next notifiable event (within a day, not all day, not declined) begins and
    /// schedules a notification for it.</summary>
    public void Reschedule()
    {
        dispatcher ??= DispatcherQueue.GetForCurrentThread();
        // The old timer is stopped first, so turning reminders off or finding nothing upcoming
        // leaves no pending notification.
        timer?.Stop();
        var lead = TimeSpan.FromMinutes(Minutes);
        if (lead <= TimeSpan.Zero || dispatcher is null) return;

        var store = CalendarStore.Shared;
        var now = DateTimeOffset.Now;
        // Only the next 24 hours are searched; a lead longer than that could miss events beyond
        // the window.
        var upcoming = CalendarStore.Occurrences(store.Entries, now, now.AddDays(1))
                                    .Where(o => !o.Event.IsAllDay && o.Start > now && !reminded.Contains(o.Id)
                                                && store.Response(o.Entry).GetValueOrDefault() != InviteResponse.Declined)
                                    .ToList();
        if (upcoming.Count == 0) return;
        var next = upcoming.MinBy(o => o.Start)!;
        // For an event 3 minutes away with a 5-minute lead, the wait is negative, so the timer
        // fires almost at once.
        var wait = next.Start - lead - now;

        timer ??= dispatcher.CreateTimer();
        timer.IsRepeating = false;
        timer.Interval = wait > TimeSpan.Zero ? wait : TimeSpan.FromMilliseconds(10);
        // The previous handler is removed before the new one is added, so repeated reschedules never stack several
        // handlers on the reused timer.
        if (tick != null) timer.Tick -= tick;
        tick = OnTick;
        timer.Tick += tick;
        timer.Start();

        void OnTick(DispatcherQueueTimer sender, object args)
        {
            sender.Tick -= OnTick;
            // Events starting within a minute of the chosen one are notified together in a single
            // tick.
            foreach (var o in upcoming.Where(o => Math.Abs((o.Start - next.Start).TotalSeconds) < 60).ToList())
            {
                reminded.Add(o.Id);
                Notify(o);
            }
            // Each tick looks again for the next event, which keeps notifications chained.
            Reschedule();
        }
    }

    static void Notify(CalendarOccurrence occurrence)
    {
        if (NotificationPermission.Shared.Status != NotificationPermission.PermissionStatus.Allowed) return;
        try
        {
            var subtitle = string.Join(" · ", new[] { StartsIn(occurrence.Start), occurrence.Event.Location }
                                              .Where(t => !string.IsNullOrEmpty(t)));
            var builder = new AppNotificationBuilder()
                .AddText(occurrence.Event.Title)
                .AddText(subtitle)
                .SetAudioEvent(Microsoft.Windows.AppNotifications.Builder.AppNotificationSoundEvent.Reminder)
                .SetTag("event." + Math.Abs(occurrence.Id.GetHashCode()));
            if (occurrence.Event.MeetingUrl is { } url && Uri.TryCreate(url, UriKind.Absolute, out var uri))
                builder.AddButton(new AppNotificationButton("Join").SetInvokeUri(uri));
            AppNotificationManager.Default.Show(builder.BuildNotification());
        }
        catch { /* best-effort */ }
    }

    public static string StartsIn(DateTimeOffset start)
    {
        // A start time at most 30 seconds away, or already past, reads as "Starting now".
        var minutes = (int)Math.Round((start - DateTimeOffset.Now).TotalMinutes);
        return minutes > 0 ? $"Starts in {minutes} min" : "Starting now";
    }

    static readonly TimeSpan RefreshEvery = TimeSpan.FromMinutes(15);
}

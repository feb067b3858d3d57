using System;
using System.Globalization;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.Win32;
using Microsoft.Windows.AppLifecycle;
using Windows.Foundation;

namespace Obdevel.Platform.Backups
{
    /// <summary>
    /// Takes the backup on the chosen days, with nobody needing to remember it.
    ///
    /// The running app checks a timer every few minutes and backs up once the
    /// chosen time of day has passed and the schedule says one is due.
    /// </summary>
    internal sealed class AutoBackup
    {
        public static AutoBackup Shared { get; } = new();

        public const string ScheduleKey = "backupSchedule";
        public const string TimeKey = "backupScheduleTime";
        /// <summary>
        /// Minutes after midnight: 9 × 60 = 540 is 09:00.
        /// </summary>
        public const int DefaultTime = 9 * 60;
        public const string ReplacesKey = "backupReplacesFile";
        public const string LastBackupKey = "backupLastDate";
        public const string LastErrorKey = "backupLastError";
        public const string LastAlertKey = "backupLastAlert";
        private const string LastFailureKey = "backupLastFailure";

        private const int OverdueDays = 3;

        private DispatcherQueue? dispatcher;
        private DispatcherQueueTimer? timer;
        private bool isBackingUp;
        private bool handlesClicks;

        /// <summary>"That backup didn't check out" needs to be said in one place, delete or keep, so it doesn't drift under two names again.</summary>
        public const string NotVerified = "The backup didn't check out as one that would restore, so it wasn't kept. Obdevel.email tries again at the next backup.";

        /// <summary>
        /// How long a backup that failed waits before having another go, inside the day a
        /// backup's already due.
        ///
        /// Without it, every five-minute tick would try again, reading the password and the
        /// recovery key and raising the same failure each time.
        /// </summary>
        private static readonly TimeSpan RetryAfterFailure = TimeSpan.FromHours(1);

        public event EventHandler? Changed;

        public AutoBackup() { }

        /// <summary>No schedule is off, which is the default: the app never backs up on its own until the person picks one.</summary>
        public static BackupSchedule Schedule
        {
            get => AppSettings.GetString(ScheduleKey) switch
            {
                "daily" => BackupSchedule.Daily,
                "weekly" => BackupSchedule.Weekly,
                _ => BackupSchedule.Off,
            };
            set => AppSettings.SetString(ScheduleKey, value.ToString().ToLowerInvariant());
        }

        /// <summary>Minutes after midnight, local.</summary>
        public static int Time
        {
            // Stored as a number of any kind and truncated to whole minutes.
            get => (int)AppSettings.GetDouble(TimeKey, DefaultTime);
            set => AppSettings.Set(TimeKey, value);
        }

        /// <summary>
        /// True keeps one file and overwrites it each time, so the folder never grows.
        ///
        /// Off by default, because the answer's "why would anyone want fewer copies?" until their folder is full.
        /// </summary>
        public static bool ReplacesFile
        {
            get => AppSettings.GetBool(ReplacesKey);
            set => AppSettings.Set(ReplacesKey, value);
        }

        public static DateTimeOffset? LastBackup
        {
            get
            {
                double seconds = AppSettings.GetDouble(LastBackupKey);
                // Stored as seconds with a fraction, so it's scaled to milliseconds. Zero or less
                // means never.
                return seconds > 0 ? DateTimeOffset.FromUnixTimeMilliseconds((long)(seconds * 1000)) : null;
            }
        }

        public static string? LastError
        {
            get
            {
                string? error = AppSettings.GetString(LastErrorKey);
                return error is { Length: > 0 } ? error : null;
            }
        }

        public void Start()
        {
            // Screenshot mode never schedules anything.
            if (ScreenshotMode.IsOn) return;
            // Calling Start again is harmless once the timer exists.
            if (timer is not null) return;

            // Must be called on a thread with a dispatcher queue. Otherwise nothing is scheduled.
            dispatcher = DispatcherQueue.GetForCurrentThread();
            if (dispatcher is null) return;

            HandleClicks();

            timer = dispatcher.CreateTimer();
            timer.Interval = TimeSpan.FromMinutes(5);
            timer.Tick += (_, _) => _ = BackUpIfDue();
            timer.Start();

            // The first check runs now, not five minutes after start.
            _ = BackUpIfDue();
        }

        /// <summary>
        /// Backs up if the schedule says one's due, and there isn't already one running;
        /// otherwise reminds the user if the last backup is long overdue.
        /// </summary>
        public async Task BackUpIfDue()
        {
            var schedule = Schedule;
            if (isBackingUp || schedule == BackupSchedule.Off) return;

            var now = DateTimeOffset.Now;
            var last = LastBackup;
            if (IsDue(schedule, Time, last, now))
            {
                // Only on a backup that's been tried and failed, not on one that hasn't been tried yet.
                double failed = AppSettings.GetDouble(LastFailureKey);
                // If it failed at 10:00, it won't try again until after 11:00.
                if (failed > 0 && now.ToUnixTimeSeconds() - failed < RetryAfterFailure.TotalSeconds) return;

                string? folder = BackupFolder.Folder;
                if (folder is null)
                {
                    // Say why, for both iCloud and a chosen folder, so they go and fix the right thing.
                    string chosen = BackupFolder.UsesICloud
                        ? "iCloud Drive isn't available. Install iCloud for Windows, sign in and turn on iCloud Drive."
                        : "Obdevel.email can't reach the backup folder. If it's on a drive, plug it in, or choose the folder again.";
                    Fail(chosen, now);
                    return;
                }

                string? password = Keychain.Get(BackupLock.PasswordAccount);
                // A password shorter than eight characters counts as none.
                if (password is null || password.Length < 8)
                {
                    Fail("There's no backup password. Set one in Settings → Backup.", now);
                    return;
                }

                // Set before the await, so a tick during a long backup returns early instead of
                // starting a second one.
                isBackingUp = true;
                try
                {
                    await BackUp(folder, password);
                }
                catch (Exception error)
                {
                    // It tries again, so a wrong password today doesn't wait a week to say so.
                    Fail(error.Message, now);
                }
                finally
                {
                    isBackingUp = false;
                    // Raised after success and failure alike, so the settings page refreshes
                    // either way.
                    Changed?.Invoke(this, EventArgs.Empty);
                }
            }
            else
            {
                RemindIfOverdue(last, schedule, now);
            }
        }

        /// <summary>
        /// Checks again now, after a setting the backup depends on changed; force lifts the
        /// hour's wait after a failure, so the new setting is tried at once.
        /// </summary>
        public void Evaluate(bool force = false)
        {
            if (force) AppSettings.SetString(LastFailureKey, null);
            _ = BackUpIfDue();
        }

        /// <summary>The schedule or its time changed: whether one's due is worked out again.</summary>
        public void Reschedule() => Evaluate();

        /// <summary>Keeps going, says why, and remembers it: the reason on the settings page, and a notification.</summary>
        private void Fail(string reason, DateTimeOffset now)
        {
            AppSettings.SetString(LastErrorKey, reason);
            AppSettings.Set(LastFailureKey, now.ToUnixTimeSeconds());
            // The reason is stored even when the twenty-hour limit stops the notification.
            Alert("Obdevel.email couldn't back up", reason, now);
            Changed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Warns when the last backup is older than the schedule's interval plus three days.
        ///
        /// A scheduled backup that silently stops working is one a person trusts until the
        /// day they need it.
        /// </summary>
        private void RemindIfOverdue(DateTimeOffset? lastBackup, BackupSchedule schedule, DateTimeOffset now)
        {
            // A daily schedule is overdue after 4 days and a weekly one after 10.
            var stale = TimeSpan.FromDays(OverdueDays + (schedule == BackupSchedule.Weekly ? 7 : 1));
            // With no backup ever, there's nothing to remind about. IsDue already treats that as
            // due.
            if (lastBackup is not { } last || now - last <= stale) return;

            int days = (int)(now - last).TotalDays;
            Alert($"No backup for {days} days",
                  "Obdevel.email last backed up " + last.LocalDateTime.ToString("d MMM yyyy", CultureInfo.CurrentCulture)
                + ". Open Settings → Backup to check what's wrong.", now);
        }

        /// <summary>Shows a Windows notification, at most one every twenty hours.</summary>
        private static void Alert(string title, string body, DateTimeOffset now)
        {
            double last = AppSettings.GetDouble(LastAlertKey);
            // Zero means never alerted. The 72,000-second window is shared by failure and overdue
            // alerts.
            if (last != 0 && now.ToUnixTimeSeconds() - last <= 20 * 3600) return;

            // Stamped before showing, so even an unsupported or failed toast uses up the window.
            AppSettings.Set(LastAlertKey, now.ToUnixTimeSeconds());

            try
            {
                if (!Microsoft.Windows.AppNotifications.AppNotificationManager.IsSupported()) return;

                var toast = new Microsoft.Windows.AppNotifications.Builder.AppNotificationBuilder()
                    .AddArgument("kind", "backup")
                    .AddText(title)
                    .AddText(body)
                    .SetTag("backup")
                    .BuildNotification();

                Microsoft.Windows.AppNotifications.AppNotificationManager.Default.Show(toast);
            }
            catch (Exception)
            {
                // A notification that can't be shown isn't worth failing over.
            }
        }

        /// <summary>
        /// Clicking the toast opens Settings' Backup page, which is the first place to look when a backup stops.
        /// </summary>
        private void HandleClicks()
        {
            if (handlesClicks) return;

            try
            {
                Microsoft.Windows.AppNotifications.AppNotificationManager.Default.NotificationInvoked +=
                    (_, args) =>
                    {
                        // Only this class's toasts, tagged kind=backup, open the Backup page.
                        if (!args.Arguments.TryGetValue("kind", out string? kind) || kind != "backup") return;

                        // The click can arrive off the UI thread, so the window is opened through
                        // the dispatcher.
                        dispatcher?.TryEnqueue(() => Obdevel.Settings.SettingsWindow.Show(
                            Obdevel.Settings.SettingsSection.Backup));
                    };
                handlesClicks = true;
            }
            catch (Exception)
            {
                // If this fails, clicking the toast just brings the app up.
            }
        }

        /// <summary>
        /// Backs up now, and doesn't resolve until the file's one that would restore.
        ///
        /// Await this and you hear that it did; the schedule and its failure alert go around it.
        /// </summary>
        public static async Task<string> BackUp(string folder, string password)
        {
            string device = BackupFolder.DeviceName;
            // Made or read once, before the work moves off this thread.
            string recoveryKey = RecoveryKey();
            bool replacing = ReplacesFile;

            // The heavy part is the sealing, the write, and reading it back, so it runs off the UI thread.
            string path = await Task.Run(() =>
            {
                byte[] data = Backup.Locked(password, recoveryKey, device);

                // Prove what we're keeping is one that would restore: it's opened with the
                // password before it's written, and the written file is compared with what was meant.
                try
                {
                    var backup = Backup.Read(data);
                    var sealed_ = backup.Locked ?? throw new BackupException(NotVerified);
                    // Only the password is tried here. The recovery-key seal isn't opened.
                    Backup.Unlock(sealed_, password, null);
                }
                catch (BackupException)
                {
                    // Any reading failure is reported as the one user-facing "didn't check out"
                    // message.
                    throw new BackupException(NotVerified);
                }

                string written = BackupFolder.Write(data, folder, device, replacing);
                // This compares the bytes on disk with what was meant. A mismatch deletes the
                // file, so a bad copy is never left looking like a backup.
                if (!data.AsSpan().SequenceEqual(System.IO.File.ReadAllBytes(written)))
                {
                    System.IO.File.Delete(written);
                    throw new BackupException(NotVerified);
                }
                return written;
            });

            // Seconds with a fraction, the form LastBackup reads back.
            AppSettings.Set(LastBackupKey, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0);
            AppSettings.SetString(LastErrorKey, null);
            // Clearing the failure stamp lifts the one-hour retry wait.
            AppSettings.SetString(LastFailureKey, null);
            return path;
        }

        /// <summary>
        /// Routes backups through iCloud Drive and returns the backup password,
        /// making one if there isn't one yet.
        ///
        /// Also makes sure there's a recovery key and a schedule, and tries a backup.
        /// </summary>
        public string TurnOnICloud()
        {
            // Set first, so the backup started below goes to iCloud.
            AppSettings.Set(BackupFolder.UsesICloudKey, true);

            // The password is kept in the Windows Credential Manager.
            string? password = Keychain.Get(BackupLock.PasswordAccount);
            if (password is null || password.Length < 8)
            {
                password = BackupLock.NewPassword();
                Keychain.Set(BackupLock.PasswordAccount, password);
            }

            // The return value isn't needed; this only makes sure a key exists before the first
            // backup.
            RecoveryKey();

            if (Schedule == BackupSchedule.Off) Schedule = BackupSchedule.Daily;
            _ = BackUpIfDue();

            return password;
        }

        /// <summary>
        /// The machine's own recovery key for the outer lock, made once and kept.
        ///
        /// Making a new one each time would leave backups already written under the old one
        /// openable only by the password.
        /// </summary>
        public static string RecoveryKey()
        {
            // An existing key is always reused.
            if (Keychain.Get(BackupLock.RecoveryKeyAccount) is { } key) return key;

            key = BackupLock.NewRecoveryKey();
            Keychain.Set(BackupLock.RecoveryKeyAccount, key);
            return key;
        }

        /// <summary>
        /// Whether a backup's due at this time, by the calendar rather than a stopwatch:
        /// "daily" means once the chosen time today has passed, so the backup doesn't drift
        /// by following when the app happened to start.
        ///
        /// A backup that was supposed to be yesterday's stays due until one is made, and
        /// with no backup yet, one is due.
        /// </summary>
        public static bool IsDue(BackupSchedule schedule, int minutes, DateTimeOffset? lastBackup, DateTimeOffset now)
        {
            if (schedule == BackupSchedule.Off) return false;

            var local = now.ToLocalTime();

            // Today's slot at the chosen time, local.
            var slot = new DateTimeOffset(
                local.Year, local.Month, local.Day,
                minutes / 60 % 24, minutes % 60, 0,
                local.Offset);

            // Before today's time, the slot that counts is yesterday's.
            if (now < slot) slot = slot.AddDays(-1);

            return lastBackup is not { } last || last < slot.AddDays(schedule == BackupSchedule.Weekly ? -6 : 0);
        }
    }
}

/*
 * Keeps one shared answer to whether notifications may be shown, built from a stored "requested"
 * flag and Windows' own notification setting, and raises Changed whenever that answer or a related
 * flag moves. Request stores the flag, registers with the notification manager, and then either
 * sends a sample notification at once or opens Windows Settings and waits. A later Refresh that
 * finds notifications enabled while waiting sends the sample then. Register attaches the click
 * handler once and routes mail action clicks to MailToasts. Test notifications rotate through
 * SampleMail and clear LastTestSender after four seconds.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Obdevel.Onboarding;
using Microsoft.Windows.AppLifecycle;
using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppNotifications.Builder;

namespace Obdevel.Platform;

/// <summary>
/// The notch pops above every window, so notifications cannot be
/// requested later in Settings as an afterthought. One screen owns the
/// question and only explains a choice Windows has already remembered.
/// </summary>
internal sealed class NotificationPermission
{
    public static NotificationPermission Shared { get; } = new();

    public event EventHandler Changed;

    /// <summary>
    /// Stays Unknown until the first Refresh.
    /// </summary>
    public PermissionStatus Status { get; private set; } = PermissionStatus.Unknown;
    public bool IsRequesting { get; private set; }
    public bool IsWaitingForSettings { get; private set; }
    public string LastTestSender { get; private set; }

    private const string RequestedKey = "notificationsRequested";
    private int nextSampleIndex;
    private bool isRegistered;
    private bool handlesClicks;

    private NotificationPermission()
    {
    }

    public void RegisterIfAllowed()
    {
        if (AppSettings.GetBool(RequestedKey, false))
        {
            Register();
        }
    }

    /// <summary>
    /// isRegistered is cleared even when Unregister throws, so the next Register tries again from
    /// scratch.
    /// </summary>
    public void Unregister()
    {
        if (!isRegistered)
        {
            return;
        }

        try
        {
            AppNotificationManager.Default.Unregister();
        }
        catch (Exception)
        {
            // Nothing to remove: the same state as having never registered.
        }

        isRegistered = false;
    }

    public void Refresh()
    {
        var wasAllowed = Status == PermissionStatus.Allowed;
        var enabled = WindowsSetting() == AppNotificationSetting.Enabled;
        var requested = AppSettings.GetBool(RequestedKey, false);

        // WindowsSetting returning null counts as not enabled. Never requested gives NotDetermined
        // whatever Windows says. Enabled gives Allowed. Requested, disabled and not waiting gives
        // Denied. Requested, disabled and still waiting on Settings falls to NotDetermined, so the
        // screen shows no refusal while the user is still in Settings.
        Status = (requested, IsWaitingForSettings, enabled) switch
        {
            (false, _, _) => PermissionStatus.NotDetermined,
            (_, _, true) => PermissionStatus.Allowed,
            (_, false, false) => PermissionStatus.Denied,
            _ => PermissionStatus.NotDetermined,
        };

        Changed?.Invoke(this, EventArgs.Empty);

        // Only the change into Allowed while waiting sends the sample. Clearing the flag first
        // stops later refreshes from sending another one.
        if (Status == PermissionStatus.Allowed && !wasAllowed && IsWaitingForSettings)
        {
            IsWaitingForSettings = false;
            _ = SendTestNotification();
        }
    }

    public async Task Request()
    {
        IsRequesting = true;
        IsWaitingForSettings = false;
        Changed?.Invoke(this, EventArgs.Empty);

        // The flag is stored before registering, so RegisterIfAllowed registers on later launches
        // even if this Register call fails quietly.
        AppSettings.Set(RequestedKey, true);
        Register();

        IsRequesting = false;
        Refresh();

        if (Status == PermissionStatus.Allowed)
        {
            await SendTestNotification();
            return;
        }

        // The Refresh above yielded Denied. Setting the waiting flag and refreshing again turns
        // that into NotDetermined before Settings opens.
        IsWaitingForSettings = true;
        Refresh();
        OpenSettings();
    }

    public void OpenSettings()
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("ms-settings:notifications") { UseShellExecute = true });
        }
        catch (Exception)
        {
            // No handler registered for the URI.
        }
    }

    public async Task SendTestNotification()
    {
        if (Status != PermissionStatus.Allowed)
        {
            return;
        }

        // The index wraps around the list. With three samples, calls 0, 1, 2 and 3 pick samples 0,
        // 1, 2 and then 0 again.
        var mail = SampleMail.All[nextSampleIndex % SampleMail.All.Count];
        nextSampleIndex++;

        try
        {
            var builder = new AppNotificationBuilder()
                .AddText(mail.Sender)
                .AddText(mail.Subject)
                .AddText(mail.Preview)
                .SetAudioEvent(AppNotificationSoundEvent.Mail)
                .SetGroup(mail.Address)
                .SetTag(Guid.NewGuid().ToString("N"));

            var notification = builder.BuildNotification();
            AppNotificationManager.Default.Show(notification);
        }
        catch (Exception)
        {
            // Notifications disabled in Settings: stay silent.
            return;
        }

        LastTestSender = mail.Sender;
        Changed?.Invoke(this, EventArgs.Empty);

        await Task.Delay(TimeSpan.FromSeconds(4));

        // The sender is cleared only if no newer test has replaced it during the delay.
        if (LastTestSender == mail.Sender)
        {
            LastTestSender = null;
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    private void Register()
    {
        if (isRegistered)
        {
            return;
        }

        try
        {
            if (!AppNotificationManager.IsSupported())
            {
                return;
            }

            var manager = AppNotificationManager.Default;

            // handlesClicks outlives Unregister, so registering again does not attach a second
            // handler. MailToasts.HandleClicks takes the dispatcher of the thread that is calling.
            if (!handlesClicks)
            {
                manager.NotificationInvoked += (_, args) =>
                {
                    // Mail actions are handled in place by MailToasts.
                    if (!MailToasts.IsAction(args))
                    {
                        App.BringToFront();
                    }
                };
                MailToasts.HandleClicks();
                handlesClicks = true;
            }

            if (StorePackage.IsPackaged)
            {
                // Packaged builds resolve their own identity and logo.
                manager.Register();
            }
            else
            {
                // Unpackaged and so untied to the app's taskbar identity,
                // a notification won't show without saying which app it's for.
                manager.Register(
                    "Obdevel.email",
                    new Uri(Path.Combine(AppContext.BaseDirectory, "Assets", "ObdevelIcon.png")));
            }

            // This is reached only when registration succeeds. An unsupported system or a thrown
            // exception leaves it false, so a later call retries.
            isRegistered = true;
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Returns null when notifications are unsupported or the setting cannot be read.
    /// </summary>
    private static AppNotificationSetting? WindowsSetting()
    {
        try
        {
            return AppNotificationManager.IsSupported()
                ? AppNotificationManager.Default.Setting
                : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    public enum PermissionStatus
    {
        Unknown,
        NotDetermined,
        Allowed,
        Denied
    }
}

/*
 * Turns a batch of newly arrived messages into Windows toasts. Permission and pause state are
 * checked once for the whole batch. Each message is then filtered by its account's alert mode, its
 * read state and whether its workspace is quiet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppNotifications.Builder;

namespace Obdevel.Platform;

/// <summary>Native Windows alert for new mail, gated on system permission, paused alerts, and the account's alert setting.</summary>
internal static class MailAlerts
{
    /// <param name="loud">Messages that count as worth an alert even on Smart alerts; the rest stay silent.</param>
    public static void Show(IReadOnlyList<MessageSummary> arrived, IReadOnlySet<long> loud = null)
    {
        if (NotificationPermission.Shared.Status != NotificationPermission.PermissionStatus.Allowed || AlertHistory.Shared.IsPaused) return;
        // Only the three newest by Date are considered, shown oldest first, so ten arrivals give
        // at most three toasts.
        foreach (var message in arrived.OrderBy(m => m.Date).TakeLast(3))
        {
            switch (AccountAlerts.Mode(message.AccountId))
            {
                case AlertMode.Off: continue;
                // On Smart, a message passes only if its category is empty or security or its Uid
                // is in loud; a null loud set leaves only the category test.
                case AlertMode.Smart when message.Category is not ("" or "security") && loud?.Contains(message.Uid) != true: continue;
            }
            if (message.IsSeen) continue;
            if (Workspaces.Shared.IsQuiet(message.AccountId)) continue;
            // A failure while building or showing one toast is swallowed, so the remaining
            // messages are still tried.
            try
            {
                var title = string.IsNullOrWhiteSpace(message.From.Name) ? message.From.Email : message.From.Name;
                var builder = new AppNotificationBuilder()
                    .AddText(title)
                    .AddText(string.IsNullOrWhiteSpace(message.Subject) ? "(No Subject)" : message.Subject)
                    .AddText(message.Snippet.Length > 140 ? message.Snippet.Substring(0, 140) : message.Snippet)
                    .SetAudioEvent(AppNotificationSoundEvent.Mail)
                    .SetGroup(message.From.Email).SetTag($"{message.Uid}");
                MailToasts.Decorate(builder, message, false);
                AppNotificationManager.Default.Show(builder.BuildNotification());
            }
            catch (Exception) { }
        }
    }
}

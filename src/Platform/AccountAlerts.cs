using System;

namespace Obdevel.Platform;

/// <summary>What Obdevel.email does when new mail arrives on a given account: every new email, just the important ones (Smart), or nothing.</summary>
internal static class AccountAlerts
{
    /// <summary>
    /// The account id is written as 32 hex digits without dashes. A missing or unparseable value
    /// falls back to All, so new accounts alert on everything.
    /// </summary>
    public static AlertMode Mode(Guid account) =>
        Enum.TryParse<AlertMode>(AppSettings.GetString($"alerts.{account:N}"), out var mode) ? mode : AlertMode.All;

    public static void SetMode(Guid account, AlertMode mode) => AppSettings.SetString($"alerts.{account:N}", mode.ToString());

    /// <summary>
    /// Any value other than All or Smart is titled None, matching the quiet detail text below.
    /// </summary>
    public static string Title(AlertMode mode) => mode switch { AlertMode.All => "All New Mail", AlertMode.Smart => "Smart", _ => "None" };

    public static string Detail(AlertMode mode) => mode switch
    {
        AlertMode.All => "Every new email in the Inbox.",
        AlertMode.Smart => "Only Important mail: from people, and sign-in codes. Newsletters, promotions and receipts arrive quietly.",
        _ => "New mail arrives quietly. Verification codes are still copied when that's on.",
    };
}

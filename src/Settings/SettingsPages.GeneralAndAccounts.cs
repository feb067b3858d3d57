/*
 * Builds the visual content for each settings page and turns the chosen page into a tree of rows,
 * cards and groups. Build is the entry point: it looks up an account page's account in
 * AccountStore.Shared, or maps a section kind to its builder, and sends unlisted kinds to BuildAI
 * with NotYet as the fallback. Controls read shared state (AccountStore, AccountAlerts,
 * NotificationPermission, AlertHistory, Preferences) when the page is built. After a change,
 * handlers either call window.Refresh, or close the settings window first and then hand off to the
 * app, for example to add, edit or remove an account.
 */
using Obdevel.Mail;
using Obdevel.Onboarding;
using Obdevel.Platform;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace Obdevel.Settings;

/// <summary>Builds the contents of each settings section.</summary>
internal static partial class SettingsPages
{
    /// <summary>
    /// An account page matches only while its Id is still in AccountStore.Shared.Accounts, so a
    /// removed account skips the first arm and, unless it also matches a section, ends at the empty
    /// Grid. Section kinds missing from the inner list go to BuildAI, and a null from it gives the
    /// NotYet placeholder.
    /// </summary>
    public static FrameworkElement Build(SettingsPage page, SettingsWindow window) => page switch
    {
        SettingsPage.Account account when AccountStore.Shared.Accounts.FirstOrDefault(a => a.Id == account.Id) is { } current
            => AccountPage(current, window),
        SettingsPage.Section section => section.Kind switch
        {
            SettingsSection.General => General(window),
            SettingsSection.Accounts => Accounts(window),
            SettingsSection.Notifications => Notifications(window),
            SettingsSection.Security => Security(window),
            SettingsSection.Shortcuts => ShortcutsPage(window),
            SettingsSection.Restore => Restore(window),
            SettingsSection.SoftwareUpdate => SoftwareUpdatePage(window),
            SettingsSection.License => License(window),
            SettingsSection.About => About(),
            SettingsSection.AiMemory => AIMemoryPage(window),
            SettingsSection.EmailClassifier => EmailClassifierPage(window),
            SettingsSection.AskAi => AskAIPage(window),
            SettingsSection.CommandLine => CommandLinePage(window),
            SettingsSection.Rules => Rules(window),
            SettingsSection.Labels => Labels(window),
            SettingsSection.Folders => Folders(window),
            SettingsSection.Layout => LayoutPage(window),
            SettingsSection.Sidebar => SidebarPage(window),
            SettingsSection.InboxTabs => InboxTabsPage(window),
            SettingsSection.Appearance => ThemePage(window),
            SettingsSection.Font => FontPage(window),
            SettingsSection.AppIcon => AppIconPage(window),
            SettingsSection.Swipe => SwipePage(window),
            SettingsSection.Backup => BackupPage(window),
            SettingsSection.LinkDevice => LinkDevicePage(window),
            SettingsSection.Composing => ComposingPage(window),
            SettingsSection.Signatures => SignaturesPage(window),
            SettingsSection.Templates => TemplatesPage(window),
            SettingsSection.Translation => TranslationPage(window),
            SettingsSection.MenuBar => MenuBarPage(window),
            SettingsSection.NotchActions => NotchActionsPage(window),
            _ => BuildAI(section.Kind, window) ?? NotYet(section.Kind),
        },
        _ => new Grid(),
    };

    // MARK: General

    private static FrameworkElement General(SettingsWindow window)
    {
        // The switch starts from the current launch-at-login state. Toggling it writes the new
        // state and then refreshes the window, so the page is built again from IsEnabled rather
        // than from the switch's own value.
        var launchAtLogin = Switch(Obdevel.Platform.LaunchAtLogin.IsEnabled, on =>
        {
            Obdevel.Platform.LaunchAtLogin.SetEnabled(on);
            window.Refresh();
        });

        // This uses the UI culture, not the formatting culture, because the row describes the
        // display language that Windows chose.
        var language = CultureInfo.CurrentUICulture;
        // The name of the language in that language itself, with its first letter capitalised.
        var self = language.NativeName.Length > 0
            ? char.ToUpper(language.NativeName[0], language) + language.NativeName[1..]
            : language.Name;
        // Splitting on " (" keeps only the part before the region, so "Deutsch (Deutschland)"
        // shows as "Deutsch". A name without a bracket is kept whole. The [1..] slice above runs
        // only when NativeName is non-empty; otherwise the culture's Name is used.
        var language_ = self.Split(" (")[0];

        // Each group is passed null titles and false as its last argument. The Change button opens
        // the ms-settings:regionlanguage URI, because the app shows the Windows language and has
        // no picker of its own. Show Again closes Settings before the welcome tour starts.
        return Page(SettingsSection.General,
            Group(null, Card(Row(SettingsSections.Stroke("M12,3 L12,12 M6.6,6.6 A8,8 0 1 0 17.4,6.6", 14), Palette.Green,
                "Launch at login", "Open Obdevel.email when you sign in to Windows.",
                launchAtLogin)), null, false),
            Group(null, Card(Row(SettingsSections.Stroke("M12,3 A9,9 0 1 1 11.99,3 Z M3,12 L21,12 M12,3 C9,6 9,18 12,21 M12,3 C15,6 15,18 12,21", 14), Palette.Blue,
                "Language", "Uses your Windows language. You can choose a different display language in Windows Settings.",
                Inline(Ui.Text(language_, 13, color: Ui.Secondary), Button("Change",
                    () => Launch("ms-settings:regionlanguage"), "M12,3 A9,9 0 1 1 11.99,3 Z M3,12 L21,12 M12,3 C9,6 9,18 12,21 M12,3 C15,6 15,18 12,21")))),
                null, false),
            Group(null, Card(Row(Mark("✦", 0.62), Palette.Purple, "Welcome tour", "Go through the introduction again. Your accounts stay as they are.",
                Button("Show Again", () => { window.Close(); Obdevel.App.ShowWelcomeAgain(); }))), null, false));
    }

    // MARK: Accounts

    private static FrameworkElement Accounts(SettingsWindow window)
    {
        // The list is read once when the page is built; adding or removing an account shows here
        // only when the page is built again.
        var accounts = AccountStore.Shared.Accounts;
        var sections = new List<FrameworkElement>();
        // With no accounts the card holds only a note, but the Add Account button below is still
        // added.
        if (accounts.Count == 0)
        {
            sections.Add(Group(null, Card(Note("No accounts yet. Add one to start getting mail.")), null, false));
        }
        else
        {
            // The index matches the main window's shortcuts. Index 0 shows Ctrl+1 and index 8
            // shows Ctrl+9; from index 9 on there is no shortcut, so only the chevron is shown.
            var rows = accounts.Select((account, index) =>
            {
                // Only the Id is captured for the click handler, so opening the row makes Build
                // look the account up again and get its current data.
                var id = account.Id;
                var left = AccountTile(account, 32);
                FrameworkElement right = index < 9
                    ? Inline(Ui.Text("Ctrl+" + (index + 1), 12, color: Ui.Tertiary), Chevron())
                    : Inline(Chevron());
                // The subtitle joins the address and the provider's display name, for example
                // "name@host · Provider". Clicking the row goes to that account's page.
                return Row(left, null, account.DisplayName,
                    account.Email + " · " + MailProviders.Name(account.Provider), right,
                    () => window.Go(new SettingsPage.Account(id)));
            }).ToArray();
            // Unlike the General groups, this group gets a footer text that explains the Ctrl+1 to
            // Ctrl+9 hint shown on the rows.
            sections.Add(Group(null, Card(rows),
                "Choose an account to change its name, sign-in and alerts. Ctrl+1 to Ctrl+9 switch between the first nine in the main window."));
        }
        // The Add Account button is added as its own page element after the list group, aligned to
        // the right.
        var add = Button("Add Account", () => Obdevel.App.ShowAddAccount(), PlusIcon);
        add.HorizontalAlignment = HorizontalAlignment.Right;
        sections.Add(add);
        return Page(SettingsSection.Accounts, sections.ToArray());
    }

    /// <summary>
    /// Builds one account's page: a centred header with tile, name and address, then groups for the
    /// name, alerts, sign-in and servers, and removal. The values come from the MailAccount passed
    /// in, while the alert mode and the shortcut position are read again from their stores.
    /// </summary>
    private static FrameworkElement AccountPage(MailAccount account, SettingsWindow window)
    {
        // This formats one server as host, port and security. A server on port 993 with Tls shows
        // as "host:993 · SSL/TLS", and every other security value is shown as STARTTLS.
        string Server(ServerConfig server) =>
            $"{server.Host}:{server.Port} · {(server.Security == ServerSecurity.Tls ? "SSL/TLS" : "STARTTLS")}";

        var stack = new StackPanel { Spacing = 6, Padding = new Thickness(0, 8, 0, 8), HorizontalAlignment = HorizontalAlignment.Center };

        var avatar = AccountTile(account, 64);
        avatar.HorizontalAlignment = HorizontalAlignment.Center;
        stack.Children.Add(avatar);
        var name = Ui.Text(account.DisplayName, 22, FontWeights.Bold, font: Ui.DisplayFont);
        name.HorizontalAlignment = HorizontalAlignment.Center;
        stack.Children.Add(name);
        var address = Ui.Text(account.Email + " · " + MailProviders.Name(account.Provider), 13, color: Ui.Secondary);
        address.HorizontalAlignment = HorizontalAlignment.Center;
        // The address line can be selected so it can be copied; the name above it cannot.
        address.IsTextSelectionEnabled = true;
        stack.Children.Add(address);

        // Account name: the label shown in the sidebar, the account bar and these settings.
        // Saved when the box loses focus or you press Return.
        var label = new TextBox { Text = account.Label ?? "", PlaceholderText = account.Email, Width = 220, FontSize = 13 };
        // Trims the typed text before saving. An empty box, or text equal to the email address in
        // any letter case, is saved as "" instead of as the text itself.
        void Save()
        {
            var typed = label.Text.Trim();
            // Anything equal to the email address gets no name at all, so it follows
            // the address like it does on accounts that never had a name.
            AccountStore.Shared.SetLabel(account, typed.Length == 0 || string.Equals(typed, account.Email, StringComparison.OrdinalIgnoreCase) ? "" : typed);
        }
        // Both losing focus and pressing Enter save, so Enter followed by leaving the box calls
        // SetLabel twice with the same value.
        label.LostFocus += (_, _) => Save();
        label.KeyDown += (_, e) => { if (e.Key == Windows.System.VirtualKey.Enter) Save(); };

        var mode = AccountAlerts.Mode(account.Id);
        var alerts = new ComboBox { Width = 160, FontSize = 13 };
        foreach (var choice in Enum.GetValues<AlertMode>())
            alerts.Items.Add(new ComboBoxItem { Content = AccountAlerts.Title(choice), Tag = choice });
        // This sets the selection by the mode's number, which matches the item order because the
        // items were added in the order Enum.GetValues returns them.
        alerts.SelectedIndex = (int)mode;
        var alertDetail = Ui.Text(AccountAlerts.Detail(mode), 11.5, color: Ui.Secondary);
        alerts.SelectionChanged += (_, _) =>
        {
            // An index outside 0 to 2, such as -1 when nothing is selected, is saved as
            // AlertMode.All. The detail line under the box is updated at the same time as the
            // saved mode.
            var choice = alerts.SelectedIndex is >= 0 and < 3 ? (AlertMode)alerts.SelectedIndex : AlertMode.All;
            AccountAlerts.SetMode(account.Id, choice);
            alertDetail.Text = AccountAlerts.Detail(choice);
        };

        // This is the account's position in the store, or -1 if it is no longer there. It decides
        // whether the Switch To row below is shown.
        var providerIndex = AccountStore.Shared.Accounts.ToList().FindIndex(a => a.Id == account.Id);
        // SignsInWithProvider is nullable, so null counts as false. Provider sign-in applies only
        // to Google and Microsoft accounts, and every other provider gets the Edit row.
        var providerSignIn = account.SignsInWithProvider == true
            && account.Provider is MailProvider.Google or MailProvider.Microsoft;
        // Every non-Google provider is called "Microsoft" here. The name appears only in the
        // provider sign-in row and footer, which are shown only for Google or Microsoft.
        var provider = account.Provider == MailProvider.Google ? "Google" : "Microsoft";
        // The sign-in row depends on providerSignIn: Sign In Again for provider accounts, Edit for
        // server accounts. Both start async dialogs and discard the task, so the click handler
        // returns at once.
        var rows = new List<FrameworkElement>
        {
            providerSignIn
                ? Row(SettingsSections.Stroke(KeyIcon, 14), Palette.Gray, "Sign-In",
                    "Signed in with " + provider,
                    Button("Sign In Again", () => _ = SignInAgain(account, window), "M4,12 A8,8 0 1 1 6.3,17.7 M4,18 L4,12 L10,12"))
                : Row(SettingsSections.Stroke(KeyIcon, 14), Palette.Gray, "Sign-In and Servers",
                    null, Button("Edit", () => _ = EditSignIn(account, window), PencilIcon)),
            Row(Mark("@", 0.62), Palette.Blue, "Username", null, Value(account.Username)),
            Row(ObdevelIcons.View(ObdevelIcon.Inbox, 14, Ui.Brush(Microsoft.UI.Colors.White), ObdevelIconBadge.None, null, 1.5), Palette.Green, "Incoming (IMAP)", null, Value(Server(account.Incoming))),
            Row(ObdevelIcons.View(ObdevelIcon.Send, 14, Ui.Brush(Microsoft.UI.Colors.White), ObdevelIconBadge.None, null, 1.5), Palette.Orange, "Outgoing (SMTP)", null, Value(Server(account.Outgoing))),
        };
        // Like the account list, the row is shown only for positions 0 to 8, which show as Ctrl+1
        // to Ctrl+9.
        if (providerIndex is >= 0 and < 9)
            rows.Add(Row(Mark("⌃", 0.62), Palette.Gray, "Switch To", null, Value("Ctrl+" + (providerIndex + 1))));
        // To turn the label red, the cast chain relies on the Button helper's content being a
        // Border around a StackPanel whose last child is a TextBlock. Any other shape throws
        // InvalidCastException while the page is being built.
        var remove = Button("Remove Account", () => _ = ConfirmRemove(account, window));
        ((TextBlock)((StackPanel)((Microsoft.UI.Xaml.Controls.Border)remove.Content).Child).Children.Last())
            .Foreground = Ui.Brush(Palette.Red);

        // The footer depends on how the account signs in. Provider accounts get the Sign In Again
        // advice, Google accounts without provider sign-in get app-password advice, and all others
        // get no footer.
        return PageWithTop(stack,
            Group("Account Name", Card(
                Row(Mark("A", 0.6), Palette.Indigo, "Account Name", "Shown in the sidebar, the account bar and Settings", label)),
                "The account name is only for you, like Work or Personal. Leave it empty to use the address."),
            Group("Notifications", Card(
                Row(ObdevelIcons.View(ObdevelIcon.Bell, 14, Ui.Brush(Microsoft.UI.Colors.White), ObdevelIconBadge.None, null, 1.5), Palette.Red, "New Mail Alerts", null, alerts, null, alertDetail))),
            Group("Account", Card(rows.ToArray()),
                providerSignIn
                    ? $"This account signs in with {provider}. If {provider} signs it out, say after a password change, choose Sign In Again."
                    : account.Provider == MailProvider.Google
                        ? "This account signs in with a Google app password. If mail stops coming after you change your Google password, make a new app password and enter it under Edit."
                        : null),
            Group(null, Card(Row(null, null, "Remove Account", "Its mail stays on the server. You can add the account again at any time.",
                remove))));
    }

    private static async Task SignInAgain(MailAccount account, SettingsWindow window)
    {
        // Only the title and text differ by provider; any account that is not Google gets the
        // Microsoft wording. The bool from Confirm is turned into "" or null, so one null check
        // covers cancelling.
        var password = await Confirm(window.PageRoot,
            account.Provider == MailProvider.Google ? "Continue with Google" : "Continue with Microsoft",
            account.Provider == MailProvider.Google
                ? "Obdevel.email opens Google's sign-in page in your browser. Sign in with " + account.Email + ", which may be a different Google account than the one signed in to Chrome or Edge."
                : "Obdevel.email opens Microsoft's sign-in page in your browser. Sign in with " + account.Email + ", even if you're already signed in to another account there.",
            "Continue") ? "" : null;
        // A dismissed prompt answers false (null here), so the window stays open and nothing
        // changes. Otherwise an empty password is passed on to the add-account flow.
        if (password is null) return;
        // Settings closes before the add-account flow opens, and that flow gets the existing
        // account's Id so that the sign-in is tied to this account.
        window.Close();
        Obdevel.App.ShowAddAccount(account.Id, password);
    }

    /// <summary>
    /// Prepares a copy of the account and opens it in the add-account flow; the stored account is
    /// not changed here.
    /// </summary>
    private static async Task EditSignIn(MailAccount account, SettingsWindow window)
    {
        // Editing a saved account opens it as "Other Mail Server", so what is stored is
        // shown rather than what the provider would sign in with.
        var configured = account;
        // For provider accounts the hosts are cleared and the ports reset to 993 for incoming and
        // 587 for outgoing, so the server fields start blank rather than filled with the
        // provider's hosts.
        if (account.SignsInWithProvider == true)
            configured = account with
            {
                Provider = MailProvider.Other,
                SignsInWithProvider = null,
                Incoming = account.Incoming with { Host = "", Port = 993 },
                Outgoing = account.Outgoing with { Host = "", Port = 587 },
            };
        // Show the saved password, so holding shift and clicking the eye in the app reveals
        // the one that is stored, not one you typed before.
        var saved = account.Provider == MailProvider.Other ? Keychain.Get(AccountStore.SecretAccount(account)) : null;
        // If nothing is found under the secret's name, the copy keeps whatever Password the
        // account already had.
        if (saved is not null) configured = configured with { Password = saved };
        window.Close();
        Obdevel.App.ShowAddAccount(configured);
    }

    private static async Task ConfirmRemove(MailAccount account, SettingsWindow window)
    {
        // The title uses the display name and the body uses the email address, so the user sees
        // both before removing.
        var remove = await Confirm(window.Content.XamlRoot,
            "Remove " + account.DisplayName + "?",
            "This removes " + account.Email + " from " + App + ". The mail stays on the server.",
            "Remove");
        // A false answer means the dialog was cancelled, so the account stays and Settings stays
        // open.
        if (!remove) return;
        // Settings is closed before the app removes the account, so this window is gone by the
        // time the account is removed.
        window.Close();
        Obdevel.App.RemoveAccount(account.Id);
    }

    // MARK: Notifications

    private static FrameworkElement Notifications(SettingsWindow window)
    {
        // The permission is refreshed first so the status and the waiting flag reflect the current
        // Windows setting rather than a cached one.
        var permission = NotificationPermission.Shared;
        permission.Refresh();
        var status = permission.Status;

        // Besides Allowed and Denied, the status can be one of two texts. One applies when the app
        // is waiting for the user in Windows Settings, and the other applies when notifications
        // have not been set up yet.
        var statusText = status switch
        {
            NotificationPermission.PermissionStatus.Allowed => "On. You'll be notified when new mail arrives.",
            NotificationPermission.PermissionStatus.Denied => "Off. Turn them on in Windows Settings.",
            _ => permission.IsWaitingForSettings ? "Turn on notifications for Obdevel.email in Windows Settings." : "Not set up yet.",
        };
        // Turn On is offered only when the permission is undetermined and the app is not already
        // waiting for Settings. It requests the permission and then refreshes the page. Every
        // other state, Allowed included, opens Windows Settings.
        var button = status == NotificationPermission.PermissionStatus.NotDetermined && !permission.IsWaitingForSettings
            ? Button("Turn On", async () => { await permission.Request(); window.Refresh(); })
            : Button("Open Windows Settings", permission.OpenSettings);

        // The test button stays visible but is disabled and dimmed to 0.45 opacity unless
        // notifications are allowed.
        var test = Button("Send Test", async () => await permission.SendTestNotification());
        test.IsEnabled = status == NotificationPermission.PermissionStatus.Allowed;
        test.Opacity = test.IsEnabled ? 1 : 0.45;

        // Each account row shows the detail and title of that account's current alert mode and
        // opens the account page, where the mode can be changed.
        var accountRows = AccountStore.Shared.Accounts.Select(account =>
        {
            var id = account.Id;
            return Row(AccountTile(account, 22), null, account.DisplayName,
                AccountAlerts.Detail(AccountAlerts.Mode(id)),
                Inline(Value(AccountAlerts.Title(AccountAlerts.Mode(id))), Chevron()),
                () => window.Go(new SettingsPage.Account(id)));
        }).ToArray();

        var sections = new List<FrameworkElement>();
        sections.Add(Group(null, Card(
            Row(ObdevelIcons.View(ObdevelIcon.Envelope, 14, Ui.Brush(Microsoft.UI.Colors.White), ObdevelIconBadge.None, null, 1.5), Palette.Red, "New mail alerts", statusText, button),
            Row(ObdevelIcons.View(ObdevelIcon.Send, 14, Ui.Brush(Microsoft.UI.Colors.White), ObdevelIconBadge.None, null, 1.5), Palette.Blue, "Test notification",
                permission.LastTestSender is { } sender ? "Sent a sample email from " + sender + "." : "Shows a sample new-mail alert.",
                test)),
            "Banners, sounds and Do Not Disturb are set in Windows Settings → System → Notifications."));
        // With no accounts the Accounts group is left out entirely instead of being shown empty.
        if (accountRows.Length > 0)
            sections.Add(Group("Accounts", Card(accountRows),
                "All new mail, only Important mail from people and sign-in codes, or none, for each account."));

        // PausedUntil is null when alerts are not paused. DateTimeOffset.MaxValue means paused
        // until resumed, and any other value is shown in local time with the culture's short date
        // and time.
        var paused = AlertHistory.Shared.PausedUntil;
        sections.Add(Group(null, Card(
            Row(ObdevelIcons.View(ObdevelIcon.Bell, 14, Ui.Brush(Microsoft.UI.Colors.White), ObdevelIconBadge.None, null, 1.5), Palette.Orange, "Pause alerts",
                paused is not { } until ? "Silence new-mail alerts for a while. The bell in the top bar keeps them."
                : until == DateTimeOffset.MaxValue ? "Paused until you turn them back on."
                : "Paused until " + until.LocalDateTime.ToString("g", CultureInfo.CurrentCulture) + ".",
                paused is not null
                    ? Button("Resume", () => { AlertHistory.Shared.Resume(); window.Refresh(); })
                    : Button("Pause for 1 Hour", () => { AlertHistory.Shared.Pause(DateTimeOffset.Now.AddHours(1)); window.Refresh(); }))
        )));
        // The event reminders group always comes last, after the pause row.
        sections.Add(EventRemindersGroup());
        return Page(SettingsSection.Notifications, sections.ToArray());
    }

    // MARK: Security

    private static FrameworkElement Security(SettingsWindow window) => Page(SettingsSection.Security,
        Group("Images", Card(
            Row(ObdevelIcons.View(ObdevelIcon.Image, 14, Ui.Brush(Microsoft.UI.Colors.White), ObdevelIconBadge.None, null, 1.5), Palette.Teal, "Always load images",
                "Show every email's images straight away, without clicking Load Images. Senders may see when you open their email.",
                Switch(Preferences.AlwaysLoadsImages, on => Preferences.AlwaysLoadsImages = on))),
            "Off, images from the internet stay hidden and tracking pixels are blocked until you click Load Images in an email."));

    // MARK: Shortcuts

    private static FrameworkElement Shortcuts(SettingsWindow window) => ShortcutsPage(window);

    // MARK: Restore

    private static FrameworkElement Restore(SettingsWindow window) => RestorePage(window);

    // MARK: Software Update

    private static FrameworkElement SoftwareUpdatePage(SettingsWindow window)
    {
        // Without the built-in updater, a Store copy is updated through the Microsoft Store
        // and any other copy points to the download page.
        if (!AppUpdater.IsSupported)
        {
            // If the built-in updater is not available, the page depends on packaging. An
            // unpackaged copy points to the download page, and a Store package uses the Store's
            // update and product links.
            if (!StorePackage.IsPackaged)
                return Page(SettingsSection.SoftwareUpdate,
                    Group(null, Card(Row(ObdevelIcons.View(ObdevelIcon.Tick, 14, Ui.Brush(Microsoft.UI.Colors.White), ObdevelIconBadge.None, null, 1.5), Windows.UI.Color.FromArgb(0xFF, 0x5C, 0x73, 0xE3), "Obdevel.email " + Version,
                        "This copy wasn't installed with the setup from obdevel.email, so it can't update itself.",
                        Button("Check for Updates", () => Launch("https://obdevel.email/windows"), RefreshIcon))), null, false),
                    Group("Automatic Updates", Card(Row(Mark("↓", 0.7), Palette.Blue, "Get the setup",
                        "Installed with the setup from obdevel.email, Obdevel.email keeps itself up to date.",
                        Button("Download", () => Launch("https://obdevel.email/windows"))))));
            // Both Store buttons launch URIs that StorePackage provides, turned into strings with
            // ToString.
            return Page(SettingsSection.SoftwareUpdate,
                Group(null, Card(Row(ObdevelIcons.View(ObdevelIcon.Tick, 14, Ui.Brush(Microsoft.UI.Colors.White), ObdevelIconBadge.None, null, 1.5), Windows.UI.Color.FromArgb(0xFF, 0x5C, 0x73, 0xE3), "Obdevel.email " + Version, "Updates come through the Microsoft Store.",
                    Button("Check for Updates", () => Launch(StorePackage.StoreUpdates.ToString()), RefreshIcon))), null, false),
                Group("Automatic Updates", Card(Row(Mark("⌂", 0.7), Palette.Blue, "Microsoft Store",
                    "The Store installs new versions by itself, unless app updates are turned off in its settings.",
                    Button("Open in Store", () => Launch(StorePackage.StorePage.ToString()))))));
        }

        // When the built-in updater is supported, the page is built by UpdaterPage instead.
        return UpdaterPage(window);
    }
}

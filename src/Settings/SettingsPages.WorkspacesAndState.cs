/*
 * Builds three settings tabs: quick actions on new-mail notifications, the parts of Appearance
 * that only the wide layout shows, and workspaces. It also holds static state for other tabs that
 * must outlive page redraws, plus small control helpers. Each page builder reads current values
 * from static stores such as NotchActions, Look, Workspaces and AccountStore, and wraps them in
 * Row, Card and Group elements. Each switch or picker writes its value straight back to its store.
 * Changes that alter which controls appear call window.Refresh, which rebuilds the page from the
 * stores and discards the old controls.
 */
using System.Text.RegularExpressions;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using WinRT.Interop;
using IOPath = System.IO.Path;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Windows.AppLifecycle;
using Windows.Storage;
using Windows.Storage.Pickers;
using Obdevel.Mail;
using Obdevel.Onboarding;
using Obdevel.Platform;
using Obdevel.Platform.AI;
using Obdevel.Platform.MCP;
using Windows.Storage.Streams;
using Color = Windows.UI.Color;
namespace Obdevel.Settings;

/// <summary>Every settings tab's page. Kept apart because they are plain layout.</summary>
internal static partial class SettingsPages
{

    /// <summary>
    /// Builds the quick-actions tab. Its enabled, disabled and hidden controls are worked out once
    /// from the stores, so any change that affects them ends with window.Refresh.
    /// </summary>
    private static FrameworkElement NotchActionsPage(SettingsWindow window)
    {
        // Read once for this render. The slot pickers below are only added while it is true, so
        // the switch's handler must refresh the window for them to appear or disappear.
        bool on = NotchActions.IsEnabled;

        var actions = new List<FrameworkElement>
        {
            Row(SettingsSections.Stroke(BoltGlyph, 14), Palette.Indigo,
                "Show quick actions", "Buttons on the Windows notification for new mail, beside Reply.",
                Switch(on, v => { NotchActions.IsEnabled = v; window.Refresh(); })),
        };
        if (on)
        {
            // The bound is fixed at three, so NotchActions.SlotNames must hold at least three
            // names and Slot(0) to Slot(2) must all be valid.
            for (int i = 0; i < 3; i++)
            {
                // A copy for the lambda. C# for-loop variables are shared across iterations, so
                // capturing i directly would make every picker call SetSlot(3, …) after the loop
                // ends.
                int which = i;
                actions.Add(Row(null, null, NotchActions.SlotNames[i], null,
                    Picker(NotchActions.Choices.Select(a => (SwipeActions.Name(a), a)), NotchActions.Slot(i),
                        a => { NotchActions.SetSlot(which, a); window.Refresh(); })));
            }
        }
        // Added whether or not quick actions are on. Its handler does not refresh, because nothing
        // else on this page depends on its value.
        actions.Add(Row(Mark("✦", size: .7), Palette.Teal, "Buttons that fit the email",
            "Newsletters and receipts get just Archive. Other mail gets your three buttons.",
            Switch(NotchActions.Get("notchActions.fitsEmail"),
                v => NotchActions.Set("notchActions.fitsEmail", v))));

        // After a restore the refresh recomputes IsDefault, so the button turns itself off and
        // dims until a setting changes again.
        var restore = Button("Restore Defaults", () => { NotchActions.RestoreDefaults(); window.Refresh(); });
        restore.IsEnabled = !NotchActions.IsDefault;
        restore.Opacity = restore.IsEnabled ? 1 : 0.45;

        // Only chooses the AI Replies group's footer. Both of its rows show "Not available" either
        // way.
        bool aiOn = AISettings.IsEnabled;
        // Only the exact Allowed status counts. Any other status disables Show Preview, dims it to
        // 0.45 and swaps the Try it row's detail to a prompt about alerts.
        bool notifications = NotificationPermission.Shared.Status == NotificationPermission.PermissionStatus.Allowed;
        var preview = Button("Show Preview", MailToasts.ShowPreview);
        preview.IsEnabled = notifications;
        preview.Opacity = notifications ? 1 : 0.45;

        // Labels each choice in seconds, using the current culture: 0 becomes "Off" and 10 becomes
        // "10 seconds". The handler writes Outbox.UndoDelay straight back without a refresh, since
        // nothing else on the page depends on it.
        var undo = Picker(Outbox.DelayChoices.Select(s => (s == 0 ? "Off" : string.Format(System.Globalization.CultureInfo.CurrentCulture, "{0} seconds", s), s)), Outbox.UndoDelay,
            (int seconds) => Outbox.UndoDelay = seconds);

        // The AI group's footer is null when AI is on, so the "AI is turned off" note only appears
        // while AI is off.
        return Page(SettingsSection.NotchActions,
            GroupWithFooter("Quick Actions", Card(actions.ToArray()),
                "After an action the notification says what was done. Windows shows five buttons at most, so Reply and three.", restore),
            Group("AI Replies", Card(
                Row(Mark("✦", size: .7), Palette.Purple, "Suggest replies with AI",
                    "Not on Windows yet: a notification is shown before the AI could write replies for it. Type a reply in the notification's box instead.",
                    Value("Not available")),
                Row(Mark("≡", size: .7), Palette.Orange, "Say what each email wants",
                    "Not on Windows yet, for the same reason. Ask AI in the app sums up an email.",
                    Value("Not available"))),
                aiOn ? null : "AI is turned off, in Settings → AI."),
            Group("Sending", Card(
                Row(SettingsSections.Stroke(UndoSendIcon, 14), Palette.Blue, "Undo Send",
                    "A reply typed in a notification opens in a window with what you wrote, to check and send; it then waits this long, with Undo. The same setting as in Composing.", undo))),

            Group("When to Stay Quiet", Card(
                Row(Mark("★", size: .7), Palette.Yellow, "Buttons only on important mail",
                    "Mail from people and sign-in codes get the buttons. Newsletters, promotions and receipts come as a plain notification.",
                    Switch(NotchActions.Get("notchActions.importantOnly"),
                        v => NotchActions.Set("notchActions.importantOnly", v))),
                Row(Mark("☾", size: .7), Palette.Indigo, "In Do not disturb",
                    "Windows holds notifications back itself while Do not disturb or Focus is on: set in Windows Settings → System → Notifications.",
                    Button("Open Windows Settings", () => Launch("ms-settings:notifications"))),
                Row(Mark("▭", size: .7), Palette.Green, "While presenting or projecting",
                    "While Windows is in presentation mode or showing on a projector.",
                    Switch(NotchActions.Get("notchQuiet.screenSharing"),
                        v => NotchActions.Set("notchQuiet.screenSharing", v))),
                Row(Mark("⤢", size: .7), Palette.Gray, "Over a full-screen app",
                    "A video, a presentation or a game.",
                    Switch(NotchActions.Get("notchQuiet.fullScreen"),
                        v => NotchActions.Set("notchQuiet.fullScreen", v))),
                Row(Mark("☏", size: .7), Palette.Green, "On a call", "While the microphone or camera is in use.",
                    Switch(NotchActions.Get("notchQuiet.call"),
                        v => NotchActions.Set("notchQuiet.call", v)))),
                "At these moments new mail comes as a plain notification, without buttons or the reply box."),
            Group(null, Card(
                Row(ObdevelIcons.View(ObdevelIcon.Envelope, 14, Ui.Brush(Colors.White), weight: 1.5), Palette.Blue,
                    "Try it", notifications ? "A sample email's notification to try the buttons on. It changes and sends nothing." : "Turn on new mail alerts in Notifications first.", preview)))!);
    }

    /// <summary>The parts of the Appearance tab that only the wide layout uses.</summary>
    private static FrameworkElement[] WideAppearanceGroups(SettingsWindow window, FrameworkElement theme,
        FrameworkElement alignment, FrameworkElement delayPicker, TextBlock delayDetail)
    {
        // Read once. The Ask AI switch is disabled when AI is off but still shows its stored
        // value.
        bool aiOn = AISettings.IsEnabled;
        // Two steps in order: the value is stored first and then Ask AI listeners are told, so
        // whatever they read is already the new value.
        var assistant = Switch(Look.WideShowsAssistant, on =>
        {
            Look.WideShowsAssistant = on;
            AskAISettings.NotifyChanged();
        });
        assistant.IsEnabled = aiOn;
        // The caller builds the theme, alignment and delay controls and passes them in, and they
        // are placed in this order. The message-preview switch counts any style other than None as
        // on, and turning it on always picks TwoLines.
        return new FrameworkElement[]
        {
            theme,

            Group("Message list", Card(
                Row(null, null, "Message preview", "The start of each message after its subject.",
                    Switch(Look.Preview != MessagePreview.None, on => Look.Preview = on ? MessagePreview.TwoLines : MessagePreview.None)),
                Row(null, null, "Label badges", "Each message's labels as coloured tags before the date.",
                    Switch(MailLabels.ShowsInList, v => MailLabels.ShowsInList = v)),
                Row(null, null, "Sender icons", "A picture or initials beside each message in the list. Off, rows start with the sender's name.",
                    Switch(Look.ShowsSenderIcons, v => Look.ShowsSenderIcons = v)),
                Row(null, null, "Sender pictures", "Company logos and Gravatar photos instead of initials, in the list and when reading. Turning this off means senders' websites, DuckDuckGo and Gravatar aren't contacted.",
                    Switch(Look.ShowsSenderImages, v => Look.ShowsSenderImages = v)),
                Row(null, null, "Email alignment",
                    "Where newsletters and other emails narrower than the reader sit: at the left, in line with the subject and Reply, or centred as their sender laid them out.",
                    alignment),
                Row(null, null, "Mark as read", null, delayPicker, null, delayDetail),
                Row(null, null, "Group conversations", "Each conversation is one row under its newest email, with how many it holds beside the sender. Off, every email has a row of its own.",
                    Switch(Look.GroupsConversations, v => Look.GroupsConversations = v)),
                Row(null, null, "Newest email first", "Conversations start with their latest email, so a long one needs no scrolling.",
                    Switch(Look.NewestFirst, v => Look.NewestFirst = v)))),

            Group("Assistant", Card(
                Row(null, null, "Show Ask AI beside the list",
                    aiOn ? "Ask about the selected email, or get help writing, without leaving the list." : "AI is turned off in Settings → AI, so the column is hidden.",
                    assistant))),
        };
    }

    /// <summary>Names joined grammatically: "Pro", then "Pro and Teams", then "Pro, Teams and Business".</summary>
    private static string ListOf(IReadOnlyList<string> names) => names.Count switch
    {
        0 => "",
        1 => names[0],
        _ => string.Join(", ", names.Take(names.Count - 1)) + " and " + names[^1],
    };

    /// <summary>The row under a workspace (or "all", All Accounts) whose switch shows its tab's unread count.</summary>
    private static FrameworkElement WorkspaceRow(string id) =>
        Row(null, null, "Unread count on the tab", null,
            Switch(Workspaces.ShowsUnread(id), on => Workspaces.SetShowsUnread(id, on)));

    /// <summary>
    /// Builds the workspaces tab as a list of groups: All Accounts, one card per workspace in
    /// stored order, the inbox-parts switch, then the New Workspace button.
    /// </summary>
    private static FrameworkElement WorkspacesPage(SettingsWindow window)
    {
        var workspaces = Workspaces.Shared;
        var pages = new List<FrameworkElement>();

        // All Accounts has the fixed shortcut Alt+0, and its unread switch is stored under the key
        // "all".
        var rows = new List<FrameworkElement>
        {
            Row(ObdevelIcons.View(ObdevelIcon.InboxFull, 14, Ui.Brush(Colors.White), weight: 1.5), Palette.Gray,
                "All Accounts", null,
                Ui.Text("Alt+0", 13, null, Ui.Tertiary), null!),
            WorkspaceRow("all"),
        };
        // With no accounts, a note appears here and the New Workspace button further down is
        // disabled. Both use the same count check.
        if (AccountStore.Shared.Accounts.Count == 0) rows.Add(Note("Add an account to make a workspace."));
        pages.Add(Group(null, Card(rows.ToArray())));

        // The index i sets both the shortcut label and which move items are enabled, so it must
        // follow the same order as Workspaces.Groups.
        var groups = workspaces.Groups;
        for (int i = 0; i < groups.Count; i++)
        {
            var group = groups[i];
            // Joins member display names with ListOf. For example, "Work", "Home" and "Side"
            // become "Work, Home and Side", and a workspace with no members gets an empty summary.
            string summary = ListOf(workspaces.Members(group).Select(a => a.DisplayName).ToList());

            var buttons = new List<FrameworkElement>();
            if (group.Focuses)
                // A value indicator, not a button: there is one Focus across all accounts, so an
                // editable trailing element would invite clicks that do nothing.
                buttons.Add(Inline(new Viewbox
                {
                    Width = 13, Height = 13, VerticalAlignment = VerticalAlignment.Center,
                    Child = new Canvas
                    {
                        Width = 16, Height = 16,
                        Children = { Ui.Stroke(
                            "M1.5,8 C3.5,4.2 5.8,2.8 8,2.8 C10.2,2.8 12.5,4.2 14.5,8 C12.5,11.8 10.2,13.2 8,13.2 C5.8,13.2 3.5,11.8 1.5,8 Z"
                            + " M10.3,8 A2.3,2.3 0 1 1 5.7,8 A2.3,2.3 0 1 1 10.3,8"
                            + " M2.5,2 L13.5,14", 1.4, Ui.Secondary) },
                    },
                }, Ui.Text("Focus", 12, null, Ui.Secondary)));
            // Only the first nine workspaces get a label: i = 0 shows Alt+1, i = 8 shows Alt+9,
            // and the tenth and later show none.
            if (i < 9) buttons.Add(Ui.Text($"Alt+{i + 1}", 13, null, Ui.Tertiary));
            buttons.Add(Button("Edit", async () =>
            {
                // The workspace editor edits the group in place; the page is drawn again once it closes.
                if (window.PageRoot is not { } root) return;
                // Passing this group's Id makes the editor open on the existing workspace. The
                // refresh after it only runs once the awaited editor returns.
                await WorkspaceEditor.Show(root, group.Id);
                window.Refresh();
            }, PencilIcon));

            // The unread switch key is the upper-cased string form of the group's Id. Anything
            // else that reads this workspace's unread setting must build the key the same way.
            var row = Card(
                Row(WorkspaceViews.SmallTile(group), null!, group.Name, summary, Inline(buttons.ToArray()), null, null),
                WorkspaceRow(group.Id.ToString().ToUpperInvariant()));

            // Reordering is also on the tabs, by dragging them; this is the choice that works without it.
            var menu = new MenuFlyout();
            // The first workspace cannot move up and the last cannot move down. Move gets −1 or +1
            // with the group's Id, not its index.
            var up = new MenuFlyoutItem { Text = "Move Up", IsEnabled = i > 0 };
            up.Click += (_, _) => workspaces.Move(group.Id, -1);
            var down = new MenuFlyoutItem { Text = "Move Down", IsEnabled = i < groups.Count - 1 };
            down.Click += (_, _) => workspaces.Move(group.Id, 1);
            menu.Items.Add(up); menu.Items.Add(down);
            row.ContextFlyout = menu;

            pages.Add(Group(null, row));
        }

        // The inbox-parts tabs share a single switch stored under "inboxParts", separate from any
        // workspace's key.
        pages.Add(Group(null, Card(
            Row(ObdevelIcons.View(ObdevelIcon.InboxFull, 14, Ui.Brush(Colors.White), weight: 1.5), Palette.Blue,
                "All, Primary, Updates, Promotions and Social",
                "The picked one shows its unread count, and the others a dot when they have unread mail.",
                Switch(Workspaces.ShowsUnread("inboxParts"), on => Workspaces.SetShowsUnread("inboxParts", on)))),
            "Click a workspace in the left rail to open it, or press Alt+1 to Alt+9; Alt+0 goes back to All Accounts. Drag the tabs along the top to change their order, or right-click a workspace here to move it. You can also drop one account on another in the left rail to make one. An account can be in one workspace. The switches show each tab's unread count; you can also turn one off by right-clicking its tab."));
        // The same editor, with no group, makes a new one.
        var create = Button("New Workspace", async () =>
        {
            // Does nothing without a page root, because the editor needs one to show in.
            if (window.PageRoot is not { } root) return;
            await WorkspaceEditor.Show(root, null);
            window.Refresh();
        }, PlusIcon);
        create.HorizontalAlignment = HorizontalAlignment.Right;
        // Uses the same check as the note at the top, so a workspace can only be started once an
        // account exists.
        create.IsEnabled = AccountStore.Shared.Accounts.Count > 0;
        pages.Add(create);

        return Page(SettingsSection.Workspaces, pages.ToArray());
    }

    // === AI ===========================================================================

    /// <summary>The connection status the panel found, keyed by provider.</summary>
    private static readonly Dictionary<AIProvider, string> KeyProblems = new();
    /// <summary>
    /// Like every static field here, these last as long as the process and are not rebuilt by
    /// Refresh, so values found earlier still apply when a page is drawn again.
    /// </summary>
    private static readonly Dictionary<AIProvider, List<AIModel>> KeyModels = new();

    /// <summary>
    /// Providers with a check running, so a second result does not overwrite the
    /// first and the key box is not checked twice over.
    /// </summary>
    private static readonly HashSet<AIProvider> Checking = new();

    private static List<AIModel> customModels = new();

    /// <summary>Starter prompts for Ask AI.</summary>
    private static readonly (string Id, string Title, string Icon, Color Color)[] AskAIStarters =
    {
        ("needsReply", "What needs a reply?", "M9,7 L4,12 L9,17 M4,12 L15,12 C18,12 20,14 20,17 L20,19", Palette.Blue),
        ("catchUp", "Catch me up on today", "M12,8 A4,4 0 1 1 11.99,8 Z M12,2 L12,4 M12,20 L12,22 M4.9,4.9 L6.3,6.3 M17.7,17.7 L19.1,19.1 M2,12 L4,12 M20,12 L22,12 M4.9,19.1 L6.3,17.7 M17.7,6.3 L19.1,4.9", Palette.Orange),
        ("urgent", "Anything urgent?", "M12,3 A9,9 0 1 1 11.99,3 Z M12,7.5 L12,13 M12,16.5 L12.01,16.5", Palette.Red),
        ("newsletters", "Clear out newsletters", "M5,4 L17,4 L17,20 L7,20 C5.9,20 5,19.1 5,18 Z M17,9 L20,9 L20,18 C20,19.1 19.1,20 18,20 M8,8 L14,8 M8,12 L14,12 M8,16 L12,16", Palette.Purple),
    };

    private static List<AIModel> classifierCustomModels = new();

    private static string foldersSearch = "";
    private static readonly HashSet<string> selectedFolders = new();
    private static readonly Color AttentionColor = Color.FromArgb(255, 255, 159, 10);

    private static readonly Dictionary<string, byte[]> IconCache = new();

    private static readonly HashSet<MCPClient> ShowsManual = new();
    private static readonly Dictionary<MCPClient, string> ClientProblems = new();

    /// <summary>
    /// Compared with OrdinalIgnoreCase, so "GMail.com" and "gmail.com" both match the same entry.
    /// </summary>
    private static readonly HashSet<string> PersonalDomains = new(StringComparer.OrdinalIgnoreCase)
    {
        "gmail.com", "googlemail.com", "outlook.com", "hotmail.com", "live.com", "msn.com", "yahoo.com",
        "icloud.com", "me.com", "mac.com", "aol.com", "proton.me", "protonmail.com", "gmx.com", "gmx.de",
        "mail.com", "yandex.com", "zoho.com", "fastmail.com", "hey.com",
    };

    // === Mex ==========================================================================

    private static List<string> ruleAIIssues = new();

    // Kept across renders: the text box is rebuilt and lost when the page redraws.
    private static string ruleAIRequest = "";

    // === Rules ========================================================================

    private static readonly string[] RuleExamples =
    {
        "Move receipts to a Receipts folder",
        "Star emails from my boss and always notify me",
        "Mark newsletters as read and label them Reading",
        "Forward invoices with a PDF to my accountant",
        "Don't notify me about promotions",
    };

    /// <summary>
    /// Pairs an Update callback with per-rule text blocks keyed by Guid, so code holding it can
    /// change shown text without rebuilding the page.
    /// </summary>
    private sealed class RuleLive
    {
        public Action Update { get; set; }
        /// <summary>
        /// Created with the object and get-only: the dictionary itself cannot be replaced, only its
        /// entries can be added or changed.
        /// </summary>
        public Dictionary<Guid, (TextBlock When, TextBlock Title)> Rows { get; } = new();
    }

    // === Apps =========================================================================

    private static readonly Dictionary<AIProvider, string> AppStatus = new();

    /// <summary>A text box that keeps its text in <c>AppSettings</c> under <paramref name="key"/>.</summary>
    internal static TextBox AISettingBox(string key, string placeholder, double width = 260)
    {
        // A missing key gives null from GetString, which becomes an empty box rather than an
        // error.
        var box = new TextBox
        {
            Text = AppSettings.GetString(key) ?? "", PlaceholderText = placeholder,
            Width = width, FontSize = 13, IsSpellCheckEnabled = false,
        };
        // Runs on every keystroke: it saves the text, then notifies AI settings listeners.
        // SettingBox below saves the same way but notifies no one.
        box.TextChanged += (_, _) =>
        {
            AppSettings.SetString(key, box.Text);
            AISettings.NotifyChanged();
        };
        return box;
    }
    /// <summary>
    /// Stores first and notifies second, so listeners read the new value.
    /// </summary>
    internal static void SetAskAISetting(string key, bool on) { AppSettings.Set(key, on); AskAISettings.NotifyChanged(); }

    /// <summary>
    /// True gives the separate-window wording, false the inline-box wording with its expand button.
    /// </summary>
    internal static string ReplyWindowDetail(bool window) => window
        ? "Reply and Reply All open a window of their own, with room to write."
        : "Reply and Reply All open the box under the email. Its expand button moves a reply to a window of its own.";
    // === Assistant ====================================================================

    internal static TextBox SettingBox(string key, string placeholder, double width = 260)
    {
        var box = new TextBox
        {
            Text = AppSettings.GetString(key) ?? "", PlaceholderText = placeholder,
            Width = width, FontSize = 13, IsSpellCheckEnabled = false,
        };
        // Saves on every change with no notification, unlike AISettingBox.
        box.TextChanged += (_, _) => AppSettings.SetString(key, box.Text);
        return box;
    }

    // === Appearance ===================================================================

    internal static StackPanel LabeledField(string title, FrameworkElement content) => new()
    {
        Spacing = 6,
        Children = { Ui.Text(title, 12, FontWeights.SemiBold, Ui.Secondary), content },
    };
    // === General ======================================================================

    internal static FrameworkElement TitledBlock(string title, FrameworkElement content) => new StackPanel
    {
        Spacing = 8,
        Children = { Ui.Text(title, 13, FontWeights.SemiBold, Ui.Secondary), content },
    };

    /// <summary>
    /// ToList copies the arrays into new lists, so later changes to the caller's arrays do not
    /// reach the rule.
    /// </summary>
    internal static MailRule MakeRule(string name, RuleMatch match, RuleCondition[] conditions, RuleAction[] actions) => new()
    {
        Name = name, Match = match,
        Conditions = conditions.ToList(), Actions = actions.ToList(),
    };

    /// <summary>Side by side with the host taking what is left, so the thing you write is not squeezed.</summary>
    internal static Grid HostAndPort(FrameworkElement host, FrameworkElement port)
    {
        // Column 0 is star-sized and takes all remaining width, while column 1 is sized to the
        // port field's own width.
        var row = new Grid { ColumnSpacing = 8 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The host stays in column 0, Grid's default. The port is moved to column 1 before it is
        // added.
        row.Children.Add(host);
        Grid.SetColumn(port, 1);
        row.Children.Add(port);
        return row;
    }

    /// <summary>
    /// Tests only the Down flag for the calling thread. A key that is locked, like Caps Lock
    /// toggled on, but not held gives false.
    /// </summary>
    internal static bool IsKeyDown(Windows.System.VirtualKey key)
        => Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(key).HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);

    // === Sections =====================================================================

    private sealed partial record RuleStarter(string Title, string? Blank, RuleActionKind? Icon, Func<MailRule> Make);
}

using System.Linq;
using System.Text.RegularExpressions;
using Obdevel.Onboarding;
using Obdevel.Platform;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using AlignmentAlias = Microsoft.UI.Xaml.HorizontalAlignment;
namespace Obdevel.Settings;

/// <summary>The settings window's dialogs: labels, rules and account sign-in.</summary>
internal static partial class SettingsPages
{
    /// <summary>How much a Quick Rule (“Always…” / “Always move from…”) covers.</summary>
    private enum QuickScope { Sender, Domain, Subject }

    /// <summary>The dialog that creates or renames a label.</summary>
    public static async Task ShowLabelEditorAsync(
        MailLabel? label, XamlRoot? root, Action? onSave, Action<MailLabel>? onCreate)
    {
        if (root is null) return;

        var store = MailLabels.Shared;
        // A new label starts on a colour no other label uses. An existing label keeps its own.
        var color = label?.ColorIndex ?? store.UnusedColor();

        var body = new StackPanel { Spacing = 18, Width = 356 };
        var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        // The swatch and the title both sit in the vertical middle of the header row.
        var tagHost = new ContentControl { IsTabStop = false, VerticalAlignment = VerticalAlignment.Center };
        head.Children.Add(tagHost);
        var title = Ui.Text(label == null ? "New Label" : "Edit Label", 17, FontWeights.Bold);
        title.VerticalAlignment = VerticalAlignment.Center;
        head.Children.Add(title);
        body.Children.Add(head);

        var name = new TextBox
        {
            PlaceholderText = "e.g. Work, Travel, Clients",
            Text = label?.Name ?? "",
            FontSize = 14
        };
        body.Children.Add(Labelled("Name", name, 6));

        var swatches = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        body.Children.Add(Labelled("Colour", swatches, top: 8));

        // Two sample chips — the colour and the initials as the sidebar and
        // message rows show them — so the colour is judged where it'll actually be seen.
        var preview = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        body.Children.Add(preview);

        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Content = body,
            PrimaryButtonText = label == null ? "Create Label" : "Save",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            RequestedTheme = Look.ElementTheme
        };

        bool Valid() => name.Text.Trim().Length > 0;
        // An empty name shows "New" in the tag. Initials of up to two characters get size 10, and
        // longer ones drop to 9 so they fit the 28-pixel circle.
        void SyncTag() => tagHost.Content = new Grid
        {
            Width = 28,
            Height = 28,
            VerticalAlignment = VerticalAlignment.Stretch,
            Children =
            {
                new Ellipse { Fill = new SolidColorBrush(Look.SwatchFill(color)) },
                Ui.Text(name.Text.Trim().Length == 0 ? "New"
                            : MailLabels.Shorten(name.Text.Trim()).ToUpperInvariant(),
                        MailLabels.Shorten(name.Text.Trim()).Length <= 2 ? 10 : 9, FontWeights.Bold,
                        Look.SwatchForeground(color), AlignmentAlias.Center)
            }
        };
        void SyncUi()
        {
            SyncTag();
            // Picking a swatch rebuilds the whole editor, so the tag, the swatch selection and
            // both sample chips all show the new colour.
            Rebuild(swatches, color, c => { color = c; SyncUi(); });
            preview.Children.Clear();
            preview.Children.Add(Sample("Cowlumbus", "Work and play", color));
            preview.Children.Add(Sample("Obdevel", "Leaflets", color, unread: true));
        }
        // Every keystroke rebuilds the tag, swatches and samples, so the initials in the tag
        // follow the name as it's typed.
        name.TextChanged += (_, _) => SyncUi();
        SyncUi();
        dialog.Opened += (_, _) => name.Focus(FocusState.Programmatic);

        // Saves only when the primary button was pressed and the name has a non-blank character. A
        // blank name just closes the dialog without a message.
        if (await dialog.ShowAsync() is not ContentDialogResult.Primary || !Valid()) return;
        if (label != null)
        {
            // The untrimmed text is passed to the store, even though Valid() and the tag preview
            // both trim it.
            store.Update(label.Key, name.Text, color);
            onSave?.Invoke();
        }
        else onCreate?.Invoke(store.Create(name.Text, color));
    }

    /// <summary>The Rule Builder's writing dialog; closing it stops a writing pass that
    /// is still running.</summary>
    public static async Task ShowRuleWritingAsync(SettingsWindow window)
    {
        var root = window.PageRoot;
        if (root is null) return;
        var dialog = new ContentDialog
        {
            XamlRoot = root,
            RequestedTheme = Look.ElementTheme
        };
        var body = new StackPanel { Spacing = RulePanelRadius, Width = 500 };
        dialog.Content = new ScrollViewer { Content = body, MaxHeight = 620, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        var description = "";
        var written = new List<WrittenRule>();
        string? note = null;
        string? error = null;
        var writing = false;
        CancellationTokenSource? cancel = null;
        var context = RuleWritingContext.Current();

        void Build()
        {
            body.Children.Clear();
            body.Children.Add(Ui.Text("Obdevel is writing this rule", 17, FontWeights.Bold));
            if (note != null) body.Children.Add(Ui.Caption(note, Look.Muted, 13));
            if (error != null) body.Children.Add(Ui.Caption(error, Look.Muted, 13));
            dialog.CloseButtonText = writing ? "Cancel" : "Done";
        }

        Build();
        await dialog.ShowAsync();
        // Closing the dialog by any button cancels a writing pass that is still in flight. When
        // nothing has started, cancel is null and nothing happens.
        cancel?.Cancel();
    }

    /// <summary>The dialog listing the mail rules, rebuilt whenever the rules change; the
    /// settings window refreshes once it closes.</summary>
    public static async Task ShowRuleListAsync(SettingsWindow window)
    {
        var root = window.PageRoot;
        if (root is null) return;

        var expanded = new HashSet<Guid>();
        var dialog = new ContentDialog
        {
            XamlRoot = root,
            RequestedTheme = Look.ElementTheme
        };
        var body = new StackPanel { Spacing = 14, Width = 480 };
        dialog.Content = body;

        void Build()
        {
            body.Children.Clear();
            body.Children.Add(Ui.Text("Rules", 17, FontWeights.Bold));
            dialog.CloseButtonText = "Done";
        }
        void OnRulesChanged(object? sender, EventArgs e) => Build();

        // Subscribed only while the dialog is open. Removing the handler after ShowAsync returns
        // keeps the shared store from holding this closed dialog.
        MailRules.Shared.Changed += OnRulesChanged;
        Build();
        await dialog.ShowAsync();
        MailRules.Shared.Changed -= OnRulesChanged;
        // Refreshes after the handler is removed, so changes made in the dialog reach the settings
        // page.
        window.Refresh();
    }

    /// <summary>
    /// The one-liner: create a rule scoped to one message — its sender, the
    /// sender's company domain, or its exact subject — so the next mail from there
    /// doesn't have to be dealt with by hand. Opens with sensible defaults (the sender,
    /// applied to the existing mail right away) and a “More Options” button that hands
    /// off to the full editor with the same settings pre-filled.
    /// </summary>
    public static async Task ShowQuickRuleAsync(MessageSummary message, XamlRoot? root)
    {
        if (root is null) return;

        var fromName = message.From.Name?.Trim() ?? "";
        var fromEmail = message.From.Email;
        // Every message in the inbox today, paired with the fields a rule is matched against.
        var inbox = RuleEngine.InboxMessages(new MailRule())
            .Select(m => (m, RuleMessage.Of(m, null, null, false))).ToList();

        // Shows "Name (address)" when the sender has a display name, and the bare address when
        // not.
        var senderName = fromName.Length == 0 ? fromEmail : fromName + " (" + fromEmail + ")";
        var domain = CompanyDomain(fromEmail);

        // A leading Re:/Fwd:/Aw:/Wg: (and its follow-ups) is noise when matching a
        // conversation's messages — they're the same conversation.
        var subject = message.Subject.Trim();
        // Strips leading reply and forward prefixes one at a time, so stacked ones like "Re: Fwd:
        // Aw:" all go. The match is case-insensitive and eats any spaces around the colon. A
        // subject that is only a prefix ends up empty.
        while (Regex.Match(subject, @"^(?i)(re|fwd?|aw|wg)\s*:\s*") is { Success: true } p)
            subject = subject[p.Length..];

        var accounts = AccountStore.Shared.Accounts
            .OrderBy(a => AccountStore.ProviderOrder(AccountStore.KindOf(a))).ToList();
        // Folders that stand for an action rather than a place to file mail.
        static bool Swipes(string? key) => key == "Archive" || key == "Exchange.Delete";

        QuickScope scope = QuickScope.Sender;
        bool moves = false, labels = false, stars = false, marksRead = false, mutes = false, appliesNow = true;
        Guid? folderAccount = null;
        string? folderPath = null, labelKey = null;

        var body = new StackPanel { Spacing = 18, Width = 456 };
        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Content = new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 560 },
            PrimaryButtonText = "Create Rule",
            SecondaryButtonText = "More Options",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            RequestedTheme = ElementTheme.Dark
        };
        void Build()
        {
            body.Children.Clear();
            body.Children.Add(Ui.Text(scope switch
            {
                QuickScope.Sender => "Always act when mail is from",
                QuickScope.Domain => "Always act when domain: " + domain,
                _ => "Always act when subject is:"
            }, 17, FontWeights.Bold));
            body.Children.Add(Ui.Caption(scope switch
            {
                QuickScope.Sender => $"“{senderName}” — rain or shine, every mail landing from this sender gets dealt with. You can widen this to the whole company below.",
                QuickScope.Domain => $"Every mail landing from anyone at {domain} — newsletters, receipts and all — gets dealt with.",
                _ => "Every mail with exactly this subject, whoever it's from, gets dealt with."
            }));

            body.Children.Add(Ui.ChoiceRow(scope == QuickScope.Sender, "Only the sender",
                () => { scope = QuickScope.Sender; Build(); },
                "Only this address."));

            body.Children.Add(Ui.ChoiceRow(scope == QuickScope.Domain, "The whole company",
                () => { scope = QuickScope.Domain; Build(); },
                $"Anyone @{domain} — every mail landing from this sender's company."));

            body.Children.Add(Ui.ChoiceRow(scope == QuickScope.Subject, "This exact subject",
                () => { scope = QuickScope.Subject; Build(); },
                $"Only subjects where the title is an EXACT match, so “{subject}” will work, but “{subject} (once more)” won't.\n" +
                "Top tip: Use Settings' advanced Rule Builder to specify a subject with flexible matching (wildcards and exclusion)."));

            // What the rule does. When an option is switched off, its picked folder or
            // label is kept, so what you picked reappears when it is switched on again.
            body.Children.Add(new Border { Height = 1, Background = Look.Hairline, Margin = new Thickness(0, 2, 0, 2) });
            body.Children.Add(Ui.Text("And do this", 14, FontWeights.SemiBold));

            body.Children.Add(Ui.ChoiceRow(moves, "Move it", () => { moves = !moves; Build(); }));
            if (moves)
            {
                var options = new List<(string Label, bool Selected, Action Choose)>();
                foreach (var a in accounts)
                {
                    // iCloud folders are filtered by their Key. Restricted, inbox and swipe-action
                    // folders are left out, since moving mail there isn't a filing choice.
                    if (AccountStore.KindOf(a) == AccountKind.Apple)
                    {
                        var iCloud = ICloudMail.InfoFor(a);
                        foreach (var folder in iCloud.Folders)
                        {
                            if (RuleAction.IsRestricted(folder.Key) || ICloudMail.IsInbox(folder.Key) || Swipes(folder.Key))
                                continue;
                            var row = folder;
                            // The picked folder is identified by Path for iCloud, by Key for
                            // Exchange and by Id for other accounts. Actions() stores it as given.
                            options.Add((row.Path + " — " + a.Email, folderAccount == a.Id && folderPath == row.Path,
                                () => { folderAccount = a.Id; folderPath = row.Path; }));
                        }
                        // The continue statements keep iCloud and Exchange accounts from also
                        // being listed through the generic a.Folders loop.
                        continue;
                    }
                    else if (AccountStore.KindOf(a) == AccountKind.Exchange)
                    {
                        foreach (var folder in Outlook.FoldersOf(a))
                        {
                            if (ExchangeFolder.IsSkipped(folder)) continue;
                            var row = folder;
                            options.Add((row.Description + " — " + a.Email, folderAccount == a.Id && folderPath == row.Key,
                                () => { folderAccount = a.Id; folderPath = row.Key; }));
                        }
                        continue;
                    }
                    foreach (var folder in a.Folders)
                    {
                        if (RuleAction.IsRestricted(folder.Id) || ICloudMail.IsInbox(folder.Id) || Swipes(folder.Id))
                            continue;
                        var row = folder;
                        options.Add((row.Title + " — " + a.Email, folderAccount == a.Id && folderPath == row.Id,
                            () => { folderAccount = a.Id; folderPath = row.Id; }));
                    }
                }
                // With no eligible folder, a single "No folders available" row is shown instead,
                // and choosing it does nothing.
                body.Children.Add(Ui.ChoiceRows(
                    options.Count == 0 ? [("No folders available", false, () => { })] : [.. options],
                    leftInset: 28));
            }

            body.Children.Add(Ui.ChoiceRow(labels, "Label it", () => { labels = !labels; Build(); }));
            if (labels)
            {
                var options = new List<(string Label, bool Selected, Action Choose)>();
                foreach (var l in MailLabels.Shared.Labels)
                    options.Add((l.Name, labelKey == l.Key, () => labelKey = l.Key));
                body.Children.Add(Ui.ChoiceRows(
                    options.Count == 0 ? [("No labels available", false, () => { })] : [.. options],
                    leftInset: 28));
            }

            body.Children.Add(Ui.ChoiceRow(stars, "Pin it", () => { stars = !stars; Build(); }));
            body.Children.Add(Ui.ChoiceRow(marksRead, "Mark as read", () => { marksRead = !marksRead; Build(); }));
            body.Children.Add(Ui.ChoiceRow(mutes, "Mute it", () => { mutes = !mutes; Build(); }));

            body.Children.Add(new Border { Height = 1, Background = Look.Hairline, Margin = new Thickness(0, 2, 0, 2) });
            body.Children.Add(Ui.Text("Also apply to the mail already in your inbox", 14, FontWeights.SemiBold));
            body.Children.Add(Ui.ChoiceRow(appliesNow, "Yes, apply it to existing mail", () => { appliesNow = true; Build(); },
                "Every matching mail already in your Inbox gets treated the same way right away, not just new messages."));
            body.Children.Add(Ui.ChoiceRow(!appliesNow, "No, only apply it to new mail", () => { appliesNow = false; Build(); }));
        }

        // The rule this dialog currently builds.
        MailRule BuildRule()
        {
            var expression = scope == QuickScope.Sender
                ? $"str-equals(@FromEmail, %{fromEmail})"
                : scope == QuickScope.Domain
                    ? $"ends-with(@FromEmail, %{"@" + domain})"
                    : $"str-equals(@Subject, %{subject})";
            return new MailRule()
            {
                Description = scope == QuickScope.Sender ? "Mail from " + fromEmail
                    : scope == QuickScope.Domain ? "Mail from anyone at " + domain
                    : "Mail titled “" + subject + "”",
                MatchExpression = expression,
                Actions = Actions()
            };
        }

        // The actions that are switched on, in the order the dialog lists them.
        List<RuleAction> Actions()
        {
            var actions = new List<RuleAction>();
            // Move is only added once both an account and a folder are chosen. Switching "Move it"
            // on without picking one adds no action.
            if (moves && folderAccount != null && folderPath != null)
                actions.Add(new RuleAction { Mode = RuleAction.MoveToFolder, Account = folderAccount, Folder = folderPath });
            // A switched-on label with no label picked contributes nothing.
            if (labels && labelKey != null)
                actions.Add(new RuleAction { Mode = RuleAction.ApplyLabel, Folder = labelKey });
            if (stars) actions.Add(new RuleAction { Mode = RuleAction.Star });
            if (marksRead) actions.Add(new RuleAction { Mode = RuleAction.MarkRead });
            if (mutes) actions.Add(new RuleAction { Mode = RuleAction.Mute });
            return actions;
        }

        // The inbox messages the current rule fits.
        List<MessageSummary> Matching()
        {
            var rule = BuildRule();
            return inbox.Where(x => RuleEngine.Matches(rule, x.Item2)).Select(x => x.Item1).ToList();
        }

        Build();
        var result = await dialog.ShowAsync();
        if (result == ContentDialogResult.Primary)
        {
            var rule = BuildRule();
            // If IsUsable rejects the rule, the dialog closes with nothing saved and no message
            // shown.
            if (!rule.IsUsable) return;
            // Matching is computed before the rule is added. It only decides between applying at
            // once and showing the banner, so an empty match set never runs the engine.
            var matching = Matching();
            var added = MailRules.Shared.Add(rule);
            // Existing mail is only touched when the user asked for it and at least one inbox
            // message fits. Otherwise the rule is only announced.
            if (appliesNow && matching.Count > 0)
                await RuleEngine.ApplyRule(added);
            else
                App.ShowBanner("Rule “" + added.Title + "” created", null, 0, "Undo");
        }
        else if (result == ContentDialogResult.Secondary)
        {
            var rule = BuildRule();
            var actions = Actions();
            // The full editor gets at least one action, a default RuleAction, so it opens with an
            // action row. The Quick Rule path instead refuses a rule that IsUsable rejects.
            rule.Actions = actions.Count != 0 ? actions : [new RuleAction()];
            var rules = MailRules.Shared;
            // RequestedId tells the Rules page which freshly added rule to open once the window
            // shows that section.
            rules.RequestedId = rules.Add(rule).Id;
            SettingsWindow.Show(SettingsSection.Rules);
        }
    }

    /// <summary>Sign in again for one account whose session needs attention.</summary>
    private static async Task ReconnectAsync(MailAccount account, SettingsWindow window)
    {
        var store = AccountStore.Shared;
        // Waits for the sign-in attempt to finish before building the result dialog.
        var healthy = await store.SignInAgain(account);

        var result = new ContentDialog
        {
            Title = healthy ? "Signed in again" : "Couldn't sign in",
            Content = healthy
                ? account.Email + " is signed in again."
                : (store.ErrorMessage ?? "Google didn't sign you in. Try again."),
            CloseButtonText = "OK",
            XamlRoot = window.Content.XamlRoot,
            RequestedTheme = Look.ElementTheme
        };
        // Clears the store error before the dialog is shown. The message is already copied into
        // the dialog, so the next sign-in starts without a stale error.
        store.ClearError();
        await result.ShowAsync();
        // Refreshes after OK, so the account page reflects the new session state.
        window.Refresh();
    }
}

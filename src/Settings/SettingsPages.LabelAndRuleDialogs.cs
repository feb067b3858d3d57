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
                new Ellipse { Fill = new SolidColorBrush(LabelColors.Of(color) ?? LabelColors.All[^1].Color) },
                Ui.Text(name.Text.Trim().Length == 0 ? "New"
                            : MailLabels.Shorten(name.Text.Trim()).ToUpperInvariant(),
                        MailLabels.Shorten(name.Text.Trim()).Length <= 2 ? 10 : 9, FontWeights.Bold,
                        Ui.OnColor(), AlignmentAlias.Center)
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
            if (note != null) body.Children.Add(Ui.Caption(note, Ui.Secondary, 13));
            if (error != null) body.Children.Add(Ui.Caption(error, Ui.Secondary, 13));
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

        var q = new QuickRule { message = message, fromName = message.From.Name?.Trim() ?? "", fromEmail = message.From.Email, appliesNow = true };
        // Every message in the inbox today, paired with the fields a rule is matched against.
        q.inbox = RuleEngine.InboxMessages(new MailRule())
            .Select(m => (m, RuleMessage.Of(m, null, null, false))).ToList();

        // Shows "Name (address)" when the sender has a display name, and the bare address when
        // not.
        q.senderName = q.fromName.Length == 0 ? q.fromEmail : q.fromName + " (" + q.fromEmail + ")";
        var domain = CompanyDomain(q.fromEmail);
        // The rule matches the end of the address, at sign included.
        q.domain = "@" + domain;

        // A leading Re:/Fwd:/Aw:/Wg: (and its follow-ups) is noise when matching a
        // conversation's messages — they're the same conversation.
        var subject = message.Subject.Trim();
        // Strips leading reply and forward prefixes one at a time, so stacked ones like "Re: Fwd:
        // Aw:" all go. The match is case-insensitive and eats any spaces around the colon. A
        // subject that is only a prefix ends up empty.
        while (Regex.Match(subject, @"^(?i)(re|fwd?|aw|wg)\s*:\s*") is { Success: true } p)
            subject = subject[p.Length..];
        q.subject = subject;

        q.accounts = AccountStore.Shared.Accounts.OrderBy(q.AccountOrder).ToList();
        // Folders that stand for an action rather than a place to file mail.
        static bool Swipes(string? key) => key == "Archive" || key == "Exchange.Delete";

        var body = q.body = new StackPanel { Spacing = 18, Width = 456 };
        var dialog = q.dialog = new ContentDialog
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
            body.Children.Add(Ui.Text(q.scope switch
            {
                QuickScope.Sender => "Always act when mail is from",
                QuickScope.Domain => "Always act when domain: " + domain,
                _ => "Always act when subject is:"
            }, 17, FontWeights.Bold));
            body.Children.Add(Ui.Caption(q.scope switch
            {
                QuickScope.Sender => $"“{q.senderName}” — rain or shine, every mail landing from this sender gets dealt with. You can widen this to the whole company below.",
                QuickScope.Domain => $"Every mail landing from anyone at {domain} — newsletters, receipts and all — gets dealt with.",
                _ => "Every mail with exactly this subject, whoever it's from, gets dealt with."
            }));

            body.Children.Add(Ui.ChoiceRow(q.scope == QuickScope.Sender, "Only the sender",
                () => { q.scope = QuickScope.Sender; Build(); },
                "Only this address."));

            body.Children.Add(Ui.ChoiceRow(q.scope == QuickScope.Domain, "The whole company",
                () => { q.scope = QuickScope.Domain; Build(); },
                $"Anyone @{domain} — every mail landing from this sender's company."));

            body.Children.Add(Ui.ChoiceRow(q.scope == QuickScope.Subject, "This exact subject",
                () => { q.scope = QuickScope.Subject; Build(); },
                $"Only subjects where the title is an EXACT match, so “{subject}” will work, but “{subject} (once more)” won't.\n" +
                "Top tip: Use Settings' advanced Rule Builder to specify a subject with flexible matching (wildcards and exclusion)."));

            // What the rule does. When an option is switched off, its picked folder or
            // label is kept, so what you picked reappears when it is switched on again.
            body.Children.Add(new Border { Height = 1, Background = Ui.Brush(Look.Separator), Margin = new Thickness(0, 2, 0, 2) });
            body.Children.Add(Ui.Text("And do this", 14, FontWeights.SemiBold));

            body.Children.Add(Ui.ChoiceRow(q.moves, "Move it", () => { q.moves = !q.moves; Build(); }));
            if (q.moves)
            {
                var options = new List<(string Label, bool Selected, Action Choose)>();
                foreach (var a in q.accounts)
                    // Inbox, All Mail, unselectable and swipe-action folders are left out, since
                    // moving mail there isn't a filing choice.
                    foreach (var row in MailboxStore.Shared.Mailboxes(a.Id).Where(m =>
                        m.IsSelectable && m.Role != MailboxRole.Inbox && m.Role != MailboxRole.All && !Swipes(m.Path)))
                        options.Add((row.Title + " — " + a.Email, q.folderAccount == a.Id && q.folderPath == row.Path,
                            () => { q.folderAccount = a.Id; q.folderPath = row.Path; }));
                // With no eligible folder, a single "No folders available" row is shown instead,
                // and choosing it does nothing.
                body.Children.Add(Ui.ChoiceRows(
                    options.Count == 0 ? [("No folders available", false, () => { })] : [.. options],
                    leftInset: 28));
            }

            body.Children.Add(Ui.ChoiceRow(q.labels, "Label it", () => { q.labels = !q.labels; Build(); }));
            if (q.labels)
            {
                var options = new List<(string Label, bool Selected, Action Choose)>();
                foreach (var l in MailLabels.Shared.All)
                    options.Add((l.Name, q.labelKey == l.Key, () => q.labelKey = l.Key));
                body.Children.Add(Ui.ChoiceRows(
                    options.Count == 0 ? [("No labels available", false, () => { })] : [.. options],
                    leftInset: 28));
            }

            body.Children.Add(Ui.ChoiceRow(q.stars, "Pin it", () => { q.stars = !q.stars; Build(); }));
            body.Children.Add(Ui.ChoiceRow(q.marksRead, "Mark as read", () => { q.marksRead = !q.marksRead; Build(); }));
            body.Children.Add(Ui.ChoiceRow(q.mutes, "Mute it", () => { q.mutes = !q.mutes; Build(); }));

            body.Children.Add(new Border { Height = 1, Background = Ui.Brush(Look.Separator), Margin = new Thickness(0, 2, 0, 2) });
            body.Children.Add(Ui.Text("Also apply to the mail already in your inbox", 14, FontWeights.SemiBold));
            body.Children.Add(Ui.ChoiceRow(q.appliesNow, "Yes, apply it to existing mail", () => { q.appliesNow = true; Build(); },
                "Every matching mail already in your Inbox gets treated the same way right away, not just new messages."));
            body.Children.Add(Ui.ChoiceRow(!q.appliesNow, "No, only apply it to new mail", () => { q.appliesNow = false; Build(); }));
        }

        Build();
        var result = await dialog.ShowAsync();
        if (result == ContentDialogResult.Primary)
        {
            var rule = q.Rule();
            // If IsUsable rejects the rule, the dialog closes with nothing saved and no message
            // shown.
            if (!rule.IsUsable) return;
            // Matching is computed before the rule is added. It only decides between applying at
            // once and showing the banner, so an empty match set never runs the engine.
            var matching = q.Matching();
            var added = MailRules.Shared.Add(rule);
            // Existing mail is only touched when the user asked for it and at least one inbox
            // message fits. Otherwise the rule is only announced.
            if (q.appliesNow && matching.Count > 0)
                await RuleEngine.ApplyRule(added);
            else
                Obdevel.App.ShowBanner("Rule “" + added.Title + "” created", null, 0, "Undo");
        }
        else if (result == ContentDialogResult.Secondary)
        {
            var rule = q.Rule();
            var actions = q.Actions();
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

    /// <summary>The part of an address after its at sign: the sender's company.</summary>
    static string CompanyDomain(string email) => email[(email.LastIndexOf('@') + 1)..];

    /// <summary>Refills the colour row: one dot per label colour, the picked one ringed.</summary>
    static void Rebuild(StackPanel swatches, int picked, Action<int> pick)
    {
        swatches.Children.Clear();
        for (var i = 0; i < LabelColors.All.Length; i++)
        {
            var index = i;
            swatches.Children.Add(Dot(LabelColors.All[i].Color, i == picked, LabelColors.All[i].Name, 20, () => pick(index)));
        }
    }

    /// <summary>A sample message row as the list shows a labelled one: the label's colour, the
    /// sender (bold while unread) and the subject.</summary>
    static FrameworkElement Sample(string sender, string subject, int color, bool unread = false) => new Border
    {
        CornerRadius = new CornerRadius(8),
        Padding = new Thickness(10, 6, 10, 6),
        Background = Ui.Brush(Ui.White(0.05)),
        Child = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Children =
            {
                new Ellipse { Width = 8, Height = 8, VerticalAlignment = VerticalAlignment.Center, Fill = Ui.Brush(LabelColors.Of(color) ?? LabelColors.All[^1].Color) },
                Ui.Text(sender, 12, unread ? FontWeights.Bold : FontWeights.SemiBold),
                Ui.Text(subject, 12, color: Ui.Secondary)
            }
        }
    };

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

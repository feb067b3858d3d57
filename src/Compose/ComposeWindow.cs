/*
 * Fills the compose window from existing mail (a forward, a saved draft, an outbox item or a
 * mailto link) and draws the From picker, the field rows and the Cc/Bcc reveal pills. The
 * preparers write shared window state: fromAccountId, the to/cc/bcc fields, subject, editor text,
 * quoteText/quoteHtml, attachments and threading ids. Each preparer ends by calling ShowQuote,
 * which only renders what quoteHtml holds at that moment. Static helpers pick reply recipients and
 * turn a parsed message into quotable plain text or reduced HTML. The Cc/Bcc rows and the reveal
 * pills stay in step through DrawRevealButtons.
 */
using System.Globalization;
using System.Net;
using System.Text;
using Obdevel.Onboarding;
using Obdevel.Platform;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Obdevel.Platform.AI;
using Windows.UI;
using UI = Obdevel.Onboarding.Ui;

namespace Obdevel.Compose;

/// <summary>Compose window: From row, recipient fields, body, quote.</summary>
internal sealed partial class ComposeWindow : Window
{
    async Task PrepareForward(MessageSummary message)
    {
        // Forward goes out from the folder's own account, with the original's attachments and an
        // attribution header.
        fromAccountId = message.AccountId;
        // The deconstructed local is named attachments and hides the field, which is why the loop
        // below adds through this.attachments.
        var (mime, attachments) = await Original(message);
        replyContext = ComposeWindow.ContextOf(message, mime, forwarding: true);
        subject.Text = ComposeWindow.Prefixed("Fwd:", message.Subject);
        var header = ForwardHeader(message, mime);
        // The plain quote is the header lines, a blank line, then the original's text with
        // invisible characters and excess blank lines removed by Readable.
        quoteText = string.Join("\n", header) + "\n\n" + Readable(TextOf(mime));
        // Header lines are HTML-encoded one by one, so an address written as Name <a@b> shows as
        // text rather than a tag. BodyHtml already returns markup and is left unencoded.
        // PrepareDraft later finds the quote again by this div's class.
        quoteHtml = "<div class=\"obdevel-quote\">" + string.Join("<br>", header.Select(WebUtility.HtmlEncode))
                    + "<br><br>" + BodyHtml(mime) + "</div>";
        // Inline parts are skipped; only the original's standalone attachments are carried over,
        // with their name, type and data.
        foreach (var attachment in mime.Attachments.Where(a => !a.IsInline))
            this.attachments.Add(new OutgoingAttachment(attachment.Filename, attachment.MimeType, attachment.Data));
        ShowQuote();
    }

    async Task PrepareDraft(MessageSummary message)
    {
        fromAccountId = message.AccountId;
        var (mime, attachments) = await Original(message);
        to.Add(MimeMessage.Addresses(mime.Header("To")));
        cc.Add(MimeMessage.Addresses(mime.Header("Cc")));
        bcc.Add(MimeMessage.Addresses(mime.Header("Bcc")));
        ccRow.Visibility = cc.Addresses.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        bccRow.Visibility = bcc.Addresses.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        subject.Text = mime.Header("Subject") ?? "";
        // A draft saved with a quoted section gets its quote back as a quote, split off at the
        // marker. Drafts saved without the marker keep their whole body where they put it.
        var draftBody = (mime.Plain ?? "").Replace("\r\n", "\n");
        // The header holds a character offset into the body after CRLF has become LF. An
        // unparsable, negative or too-large value leaves the whole body in the editor and the
        // quote fields untouched. Example: body "Hi\n\nOn Mon, A wrote:\n> x" with offset 4 gives
        // the quote "On Mon, A wrote:\n> x" and the body "Hi".
        if (int.TryParse(mime.Header("X-Obdevel-Quote-Start"), out var quoteStart)
            && quoteStart >= 0 && quoteStart <= draftBody.Length)
        {
            // The gap before the marker belongs to neither side.
            quoteText = draftBody[quoteStart..].TrimStart('\n');
            // This must come after the quote is sliced, because both slices are taken from the
            // untrimmed body.
            draftBody = draftBody[..quoteStart].TrimEnd('\n');
            if (mime.Html is { } draftHtml)
            {
                // If the saved HTML lacks the quote div, quoteHtml keeps its earlier value even
                // though the plain quote was split off.
                var divStart = draftHtml.IndexOf("<div class=\"obdevel-quote\">", StringComparison.Ordinal);
                if (divStart >= 0)
                {
                    // Everything from the div to the end but the closing tags.
                    var tail = draftHtml.LastIndexOf("</body>", StringComparison.OrdinalIgnoreCase);
                    // When no </body> follows the div, the slice runs to the end of the string.
                    quoteHtml = draftHtml[divStart..(tail > divStart ? tail : draftHtml.Length)];
                }
            }
        }
        // The rich edit box separates paragraphs with CR, so each LF becomes CR.
        editor.Document.SetText(TextSetOptions.None, draftBody.Replace('\n', '\r'));
        inReplyTo = mime.Header("In-Reply-To")?.Trim();
        references = ComposeWindow.ReferencesOf(mime);
        // Falls back to the id the window already holds when the summary carries none.
        messageId = message.MessageId ?? messageId;
        hasSavedDraft = true;
        foreach (var attachment in mime.Attachments.Where(a => !a.IsInline))
            this.attachments.Add(new OutgoingAttachment(attachment.Filename, attachment.MimeType, attachment.Data));
        ShowQuote();
    }

    /// <summary>The recipients a reply goes to: the Reply-To addresses or the sender, and for
    /// reply-all the other recipients as well, never one of our own addresses.</summary>
    internal static (List<MailAddress> To, List<MailAddress> Cc) ReplyRecipients(
        MessageSummary message, MimeMessage mime, MailAccount account, bool all)
    {
        // Every configured account's address counts as ours, not just the replying account's,
        // compared without regard to case.
        var mine = new HashSet<string>(AccountStore.Shared.Accounts.Select(a => a.Email),
                                       StringComparer.OrdinalIgnoreCase);
        // His own address: the sender, when the message sits in the account's own Sent folder.
        var sentPath = MailboxStore.Shared.Mailboxes(account.Id)
            .FirstOrDefault(m => m.Role == MailboxRole.Sent)?.Path;
        // A message in the account's Sent mailbox was sent by us, so its From address counts as
        // ours even if no account lists it.
        var ownSender = sentPath != null && message.MailboxPath == sentPath ? message.From.Email : null;
        bool isMine(MailAddress a) => mine.Contains(a.Email) || string.Equals(a.Email, ownSender, StringComparison.OrdinalIgnoreCase);
        var replyTo = MimeMessage.Addresses(mime.Header("Reply-To")).Where(a => !isMine(a)).ToList();
        var to = MimeMessage.Addresses(mime.Header("To"));
        var cc = MimeMessage.Addresses(mime.Header("Cc"));

        List<MailAddress> sender, others;
        // Replying to our own message goes to its original To recipients. If all of them are ours,
        // it falls back to the whole To list, or to the From address when To is empty.
        if (isMine(message.From) && replyTo.Count == 0)
        {
            // Our own message: reply to whom it was addressed to.
            sender = to.Where(a => !isMine(a)).ToList();
            others = all ? cc.Where(a => !isMine(a)).ToList() : [];
            if (sender.Count == 0) sender = to.Count > 0 ? to : [message.From];
        }
        else
        {
            // Reply-To, once our own addresses are removed, takes precedence over From.
            sender = replyTo.Count > 0 ? replyTo : [message.From];
            if (all)
            {
                // Seeding with the sender's addresses drops To/Cc entries that repeat the sender;
                // taken.Add also drops repeats within To and Cc.
                var taken = sender.Select(a => a.Email).ToHashSet(StringComparer.OrdinalIgnoreCase);
                others = to.Concat(cc).Where(a => !isMine(a) && taken.Add(a.Email)).ToList();
            }
            else others = [];
        }
        // One seen set spans both lists, so no address appears twice or in both To and Cc.
        // Example: From a@x, To [me, b@x], Cc [a@x], reply-all gives To [a@x] and Cc [b@x].
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        return (sender.Where(a => seen.Add(a.Email)).ToList(), others.Where(a => seen.Add(a.Email)).ToList());
    }

    /// <summary>
    /// Takes each angle-bracketed id in the order it appears; a missing header gives an empty list.
    /// </summary>
    internal static List<string> ReferencesOf(MimeMessage mime) =>
        System.Text.RegularExpressions.Regex.Matches(mime.Header("References") ?? "", "<[^>]+>")
                       .Select(m => m.Value).ToList();
    /// <summary>
    /// The check ignores case and only looks for this exact prefix: "fwd: hi" stays as is, "Re: hi"
    /// becomes "Fwd: Re: hi", and surrounding whitespace is trimmed either way.
    /// </summary>
    internal static string Prefixed(string prefix, string text)
    {
        var trimmed = text.Trim();
        return trimmed.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? trimmed : $"{prefix} {trimmed}";
    }

    /// <summary>
    /// Shows "Name &lt;address&gt;", or the bare address when the name is blank, with the date in
    /// local time in the current culture's short "g" pattern.
    /// </summary>
    internal static string QuoteIntro(MessageSummary message)
    {
        var who = string.IsNullOrWhiteSpace(message.From.Name) ? message.From.Email
            : $"{message.From.Name} <{message.From.Email}>";
        var when = message.Date.LocalDateTime.ToString("g", CultureInfo.CurrentCulture);
        return $"On {when}, {who} wrote:";
    }

    /// <summary>Restores an outbox item: recipients, subject, body, quote, attachments and
    /// threading.</summary>
    void Restore(OutboxItem item)
    {
        fromAccountId = item.AccountId;
        to.Add(item.To);
        cc.Add(item.Cc);
        bcc.Add(item.Bcc);
        ccRow.Visibility = item.Cc.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        bccRow.Visibility = item.Bcc.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        subject.Text = item.Subject;
        // The body comes back as the saved rich text, when there is one.
        if (item.WrittenRtf is { } rtf)
            editor.Document.SetText(TextSetOptions.FormatRtf, rtf);
        quoteHtml = item.QuoteHtml;
        quoteText = item.QuoteText;
        attachments.AddRange(item.Attachments);
        messageId = item.MessageId;
        inReplyTo = item.InReplyTo;
        references = item.References;
        // The answered message is remembered only when both its mailbox path and UID were saved.
        answering = item.AnsweringPath is { } path && item.AnsweringUid is { } uid ? (path, uid) : null;
        hasSavedDraft = item.HasSavedDraft;
        ShowQuote();
        // Marks the window as changed and starts autosave, so the restored message counts as
        // unsaved work before any edit.
        isDirty = true;
        autosave.Start();
    }

    void ApplyMailto(string link)
    {
        var rest = link.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase) ? link[7..] : link;
        var queryAt = rest.IndexOf('?');
        var address = queryAt >= 0 ? rest[..queryAt] : rest;
        to.Add(AddressBook.Parse(Uri.UnescapeDataString(address)));
        if (queryAt < 0) return;
        foreach (var part in rest[(queryAt + 1)..].Split('&'))
        {
            var equals = part.IndexOf('=');
            if (equals <= 0) continue;
            // '+' becomes a space before decoding, so a literal plus only survives when sent as
            // %2B. A repeated key overwrites or adds again.
            var value = Uri.UnescapeDataString(part[(equals + 1)..].Replace('+', ' '));
            switch (part[..equals].ToLowerInvariant())
            {
                case "subject": subject.Text = value; break;
                // CRLF is folded first so it yields one CR, not two.
                case "body": editor.Document.SetText(TextSetOptions.None, value.Replace("\r\n", "\r").Replace('\n', '\r')); break;
                case "cc": cc.Add(AddressBook.Parse(value)); ccRow.Visibility = Visibility.Visible; break;
                case "bcc": bcc.Add(AddressBook.Parse(value)); bccRow.Visibility = Visibility.Visible; break;
            }
        }
    }

    /// <summary>
    /// Strips the listed invisible formatting characters and trailing whitespace from each line.
    /// Leading blank lines are dropped, runs of blank lines shrink to one and trailing blank lines
    /// are removed. Example: "\n\nA\n\n\n B \n" becomes "A\n\n B".
    /// </summary>
    internal static string Readable(string text)
    {
        var kept = new List<string>();
        foreach (var raw in text.Replace("\r\n", "\n").Split('\n'))
        {
            var stripped = System.Text.RegularExpressions.Regex.Replace(raw,
                "[\u034f\u00ad\u200b\u200c\u200d\u2060\ufeff]", "").TrimEnd();
            if (stripped.Trim().Length > 0 || (kept.Count > 0 && kept[^1].Length > 0))
                kept.Add(stripped.Trim().Length == 0 ? "" : stripped);
        }
        while (kept.Count > 0 && kept[^1].Length == 0) kept.RemoveAt(kept.Count - 1);
        return string.Join("\n", kept);
    }

    /// <summary>
    /// From, Date and Subject come from the summary and always appear; To and Cc come from the
    /// parsed message and appear only when non-empty. The date uses the culture's long "f" pattern.
    /// </summary>
    static List<string> ForwardHeader(MessageSummary message, MimeMessage mime)
    {
        var all = new List<string>
        {
            "---------- Forwarded message ----------",
            "From: " + MimeBuilder.Address(message.From),
            "Date: " + message.Date.LocalDateTime.ToString("f", CultureInfo.CurrentCulture),
            "Subject: " + message.Subject,
        };
        if (mime.To.Count > 0) all.Add("To: " + string.Join(", ", mime.To.Select(MimeBuilder.Address)));
        if (mime.Cc.Count > 0) all.Add("Cc: " + string.Join(", ", mime.Cc.Select(MimeBuilder.Address)));
        return all;
    }

    /// <summary>The plain text of a message — or, when it has none, what the HTML says once
    /// the tags are gone.</summary>
    internal static string TextOf(MimeMessage mime)
    {
        // Plain text is used whenever it has any non-whitespace. Otherwise style, script and head
        // blocks become spaces, line-ending tags become newlines, and the remaining tags are
        // removed. Entities are decoded last, so a decoded "<" is never taken for a tag; missing
        // HTML yields an empty string.
        if (!string.IsNullOrWhiteSpace(mime.Plain)) return mime.Plain!;
        var stripped = System.Text.RegularExpressions.Regex.Replace(
            System.Text.RegularExpressions.Regex.Replace(mime.Html ?? "",
                "(?is)<(style|script|head)[^>]*>.*?</\\1\\s*>", " "),
            "(?i)<\\s*(br|/p|/div|/tr|/li|/h\\d)[^>]*>", "\n");
        return WebUtility.HtmlDecode(System.Text.RegularExpressions.Regex.Replace(stripped, "<[^>]+>", ""));
    }

    /// <summary>The HTML to quote, or the plain text escaped into it. Scripts, iframes,
    /// objects, embeds and forms are cut away.</summary>
    internal static string BodyHtml(MimeMessage mime)
    {
        // The body match is greedy, so it reaches the last </body>; without a match the whole HTML
        // is used. Each iframe, object, embed or form is cut up to its closing tag, a "/>" or the
        // first ">", whichever the lazy match meets first.
        if (!string.IsNullOrWhiteSpace(mime.Html))
        {
            var raw = mime.Html!;
            var body = System.Text.RegularExpressions.Regex.Match(raw, @"(?is)<body[^>]*>(.*)</body>");
            return System.Text.RegularExpressions.Regex.Replace(
                System.Text.RegularExpressions.Regex.Replace(body.Success ? body.Groups[1].Value : raw,
                    "(?is)<script\\b.*?</script\\s*>", ""),
                "(?is)<(iframe|object|embed|form)\\b.*?(</\\1\\s*>|/>|>)", "");
        }
        // Without HTML, each readable line is HTML-encoded and the lines are joined with <br>.
        return string.Join("<br>", Readable(ComposeWindow.TextOf(mime))
                           .Split('\n').Select(WebUtility.HtmlEncode));
    }

    /// <summary>
    /// Clearing first keeps repeated calls from stacking views; a null quoteHtml leaves the area
    /// empty. The quote is wrapped in a minimal text/html message so it goes through the same
    /// MailHtml path as received mail, inside a white card when that path asks for one.
    /// </summary>
    void ShowQuote()
    {
        quoteHost.Children.Clear();
        if (quoteHtml == null) return;
        var page = Mail.MailHtml.Make(MimeMessage.Parse(System.Text.Encoding.UTF8.GetBytes(
            "Content-Type: text/html; charset=utf-8\r\n\r\n" + quoteHtml)));
        var view = new Mail.MailBodyView(page.Html, Preferences.AlwaysLoadsImages, messageScroll);
        quoteHost.Children.Add(page.NeedsCard
            ? new Border { Padding = new Thickness(16), CornerRadius = new CornerRadius(12),
                Background = UI.Brush(Colors.White), Child = view }
            : view);
    }

    /// <summary>
    /// A fixed 52-pixel label column and a star content column, both centred vertically, inset on
    /// each side by the class's Margin value.
    /// </summary>
    static FrameworkElement FieldRow(string label, FrameworkElement content)
    {
        var row = new Grid { MinHeight = 44, Padding = new Thickness(Margin, 8, Margin, 8), ColumnSpacing = 10 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(52) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var text = UI.Text(label, 13, color: UI.Tertiary);
        text.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(text);
        content.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(content, 1);
        row.Children.Add(content);
        return row;
    }

    /// <summary>
    /// A one-pixel divider inset by the same Margin as the field rows.
    /// </summary>
    static FrameworkElement Hairline() => new Rectangle
    {
        Height = 1,
        Fill = UI.Brush(UI.White(0.08)),
        Margin = new Thickness(Margin, 0, Margin, 0),
    };

    /// <summary>
    /// Rebuilds the capsule and the account menu on every call, so the label and check mark follow
    /// fromAccountId. Picking an account stores its id, redraws, then calls AccountChanged and
    /// Edited, in that order.
    /// </summary>
    void DrawFrom()
    {
        var account = Account;
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7,
            VerticalAlignment = VerticalAlignment.Center };
        if (account != null) content.Children.Add(ProviderViews.Mark(account.Provider, 16));
        content.Children.Add(UI.Text(account?.Email ?? "No account", 13));
        var chevron = Mail.MailTopBar.Stroked("M6,9 L12,15 L18,9", 9, UI.Brush(UI.Secondary));
        chevron.VerticalAlignment = VerticalAlignment.Center;
        content.Children.Add(chevron);
        var capsule = new Border
        {
            Height = 26,
            Padding = new Thickness(9, 0, 9, 0),
            CornerRadius = new CornerRadius(13),
            Child = content,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        fromButton.Content = capsule;
        fromButton.HorizontalAlignment = HorizontalAlignment.Left;
        fromButton.Draw = (hovering, _, _) => capsule.Background = UI.Brush(UI.White(hovering ? 0.1 : 0.06));
        // Paints the resting background once; after that the button calls Draw as hover changes.
        fromButton.Draw(false, false, true);
        var flyout = new MenuFlyout();
        foreach (var addressAccount in AccountStore.Shared.Accounts)
        {
            var id = addressAccount.Id;
            var item = new ToggleMenuFlyoutItem { Text = addressAccount.Email, IsChecked = addressAccount.Id == fromAccountId };
            item.Click += (_, _) =>
            {
                fromAccountId = id;
                DrawFrom();
                AccountChanged();
                Edited();
            };
            flyout.Items.Add(item);
        }
        fromButton.Flyout = flyout;
        AutomationProperties.SetName(fromButton, $"From {account?.Email}");
    }

    /// <summary>
    /// Offers a pill only for a Cc or Bcc row that is still hidden. Clicking shows the row,
    /// rebuilds the pills so that one disappears, then focuses the row's field.
    /// </summary>
    void DrawRevealButtons()
    {
        revealButtons.Children.Clear();
        foreach (var (name, row, field) in new[] { ("Cc", ccRow, cc), ("Bcc", bccRow, bcc) })
        {
            if (row.Visibility == Visibility.Visible) continue;
            var label = UI.Text(name, 12.5, color: UI.Secondary);
            var pill = new Border { Height = 22, Padding = new Thickness(8, 0, 8, 0), CornerRadius = new CornerRadius(11),
                Child = SettingsCenter(label) };
            var button = new PlainButton(false) { Content = pill };
            button.Draw = (hovering, _, _) => pill.Background = UI.Brush(UI.White(hovering ? 0.1 : 0.06));
            var target = row;
            var focus = field;
            button.Click += (_, _) =>
            {
                target.Visibility = Visibility.Visible;
                DrawRevealButtons();
                focus.FocusField();
            };
            ToolTipService.SetToolTip(button, $"Add {name}");
            AutomationProperties.SetName(button, $"Add {name}");
            revealButtons.Children.Add(button);
        }
    }

    static FrameworkElement SettingsCenter(FrameworkElement element)
    {
        element.VerticalAlignment = VerticalAlignment.Center;
        return element;
    }

    /// <summary>
    /// Removing from all three fields first leaves the address in exactly one place; any target
    /// other than "Cc" or "Bcc" means To. The target row is shown and the pills redrawn, so the
    /// pill for that row goes away.
    /// </summary>
    void MoveRecipient(MailAddress address, string target)
    {
        foreach (var field in new[] { to, cc, bcc }) field.Remove(address);
        switch (target)
        {
            case "Cc": cc.Add([address]); break;
            case "Bcc": bcc.Add([address]); break;
            default: to.Add([address]); break;
        }
        if (target == "Cc") ccRow.Visibility = Visibility.Visible;
        if (target == "Bcc") bccRow.Visibility = Visibility.Visible;
        DrawRevealButtons();
    }
}

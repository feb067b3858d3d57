/*
 * Builds a scrolling detail pane for one person from their saved card, if they have one, and from
 * their mail history. The constructor stacks the sections in a fixed order: heading, action row,
 * contact fields, optional notes, recent emails, and a footer that appears only when there is no
 * card. Every section reads Card afresh, so whether a card exists decides which parts show.
 * Buttons either hand work back to the host through the Actions callbacks or open compose windows,
 * phone, map and web links themselves.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Obdevel.Compose;
using Obdevel.Onboarding;
using Obdevel.Platform;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Windows.System;

namespace Obdevel.People;

/// <summary>
/// The reading pane for a person: a card for people you have saved, their
/// emails for anyone.
/// </summary>
internal sealed class ContactDetails : UserControl
{
    /// <summary>
    /// Computed on every access from person.Card; null means the person is known only from mail,
    /// and Heading, SourceChip, Fields and Footer all branch on that.
    /// </summary>
    private ContactCard? Card => person.Card;

    private readonly ContactPerson person;
    private readonly Actions actions;
    private readonly ContactBook book;

    public ContactDetails(ContactPerson person, Actions actions)
    {
        // Shared book that supplies star state, load state and the recent messages shown in
        // Emails.
        book = ContactBook.Shared;
        this.person = person;
        this.actions = actions;
        IsTabStop = false;

        var panel = new StackPanel();
        panel.Children.Add(Heading());

        // The 14 units of bottom margin separate the action row from the divider that follows it.
        FrameworkElement actionRow = ActionRow();
        actionRow.Margin = new Thickness(0, 0, 0, 14);
        panel.Children.Add(actionRow);
        panel.Children.Add(ContactPieces.Divider());

        panel.Children.Add(Fields());
        var notes = Card?.Notes;
        // The notes block and its divider appear only when a card exists and its notes are
        // non-empty; a null card or an empty string skips both.
        if (notes is { Length: > 0 })
        {
            panel.Children.Add(ContactPieces.Divider());
            var text = ContactPieces.Wrapped(notes, 13, Ui.Primary);
            text.IsTextSelectionEnabled = true;
            FrameworkElement block = ContactInspectorViews.FieldBlock("notes", text);
            block.Margin = new Thickness(0, 8, 0, 8);
            panel.Children.Add(block);
        }

        panel.Children.Add(ContactPieces.Divider());
        panel.Children.Add(Emails());

        // Footer returns null whenever a card exists, so only people without a card get the save
        // hint.
        if (Footer() is { } footer)
        {
            panel.Children.Add(footer);
        }

        // With horizontal scrolling disabled, content is held to the pane width, so wrapped text
        // breaks onto new lines instead of scrolling sideways.
        Content = new ScrollViewer
        {
            Content = panel,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
    }

    // MARK: Heading

    private FrameworkElement Heading()
    {
        var stack = new StackPanel
        {
            Spacing = 8,
            Padding = new Thickness(18, 22, 18, 16),
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };

        FrameworkElement avatar = ContactPieces.Avatar(person, 76);
        avatar.HorizontalAlignment = HorizontalAlignment.Center;
        avatar.Margin = new Thickness(0, 0, 0, 2);
        stack.Children.Add(avatar);

        var name = ContactPieces.Wrapped(person.DisplayName, 19, Ui.Primary, FontWeights.SemiBold);
        name.TextAlignment = TextAlignment.Center;
        name.HorizontalAlignment = HorizontalAlignment.Center;
        name.IsTextSelectionEnabled = true;
        stack.Children.Add(name);

        // The role subtitle needs both a card and a non-empty role.
        if (Card?.Role is { Length: > 0 } role)
        {
            var subtitle = ContactPieces.Wrapped(role, 12.5, Ui.Secondary);
            subtitle.TextAlignment = TextAlignment.Center;
            subtitle.HorizontalAlignment = HorizontalAlignment.Center;
            stack.Children.Add(subtitle);
        }

        stack.Children.Add(SourceChip());
        return stack;
    }

    /// <summary>Says where the entry came from.</summary>
    private FrameworkElement SourceChip()
    {
        string label;
        ContactSymbol symbol;
        // The label depends only on whether a card exists, not on person.IsSaved, which the action
        // row uses instead.
        if (Card is null)
        {
            label = "From your mail";
            symbol = ContactSymbol.Envelope;
        }
        else
        {
            label = "Saved in Obdevel";
            symbol = ContactSymbol.TrayFull;
        }

        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            VerticalAlignment = VerticalAlignment.Center,
        };
        content.Children.Add(ContactPieces.Icon(symbol, 12, Ui.Secondary, 1.9));
        var text = Ui.Text(label, 11, FontWeights.Medium, Ui.Secondary);
        text.VerticalAlignment = VerticalAlignment.Center;
        content.Children.Add(text);

        // A height of 20 with a corner radius of 10 gives the chip fully rounded ends.
        return new Border
        {
            Height = 20,
            Padding = new Thickness(8, 0, 8, 0),
            CornerRadius = new CornerRadius(10),
            Background = Ui.Brush(Ui.White(0.06)),
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = content,
        };
    }

    // MARK: Actions

    /// <summary>
    /// The ways in: email, star, edit or save, and a menu with the rest.
    /// </summary>
    private FrameworkElement ActionRow()
    {
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 14,
            HorizontalAlignment = HorizontalAlignment.Center,
        };

        var email = ActionButton("Email", ContactSymbol.Envelope, false, () => Compose());
        // Disabled without a primary address; Compose also returns early in that case.
        email.IsEnabled = person.PrimaryEmail is not null;
        row.Children.Add(email);

        // Star state is read once when the row is built, so each click asks for the opposite of
        // this captured value, and the label and icon show the state as it was when the pane was
        // made.
        var starred = book.IsStarred(person);
        row.Children.Add(
            ActionButton(
                starred ? "Starred" : "Star",
                starred ? ContactSymbol.StarFill : ContactSymbol.Star,
                starred,
                () => book.SetStarred(!starred, person)
            )
        );

        // Both labels call the same actions.Edit callback; only the title and icon follow IsSaved.
        row.Children.Add(
            ActionButton(
                person.IsSaved ? "Edit" : "Save",
                person.IsSaved ? ContactSymbol.Pencil : ContactSymbol.PersonBadgePlus,
                false,
                actions.Edit
            )
        );

        // The button is declared before it is assigned so the click lambda can anchor the flyout
        // to the button itself; the lambda only runs on a click, after the assignment.
        PlainButton more = null!;
        more = ActionButton(
            "More",
            ContactSymbol.Ellipsis,
            false,
            () =>
            {
                // A new flyout is built on every click, so the primary address is read at click
                // time.
                var flyout = new MenuFlyout();
                var address = person.PrimaryEmail;
                // The copy and search items and their separator appear only with a primary
                // address; Delete is always offered and is marked destructive.
                if (address is not null)
                {
                    flyout.Items.Add(ContactPieces.MenuItem("Copy Email Address", () => ContactPieces.Copy(address)));
                    flyout.Items.Add(
                        ContactPieces.MenuItem("Show Emails in Mail", () => actions.SearchMail(address))
                    );
                    flyout.Items.Add(new MenuFlyoutSeparator());
                }

                flyout.Items.Add(ContactPieces.MenuItem("Delete Contact", actions.Delete, destructive: true));
                flyout.ShowAt(more);
            }
        );
        row.Children.Add(more);
        return row;
    }

    private static PlainButton ActionButton(string title, ContactSymbol symbol, bool isOn, Action action)
    {
        // Width and height of 38 with a radius of 19 make the background a circle.
        var circle = new Border
        {
            Width = 38,
            Height = 38,
            CornerRadius = new CornerRadius(19),
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        // Yellow only when isOn is true, which only the star button can pass; every other icon
        // uses the accent color.
        FrameworkElement icon = ContactPieces.Icon(symbol, 16, isOn ? ContactPieces.Yellow : Ui.Accent, 1.8);
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        circle.Child = icon;

        var label = Ui.Text(title, 11, color: Ui.Secondary);
        label.HorizontalAlignment = HorizontalAlignment.Center;

        var face = new StackPanel
        {
            Spacing = 4,
            Children = { circle, label },
        };

        var button = new PlainButton(false)
        {
            Content = face,
            IsTabStop = false,
            Draw = (hovering, _, enabled) =>
            {
                // Hovering lightens the circle from 0.06 to 0.10 white only while the button is
                // enabled, and a disabled button fades the whole face to 40% opacity.
                circle.Background = Ui.Brush(Ui.White(hovering && enabled ? 0.10 : 0.06));
                face.Opacity = enabled ? 1 : 0.4;
            },
        };
        button.Click += (_, _) => action();
        // The title is set as the automation name so screen readers announce the action.
        AutomationProperties.SetName(button, title);
        return button;
    }

    // MARK: Details

    private FrameworkElement Fields()
    {
        var stack = new StackPanel { Spacing = 2, Padding = new Thickness(0, 8, 0, 8) };

        // A saved entry is the entry; what arrived in mail is only offered for
        // someone nobody has written down.
        foreach (var field in Card?.Emails ?? person.Emails.Select(e => new ContactField { Label = ContactLabel.Other, Value = e }))
        {
            // With no card, each mail address becomes a field labelled Other; a card with an empty
            // email list shows none, because ?? falls back only when Card is null.
            var value = field.Value;
            stack.Children.Add(
                Copyable(
                    ContactInspectorViews.FieldBlock(
                        field.Label.Title,
                        Link(value, "New Message", () => Compose(value))
                    ),
                    value
                )
            );
        }

        // A null card gives an empty collection, so phones, addresses and URLs only ever come from
        // a card.
        foreach (var phone in Card?.Phones ?? [])
        {
            var number = phone.Value;
            stack.Children.Add(
                Copyable(
                    ContactInspectorViews.FieldBlock(phone.Label.Title, Link(number, "Call", () => Call(number))),
                    number
                )
            );
        }

        // Pressing an address shows it in Maps.
        foreach (var address in Card?.Addresses ?? [])
        {
            // Lines are joined with newlines for display and copying, while OpenMap joins them
            // with commas for the search query.
            var text = string.Join("\n", address.Lines);
            var block = ContactPieces.Wrapped(text, 13, Ui.Primary);
            var button = new PlainButton(true) { Content = block, HorizontalAlignment = HorizontalAlignment.Left };
            button.Click += (_, _) => OpenMap(address);
            ToolTipService.SetToolTip(button, "Show in Maps");
            stack.Children.Add(Copyable(ContactInspectorViews.FieldBlock(address.Label.Title, button), text));
        }

        foreach (var url in Card?.Urls ?? [])
        {
            var text = url.Value;
            stack.Children.Add(
                Copyable(ContactInspectorViews.FieldBlock(url.Label.Title, Link(text, null, () => Open(text))), text)
            );
        }

        // The birthday row is skipped when BirthdayText returns null, for example when the month
        // or day is missing.
        if (Card?.Birthday is { } birthday)
        {
            if (BirthdayText(birthday) is { } line)
            {
                stack.Children.Add(ContactInspectorViews.FieldBlock("birthday", Ui.Text(line, 13)));
            }
        }

        if (Card?.Nickname is { Length: > 0 } nickname)
        {
            stack.Children.Add(ContactInspectorViews.FieldBlock("nickname", Ui.Text(nickname, 13)));
        }

        // The mail summary row appears only when at least one email with the person is counted.
        if (person.Count > 0)
        {
            stack.Children.Add(
                ContactInspectorViews.FieldBlock("in your mail", ContactPieces.Wrapped(MailSummary, 13, Ui.Secondary))
            );
        }

        return stack;
    }

    /// <summary>
    /// Looks like a link, for values that open somewhere. Pressing it does the
    /// thing.
    /// </summary>
    private static PlainButton Link(string value, string? help, Action action)
    {
        var text = Ui.Text(value, 13, color: Ui.Accent);
        // Long values are cut with an ellipsis on one line instead of wrapping.
        text.TextTrimming = TextTrimming.CharacterEllipsis;
        var button = new PlainButton(true) { Content = text, HorizontalAlignment = HorizontalAlignment.Left };
        // The text dims to 60% while pressed and returns to full when released.
        button.Draw = (_, pressed, _) => text.Opacity = pressed ? 0.6 : 1;
        button.Click += (_, _) => action();
        // URL links pass null here, so they get no tooltip.
        if (help is not null)
        {
            ToolTipService.SetToolTip(button, help);
        }

        return button;
    }

    /// <summary>Right click to copy.</summary>
    private static FrameworkElement Copyable(FrameworkElement block, string value)
    {
        // Each call builds its own flyout and assigns it as the context flyout, copying exactly
        // the value passed, which for addresses is the newline-joined text.
        var flyout = new MenuFlyout();
        flyout.Items.Add(ContactPieces.MenuItem("Copy", () => ContactPieces.Copy(value)));
        block.ContextFlyout = flyout;
        return block;
    }

    private string MailSummary
    {
        get
        {
            // Count 1 gives "1 email"; Count 1234 with Sent 5 gives "1,234 emails · 5 from you"
            // under a culture that groups with commas.
            var parts = new List<string> { person.Count == 1 ? "1 email" : $"{person.Count:N0} emails" };
            if (person.Sent > 0)
            {
                parts.Add($"{person.Sent:N0} from you");
            }

            if (person.LastDate is { } date)
            {
                // Converted to local time before the year is compared with the current one, so
                // dates from this year show month and day only and older dates add the year.
                var local = date.ToLocalTime();
                var format = local.Year == DateTime.Now.Year ? "MMM d" : "MMM d, yyyy";
                parts.Add("last " + local.ToString(format, CultureInfo.CurrentCulture));
            }

            return string.Join(" · ", parts);
        }
    }

    public static string? BirthdayText(ContactBirthday birthday)
    {
        // A missing month or day, or a month outside 1 to 12, returns null before any date is
        // built.
        if (birthday.Month is not { } month || birthday.Day is not { } day || month is < 1 or > 12)
        {
            return null;
        }

        try
        {
            // A missing year falls back to a leap year so February 29 survives, and the day is
            // clamped to the month length: day 31 in month 4 becomes April 30.
            var date = new DateTime(birthday.Year ?? 2000, month, Math.Min(day, DateTime.DaysInMonth(birthday.Year ?? 2000, month)));
            // The year appears in the text only when the card stores one.
            return date.ToString(birthday.Year is null ? "MMMM d" : "MMMM d, yyyy", CultureInfo.CurrentCulture);
        }
        catch (ArgumentException)
        {
            // Reached when the day is below 1, which the clamp does not catch, or when the year is
            // out of range.
            return null;
        }
    }

    // MARK: Emails

    private FrameworkElement Emails()
    {
        var stack = new StackPanel { Spacing = 2, Padding = new Thickness(0, 0, 0, 10) };

        var header = Ui.Text("Recent emails", 13, FontWeights.SemiBold);
        header.Margin = new Thickness(18, 12, 18, 4);
        AutomationProperties.SetHeadingLevel(header, AutomationHeadingLevel.Level2);
        stack.Children.Add(header);

        // Until the book has loaded, three placeholder rows of grey bars are shown and no messages
        // are requested.
        if (!book.HasLoaded)
        {
            for (var row = 0; row < 3; row++)
            {
                var placeholder = new StackPanel { Spacing = 6, Padding = new Thickness(18, 8, 18, 8) };
                placeholder.Children.Add(ContactPieces.Bar(160, 9));
                placeholder.Children.Add(ContactPieces.Bar(220, 7, 0.6));
                stack.Children.Add(placeholder);
            }

            return stack;
        }

        // Rows follow the order in which Messages returns them.
        var messages = book.Messages(person.Emails, 12);
        if (messages.Count == 0)
        {
            // An empty result shows a short note instead of any rows.
            var none = Ui.Text("No emails with them yet.", 12.5, color: Ui.Tertiary);
            none.Margin = new Thickness(18, 0, 18, 8);
            stack.Children.Add(none);
            return stack;
        }

        foreach (var message in messages)
        {
            stack.Children.Add(EmailRow(message));
        }

        return stack;
    }

    private PlainButton EmailRow(MessageSummary message)
    {
        var header = new Grid { ColumnSpacing = 6 };
        // The star column takes the remaining width so the subject is truncated, while the date
        // column sizes to its text.
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // An empty subject is shown as "(No Subject)" so the row never has a blank title.
        var subject = Ui.Text(message.Subject.Length == 0 ? "(No Subject)" : message.Subject, 12.5, FontWeights.Medium);
        subject.TextTrimming = TextTrimming.CharacterEllipsis;
        header.Children.Add(subject);

        var date = Ui.Text(ContactInspectorViews.Relative(message.Date), 11, color: Ui.Tertiary);
        date.VerticalAlignment = VerticalAlignment.Bottom;
        date.Margin = new Thickness(4, 0, 0, 1);
        Grid.SetColumn(date, 1);
        header.Children.Add(date);

        var snippet = ContactPieces.Wrapped(message.Snippet, 11.5, Ui.Secondary);
        // The snippet wraps but is capped at two lines, ending in an ellipsis.
        snippet.MaxLines = 2;
        snippet.TextTrimming = TextTrimming.CharacterEllipsis;

        var rows = new StackPanel { Spacing = 2, Children = { header, snippet } };
        var face = new Border { Padding = new Thickness(10, 7, 10, 7), CornerRadius = new CornerRadius(8), Child = rows };

        var button = new PlainButton(false)
        {
            Content = face,
            Margin = new Thickness(8, 0, 8, 0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            IsTabStop = false,
            Draw = (hovering, _, _) => face.Background = Ui.Brush(Ui.White(hovering ? 0.05 : 0)),
        };
        button.Click += (_, _) => actions.OpenEmail(message);
        ToolTipService.SetToolTip(button, "Open Email");
        return button;
    }

    private FrameworkElement? Footer()
    {
        // A card means there is nothing to invite the user to save.
        if (Card is not null)
        {
            return null;
        }

        FrameworkElement note = ContactPieces.Wrapped(
            "Save them to keep their number, address, birthday and notes.",
            11.5,
            Ui.Tertiary
        );
        note.Margin = new Thickness(18, 0, 18, 18);
        return note;
    }

    // MARK: Effects

    private void Compose(string? email = null)
    {
        // With no argument it uses the primary address, and if both are null nothing opens.
        var address = email ?? person.PrimaryEmail;
        if (address is null)
        {
            return;
        }

        // The address is sent as a mailto URI, with null as the second argument of the request.
        ComposeWindow.Show(new ComposeRequest.Mailto("mailto:" + address, null));
    }

    private static void Call(string number)
    {
        // Only digits and plus signs are kept, so "(01) 23-45" dials "012345".
        var digits = new string(number.Where(c => char.IsDigit(c) || c == '+').ToArray());
        // The launch result is discarded, so a failed launch raises nothing here.
        _ = Launcher.LaunchUriAsync(new($"tel:{digits}"));
    }

    private static void OpenMap(ContactAddress address)
    {
        // Lines are joined with ", " and percent-escaped, so spaces, commas and other reserved
        // characters are safe in the query string.
        var query = Uri.EscapeDataString(string.Join(", ", address.Lines));
        Ui.Open(new Uri($"https://www.bing.com/maps?q={query}"));
    }

    private static void Open(string text)
    {
        if (Uri.TryCreate(text.Contains("://", StringComparison.Ordinal) ? text : "https://" + text, UriKind.Absolute, out var url))
        {
            Ui.Open(url);
        }
    }

    /// <summary>
    /// Callbacks supplied by the host for work this pane doesn't do itself: editing, deleting,
    /// opening a message and searching mail for an address.
    /// </summary>
    public sealed record Actions(Action Edit, Action Delete, Action<MessageSummary> OpenEmail, Action<string> SearchMail);
}

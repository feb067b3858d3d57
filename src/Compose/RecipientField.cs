using System;
using System.Collections.Generic;
using System.Linq;
using Obdevel.Mail;
using Obdevel.Onboarding;
using Obdevel.Platform;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Brush = Microsoft.UI.Xaml.Media.Brush;
using Color = Windows.UI.Color;
using Colors = Microsoft.UI.Colors;

namespace Obdevel.Compose;

/// An address-field control for a compose window's To, Cc, and Bcc rows. Addresses
/// accumulate as chips; a comma, semicolon or Return ends an address and turns it into one. A
/// dropdown offers addresses from the address book as the user types, and a pasted list of
/// addresses turns into chips. Right-clicking a chip edits, copies, moves, or removes it.
internal sealed class RecipientField : UserControl
{
    // Chips flow as many to a row as fit, growing taller as recipients are added.
    private readonly WrapPanel chips = new() { Spacing = 6 };
    private readonly TextBox box = new()
    {
        MinWidth = 120,
    };
    private readonly Popup popup = new() { IsLightDismissEnabled = true };
    private readonly StackPanel suggestionList = new() { Padding = new Thickness(4) };
    private List<MailAddress> suggestions = new();
    private int highlighted;

    public List<MailAddress> Addresses { get; } = new();
    public event EventHandler? Changed;

    /// A chip was asked to move to another recipient field ('To', 'Cc', or 'Bcc').
    public event EventHandler<(MailAddress Address, string Field)>? MoveRequested;

    public string Field { get; }

    public RecipientField(string field)
    {
        Field = field;
        IsTabStop = false;

        Ui.Plain(this.box);
        this.box.VerticalAlignment = VerticalAlignment.Center;
        // WinUI's default MinHeight of 32 made this full-width box tower over its chips.
        this.box.MinHeight = 24;
        // The box carries no visible label, so it is named after its field, 'To', 'Cc', or
        // 'Bcc', for screen readers.
        AutomationProperties.SetName(this.box, field);
        this.box.TextChanged += (_, _) =>
        {
            // A separator typed into the box ends the address at once, then suggestions are
            // recomputed for whatever text is left.
            if (this.box.Text.Contains(',') || this.box.Text.Contains(';')) Commit();
            ShowSuggestions();
            Changed?.Invoke(this, EventArgs.Empty);
        };
        this.box.PreviewKeyDown += OnKey;
        this.box.LostFocus += (_, _) =>
        {
            // A suggestion click can take focus from the box before it lands; while the dropdown
            // is open the text is left alone so the click's Pick is what commits it.
            if (!this.popup.IsOpen && ServerDiscovery.IsValidEmail(this.box.Text.Trim())) Commit();
        };
        this.box.Paste += async (_, e) =>
        {
            DataPackageView content = Clipboard.GetContent();
            if (!content.Contains(StandardDataFormats.Text)) return;
            // The text is read asynchronously, so the default paste is taken over before reading it.
            e.Handled = true;
            string paste = await content.GetTextAsync();
            // A single address pastes as ordinary text; only a list containing a separator or a
            // line break is turned into chips here.
            if (!(paste.Contains(',') || paste.Contains(';') || paste.Contains('\n')))
            {
                int start = this.box.SelectionStart;
                this.box.SelectedText = paste;
                this.box.Select(start + paste.Length, 0);
                return;
            }
            // A pasted list of addresses is parsed into chips directly (AddressBook.Parse
            // handles both separators).
            // Line breaks become commas so one address per line parses like a comma-separated
            // list.
            Add(AddressBook.Parse(paste.Replace('\n', ',')));
        };

        this.chips.Children.Add(this.box);
        this.popup.Child = new Border
        {
            MinWidth = 300,
            CornerRadius = new CornerRadius(10),
            Background = Ui.Brush(Ui.Pick(Color.FromArgb(255, 42, 42, 44), Color.FromArgb(255, 255, 255, 255))),
            BorderBrush = Ui.Brush(Ui.White(0.10)),
            BorderThickness = new Thickness(1),
            Child = this.suggestionList,
        };
        Content = new Grid { Children = { this.chips, this.popup } };
    }

    public string Typed =>
        this.box.Text.Trim();

    /// Moves focus into the typing box.
    public void FocusField() => this.box.Focus(FocusState.Programmatic);

    public void Add(IEnumerable<MailAddress> addresses)
    {
        foreach (MailAddress address in addresses)
        {
            if (Addresses.Any(a => a.Email.Equals(address.Email, StringComparison.OrdinalIgnoreCase))) continue;
            Addresses.Add(address);
            // The typing box is always the last child of the panel, so chip i sits at index i and
            // matches Addresses[i]; inserting before it keeps that pairing, which Remove relies
            // on.
            this.chips.Children.Insert(this.chips.Children.Count - 1, Chip(address));
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Remove(MailAddress address)
    {
        int index = Addresses.FindIndex(a => a.Email.Equals(address.Email, StringComparison.OrdinalIgnoreCase));
        if (index < 0) return;
        Addresses.RemoveAt(index);
        // Same index as in Addresses, because chips are inserted in the same order as addresses
        // and the box stays last.
        this.chips.Children.RemoveAt(index);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// Ends whatever is typed as addresses: anything that parses turns into chips, anything
    /// else stays in the box.
    public void Commit()
    {
        List<MailAddress> parsed = AddressBook.Parse(this.box.Text);
        // Nothing is cleared when nothing parses, so a half-typed or invalid address stays
        // editable.
        if (parsed.Count > 0)
        {
            this.box.Text = "";
            Add(parsed);
        }

        this.popup.IsOpen = false;
    }

    private void OnKey(object sender, KeyRoutedEventArgs e)
    {
        switch (e.Key)
        {
            // With the dropdown open, Enter and Tab both take the highlighted match, but only
            // Enter is swallowed, so Tab still moves focus on after picking.
            case VirtualKey.Enter or VirtualKey.Tab when this.popup.IsOpen && this.suggestions.Count > 0:
                Pick(this.suggestions[this.highlighted]);
                e.Handled = e.Key == VirtualKey.Enter;
                break;
            case VirtualKey.Enter:
                Commit(); // A typed address turns into a chip rather than the message sending.
                e.Handled = true;
                break;
            case VirtualKey.Down when this.popup.IsOpen:
                // Wraps around: with 6 matches, Down from index 5 goes to 0. Up adds Count before
                // the modulo so 0 - 1 becomes 5 rather than -1.
                this.highlighted = (this.highlighted + 1) % this.suggestions.Count;
                DrawSuggestions();
                e.Handled = true;
                break;
            case VirtualKey.Up when this.popup.IsOpen:
                this.highlighted = (this.highlighted - 1 + this.suggestions.Count) % this.suggestions.Count;
                DrawSuggestions();
                e.Handled = true;
                break;
            case VirtualKey.Escape when this.popup.IsOpen:
                this.popup.IsOpen = false;
                e.Handled = true;
                break;
            // Reached only when no suggestion was picked; an empty box lets Tab move focus without
            // committing.
            case VirtualKey.Tab when this.box.Text.Trim().Length > 0:
                Commit(); // So a To row can be followed by Cc with an ordinary Tab.
                break;
            // Only on an empty box, so Backspace deletes typed characters first and reaches the
            // chips only once nothing is left to delete.
            case VirtualKey.Back when this.box.Text.Length == 0 && Addresses.Count > 0:
                MailAddress last = Addresses[^1];
                Remove(last);
                // The removed address goes back into the box with the caret at the end, so it can
                // be corrected and committed again.
                this.box.Text = last.Email; // Backspace edits the last one rather than losing it.
                this.box.SelectionStart = this.box.Text.Length;
                e.Handled = true;
                break;
        }
    }

    private void Pick(MailAddress address)
    {
        this.box.Text = "";
        Add(new[] { address });
        this.popup.IsOpen = false;
        this.box.Focus(FocusState.Programmatic);
    }

    private void ShowSuggestions()
    {
        IEnumerable<string> existing = Addresses.Select(a => a.Email);
        // Addresses already present are passed in so they are not offered again; at most 6 matches
        // are shown.
        this.suggestions = AddressBook.Suggestions(this.box.Text, existing, 6);
        // The highlight resets to the first match whenever the text changes, which keeps it in
        // range of the new list.
        this.highlighted = 0;
        // A programmatic text change, such as a chip being edited while focus is elsewhere, must
        // not open the dropdown.
        if (this.suggestions.Count == 0 || this.box.FocusState == FocusState.Unfocused)
        {
            this.popup.IsOpen = false;
            return;
        }

        DrawSuggestions();
        // Placed just below the typing box, relative to this field.
        GeneralTransform position = this.box.TransformToVisual(this);
        Point below = position.TransformPoint(new Point(0, this.box.ActualHeight + 6));
        // Shifted 8 pixels left to line the row padding up with the text, but never past the
        // field's left edge.
        this.popup.HorizontalOffset = Math.Max(0, below.X - 8);
        this.popup.VerticalOffset = below.Y;
        this.popup.IsOpen = true;
    }

    private void DrawSuggestions()
    {
        this.suggestionList.Children.Clear();
        for (int i = 0; i < this.suggestions.Count; i++)
        {
            MailAddress address = this.suggestions[i];
            var row = new Grid { ColumnSpacing = 10, Padding = new Thickness(8, 6, 8, 6) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            FrameworkElement picture = MessageList.Picture(address.Name, address.Email, 24);
            picture.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(picture);
            var text = new StackPanel { Spacing = 0 };
            text.Children.Add(Ui.Text(string.IsNullOrWhiteSpace(address.Name) ? address.Email : address.Name, 13));
            if (!string.IsNullOrWhiteSpace(address.Name))
                text.Children.Add(Ui.Text(address.Email, 11.5, null, Ui.Secondary));
            Grid.SetColumn(text, 1);
            row.Children.Add(text);

            // The highlighted row takes the accent fill; the others stay transparent so the popup
            // background shows through.
            var capsule = new Border
            {
                CornerRadius = new CornerRadius(7),
                Child = row,
                Background = Ui.Brush(i == this.highlighted ? Ui.Accent : Colors.Transparent),
            };
            var item = new PlainButton(padding: false)
            {
                Content = capsule,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                IsTabStop = false,
            };
            item.Click += (_, _) => Pick(address);
            this.suggestionList.Children.Add(item);
        }
    }

    private FrameworkElement Chip(MailAddress address)
    {
        var text = new StackPanel
        {
            Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
            Spacing = 5,
        };
        var label = Ui.Text(
            string.IsNullOrWhiteSpace(address.Name) ? address.Email : address.Name, 12.5);
        label.MaxWidth = 280;
        label.TextTrimming = TextTrimming.CharacterEllipsis;
        label.VerticalAlignment = VerticalAlignment.Center;
        text.Children.Add(label);
        // The x-stroke sits centred in a fixed 14-pixel hit area.
        FrameworkElement glyph = MailTopBar.Stroked("M7,7 L17,17 M17,7 L7,17", 9, Ui.Brush(Ui.Secondary));
        var remove = new PlainButton(padding: false)
        {
            Content = new Grid
            {
                Width = 14, Height = 14,
                Background = Ui.Brush(Colors.Transparent),
                Children = { glyph },
            },
            VerticalAlignment = VerticalAlignment.Center,
        };
        glyph.HorizontalAlignment = HorizontalAlignment.Center;
        glyph.VerticalAlignment = VerticalAlignment.Center;
        remove.Click += (_, _) => Remove(address);
        AutomationProperties.SetName(remove, $"Remove {address.Email}");
        text.Children.Add(remove);

        var capsule = new Border
        {
            CornerRadius = new CornerRadius(11),
            Padding = new Thickness(8, 3, 6, 3),
            Child = text,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // A faint accent tint, a little stronger while hovered.
        Color fill = Color.FromArgb(0x26, Ui.Accent.R, Ui.Accent.G, Ui.Accent.B);
        Color hover = Color.FromArgb(0x38, Ui.Accent.R, Ui.Accent.G, Ui.Accent.B);
        capsule.Background = Ui.Brush(fill);
        capsule.PointerEntered += (_, _) => capsule.Background = Ui.Brush(hover);
        capsule.PointerExited += (_, _) => capsule.Background = Ui.Brush(fill);
        ToolTipService.SetToolTip(capsule, address.Email);
        AutomationProperties.SetName(capsule, string.IsNullOrWhiteSpace(address.Name)
            ? address.Email : $"{address.Name}, {address.Email}");

        var menu = new MenuFlyout();
        void Item(string header, Action action)
        {
            var item = new MenuFlyoutItem { Text = header };
            item.Click += (_, _) => action();
            menu.Items.Add(item);
        }
        // Editing removes the chip first, so committing the edited text is not skipped as a
        // duplicate of itself.
        Item("Edit Address", () =>
        {
            Remove(address);
            this.box.Text = address.Email;
            this.box.Focus(FocusState.Programmatic);
            this.box.SelectionStart = this.box.Text.Length;
        });
        menu.Items.Add(new MenuFlyoutSeparator());
        Item("Copy Address", () => Copy(address.Email));
        if (!string.IsNullOrWhiteSpace(address.Name)) Item("Copy Name and Address",
            () => Copy(MimeBuilder.Address(address)));
        menu.Items.Add(new MenuFlyoutSeparator());
        // Only the two other fields are offered; the move itself is left to whoever handles
        // MoveRequested.
        foreach (string f in new[] { "To", "Cc", "Bcc" }.Where(f => f != Field))
            Item($"Move to {f}", () => MoveRequested?.Invoke(this, (address, f)));
        menu.Items.Add(new MenuFlyoutSeparator());
        Item("Remove", () => Remove(address));
        capsule.ContextFlyout = menu;
        // Double-clicking a chip edits it like the Edit Address item does.
        capsule.DoubleTapped += (_, _) =>
        {
            Remove(address);
            this.box.Text = address.Email;
            this.box.Focus(FocusState.Programmatic);
        };

        return capsule;
    }

    private static void Copy(string text)
    {
        var package = new DataPackage();
        package.SetText(text);
        Clipboard.SetContent(package);
    }
}

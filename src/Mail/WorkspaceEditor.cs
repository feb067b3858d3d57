/*
 * Runs a modal dialog that creates a new account group (a workspace) or edits an existing one, and
 * saves the result to the shared Workspaces store. Show copies the group's emoji, symbol, colour,
 * look and account set into local variables. The local functions Redraw and Refill rebuild the
 * preview, swatches, glyph choices and sender list from those variables each time a control
 * changes them. Create or Save calls SetWorkspace and then applies the appearance through Edit.
 * Delete asks for confirmation and then calls Ungroup.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Obdevel.Controls;
using Obdevel.Onboarding;
using Obdevel.Platform;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

namespace Obdevel.Mail;

/// <summary>
/// Create and edit a Workspace: what it's called, what it looks like, which accounts it holds, and the
/// account new email goes out from while it's open. The same dialog serves both.
/// </summary>
internal static class WorkspaceEditor
{
    /// <summary>
    /// Set only while ShowAsync is awaited and cleared in a finally block, so a dialog that fails
    /// to show does not block later calls. While it is set, Show returns without building anything.
    /// </summary>
    private static bool isShowing;
    /// <summary>
    /// Enum order sets the order of the buttons in the look row, and ToString supplies their
    /// labels.
    /// </summary>
    private enum Look { Pictures, Icon, Emoji }
    /// <summary>
    /// The fixed grid offered in Emoji look; the first entry becomes the emoji when Emoji is chosen
    /// and none is set yet.
    /// </summary>
    private static readonly string[] Emojis =
    [
        "💼", "🏢", "🏠", "👤", "👥", "👨‍👩‍👧", "💰", "💳",
        "📈", "🛒", "🛠️", "🎨", "💡", "✨", "🎓", "📚",
        "📰", "📁", "📬", "✈️", "🚀", "💻", "🖥️", "☁️",
        "🌍", "🔒", "❤️", "⭐️", "⚡️", "🔥", "🌿", "🐾",
        "🚗", "🎮", "🎵", "📷", "🎬", "🎁", "🍕", "☕️",
        "🏋️", "🏃", "🏥", "☀️", "🌙", "⛰️", "🏖️", "🏆",
        "💪", "🎯",
    ];

    public static async Task Show(XamlRoot root, Guid? groupId)
    {
        // With no root, or with this dialog already open, nothing is shown.
        if (root == null || isShowing) return;

        Workspaces store = Workspaces.Shared;
        // A null groupId means a new workspace; every later check on group == null takes the
        // create path.
        AccountGroup group = groupId is { } id ? store.Group(id) : null;
        IReadOnlyList<MailAccount> accounts = AccountStore.Shared.Accounts;
        string emoji = group?.Emoji ?? "";
        string symbol = group?.Symbol ?? "";
        int? color = group?.ColorIndex;
        // An emoji takes priority over a symbol. A group with both shows as Emoji, and a group
        // with neither shows account pictures.
        Look look = emoji.Length > 0 ? Look.Emoji : symbol.Length > 0 ? Look.Icon : Look.Pictures;
        // A working copy that the checkboxes change, so Cancel leaves the group's own account list
        // untouched.
        HashSet<Guid> chosen = new(group?.AccountIds ?? []);
        if (group == null)
        {
            // A new workspace starts in Icon look, with the preset's symbol and colour chosen
            // against the groups that already exist.
            Workspaces.PresetInfo preset = Workspaces.Preset([], store.Groups);
            symbol = preset.Symbol;
            look = Look.Icon;
            color = preset.ColorIndex;
        }

        StackPanel content = new() { Spacing = 16, Width = 460 };

        TextBox nameBox = new() { Text = group?.Name ?? "", FontSize = 13, Header = "Name" };
        content.Children.Add(nameBox);

        StackPanel customize = new() { Spacing = 14 };
        ContentControl previewHost = new() { IsTabStop = false };
        StackPanel lookRow = new() { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        StackPanel previewRow = new() { Orientation = Orientation.Horizontal, Spacing = 16 };
        previewRow.Children.Add(previewHost);
        previewRow.Children.Add(lookRow);
        customize.Children.Add(Ui.Text("Icon", 13, FontWeights.SemiBold, Ui.Secondary));
        customize.Children.Add(previewRow);

        Grid swatches = new();
        customize.Children.Add(swatches);
        ContentControl choices = new() { IsTabStop = false, HorizontalContentAlignment = HorizontalAlignment.Stretch };
        customize.Children.Add(choices);
        TextBlock explain = Ui.Text(
            "Its tile in the left rail and its tab show this on its colour, and its colour runs along the top of the window while it's open.",
            12, null, Ui.Secondary);
        explain.TextWrapping = TextWrapping.Wrap;
        customize.Children.Add(explain);
        content.Children.Add(customize);

        StackPanel accountsList = new() { Spacing = 4 };
        accountsList.Children.Add(Ui.Text("Accounts", 13, FontWeights.SemiBold, Ui.Secondary));
        ComboBox sender = new() { FontSize = 13, Header = "Send new email from", MinWidth = 260 };
        foreach (MailAccount account in accounts)
        {
            StackPanel row = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
            row.Children.Add(MailRail.AccountPicture(account.Email, 20, 5));
            row.Children.Add(Ui.Text(account.DisplayName, 13));
            // Marks an account already held by another workspace; the group being edited is
            // excluded so its own accounts get no label.
            if (store.GroupOf(account.Id) is { } held && held.Id != groupId)
                row.Children.Add(Ui.Text($"In {held.Name}", 12, null, Ui.Secondary));

            // IsChecked is set before the handlers are attached, so the initial state does not
            // fire them.
            CheckBox included = new() { Content = row, IsChecked = chosen.Contains(account.Id), MinHeight = 28 };
            // The sender list must be rebuilt to match the new set, and the preview redrawn
            // because Pictures look shows the chosen accounts.
            included.Checked += (_, _) => { chosen.Add(account.Id); Refill(); Redraw(); };
            included.Unchecked += (_, _) => { chosen.Remove(account.Id); Refill(); Redraw(); };
            accountsList.Children.Add(included);
        }
        content.Children.Add(accountsList);

        // Fills the sender list before it is shown, from the starting account set and the group's
        // saved sending account.
        Refill();
        content.Children.Add(sender);
        TextBlock senderHelp = Ui.Text(
            "New emails you start while the workspace is open come from this account, so work mail never goes out from a personal address.",
            12, null, Ui.Secondary);
        senderHelp.TextWrapping = TextWrapping.Wrap;
        // The negative top margin pulls the help text up against its control, offsetting the
        // panel's 16 spacing.
        senderHelp.Margin = new Thickness(0, -10, 0, 0);
        content.Children.Add(senderHelp);

        ToggleSwitch focus = new() { Header = "Focus on this workspace", IsOn = group?.Focuses ?? false };
        content.Children.Add(focus);
        TextBlock focusHelp = Ui.Text(
            "While it's open, only its accounts show in the left rail, and other accounts' new mail arrives quietly.",
            12, null, Ui.Secondary);
        focusHelp.TextWrapping = TextWrapping.Wrap;
        focusHelp.Margin = new Thickness(0, -10, 0, 0);
        content.Children.Add(focusHelp);

        // The placeholder is computed once from the starting accounts and the other groups; it
        // does not follow later checkbox changes.
        nameBox.PlaceholderText = Workspaces.Preset(
            Chosen(),
            store.Groups.Where(g => g.Id != groupId).ToList()).Name;
        // The first draw happens only here, because Redraw fills previewHost, lookRow, swatches
        // and choices, which all exist by now.
        Redraw();

        ContentDialog dialog = new()
        {
            XamlRoot = root,
            Title = group == null ? "New Workspace" : "Edit Workspace",
            Content = new ScrollViewer
            {
                Content = content, MaxHeight = 580, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Padding = new Thickness(0, 0, 14, 0)
            },
            PrimaryButtonText = group == null ? "Create" : "Save",
            SecondaryButtonText = group != null ? "Delete Workspace" : "",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            RequestedTheme = Obdevel.Platform.Look.ElementTheme,
        };
        // Overrides the max-width resource for this dialog only, so the 460-wide panel plus the
        // scroll padding fits.
        dialog.Resources["ContentDialogMaxWidth"] = 560d;
        dialog.PrimaryButtonClick += (_, args) =>
        {
            // With no account chosen, Primary is cancelled and the dialog stays open. The save
            // path below therefore always has at least one account.
            if (chosen.Count == 0) { args.Cancel = true; Ui.Shake(accountsList); }
        };

        isShowing = true;
        ContentDialogResult result;
        try
        {
            result = await dialog.ShowAsync();
        }
        finally { isShowing = false; }

        // The Delete button has text only when editing, so Secondary comes with a groupId.
        if (result == ContentDialogResult.Secondary && groupId is { } gone)
        {
            // The confirmation defaults to Cancel, so pressing Enter does not delete; Ungroup runs
            // only on an explicit Primary.
            ContentDialogResult confirm = await new ContentDialog
            {
                XamlRoot = root, Title = $"Delete {group?.Name}?",
                Content = "Its accounts and their mail stay; they're just no longer together.",
                PrimaryButtonText = "Delete Workspace", CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Close, RequestedTheme = Obdevel.Platform.Look.ElementTheme
            }.ShowAsync();
            if (confirm == ContentDialogResult.Primary) store.Ungroup(gone);
        }
        else if (result == ContentDialogResult.Primary &&
                 store.SetWorkspace(groupId, nameBox.Text, chosen) is { } savedId)
        {
            // Tags are null for "Its First Account", a string for the divider and a Guid for each
            // account, so only an account row yields a value here.
            Guid? pickedSender = (sender.SelectedItem as ComboBoxItem)?.Tag as Guid?;
            store.Edit(savedId, g =>
            {
                // Only the field that matches the current look is kept and the other is cleared.
                // Saving in Pictures look therefore clears both emoji and symbol.
                g.Emoji = look == Look.Emoji && emoji.Trim().Length > 0 ? emoji.Trim() : null;
                g.Symbol = look == Look.Icon && symbol.Length > 0 ? symbol : null;
                g.ColorIndex = color;
                // A sender that is no longer among the chosen accounts is dropped to null, which
                // falls back to the first account.
                g.SendingAccountId = pickedSender is { } sid && chosen.Contains(sid) ? sid : null;
                g.Focuses = focus.IsOn;
            });
        }

        // Keeps the account store's order, not the order in which boxes were checked.
        List<MailAccount> Chosen() =>
            accounts.Where(account => chosen.Contains(account.Id)).ToList();

        // The chosen colour at 45% alpha, or a faint white when no colour is set or LabelColors.Of
        // finds none for the index.
        Windows.UI.Color Tint() =>
            color is { } index && LabelColors.Of(index) is { } ink ? WorkspaceViews.WithAlpha(ink, 0.45) : Ui.White(0.12);

        // A throwaway group used only to render a mark in the current colour; it is never stored.
        AccountGroup Sample(string withEmoji, string withSymbol) =>
            new() { Emoji = withEmoji, Symbol = withSymbol, ColorIndex = color };

        /// <summary>Redraws the preview, the look row, the colour swatches and the selected look's choices.</summary>
        void Redraw()
        {
            // Every call rebuilds the tile, look row, swatches and choices from scratch. Their
            // click handlers change the shared locals and call Redraw again.
            Grid tile = new()
            {
                Width = 72, Height = 72, CornerRadius = new CornerRadius(18),
                Background = Ui.Brush(Tint())
            };
            if (look is Look.Icon or Look.Emoji)
            {
                // Only the active look's value is passed. If Mark returns null, the tile shows
                // just its tint.
                if (WorkspaceViews.Mark(Sample(look == Look.Emoji ? emoji : null, look == Look.Icon ? symbol : null), 72) is { } mark)
                    tile.Children.Add(mark);
            }
            else
            {
                Grid pictures = new()
                {
                    RowSpacing = 5, ColumnSpacing = 5,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
                };
                pictures.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(22) });
                pictures.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(22) });
                pictures.RowDefinitions.Add(new RowDefinition { Height = new GridLength(22) });
                // At most four pictures go in a 2x2 grid, and the second row is added only for
                // three or four. With three accounts, the third goes to row 2 / 2 = 1, column 2 %
                // 2 = 0.
                List<MailAccount> shown = Chosen().Take(4).ToList();
                if (shown.Count > 2) pictures.RowDefinitions.Add(new RowDefinition { Height = new GridLength(22) });
                for (int index = 0; index < shown.Count; index++)
                {
                    FrameworkElement person = MailRail.AccountPicture(shown[index].Email, 22, 5);
                    Grid.SetRow(person, index / 2);
                    Grid.SetColumn(person, index % 2);
                    pictures.Children.Add(person);
                }
                tile.Children.Add(pictures);
            }
            previewHost.Content = tile;

            lookRow.Children.Clear();
            StackPanel lookBar = new() { Orientation = Orientation.Horizontal, Spacing = 2, Padding = new Thickness(2) };
            foreach (Look each in Enum.GetValues<Look>())
            {
                bool isLook = each == look;
                TextBlock label = Ui.Text(each.ToString(), 13, isLook ? FontWeights.SemiBold : FontWeights.Normal);
                Border shown = new()
                {
                    Padding = new Thickness(14, 4, 14, 4), CornerRadius = new CornerRadius(6),
                    Background = Ui.Brush(isLook ? Ui.White(0.18) : Colors.Transparent), Child = label
                };
                PlainButton button = new PlainButton(false) { Content = shown };
                Look chosenLook = each;
                button.Click += (_, _) =>
                {
                    look = chosenLook;
                    // Choosing Icon or Emoji with nothing set picks the first entry, so the
                    // preview never shows an empty tile. Emoji and symbol both persist across look
                    // switches; only the active one is saved.
                    if (look == Look.Icon && symbol.Length == 0) symbol = WorkspaceViews.Icons[0].Symbol;
                    if (look == Look.Emoji && emoji.Length == 0) emoji = Emojis[0];
                    Redraw();
                };
                lookBar.Children.Add(button);
            }
            lookRow.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(8), Background = Ui.Brush(Ui.White(0.07)), Child = lookBar
            });

            swatches.Children.Clear();
            swatches.ColumnDefinitions.Clear();
            // Starting at -1 adds a leading "No Colour" column, and each swatch sits in column
            // index + 1. With N label colours there are N + 1 equal columns.
            for (int index = -1; index < LabelColors.All.Length; index++)
            {
                swatches.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                int? value = index < 0 ? null : index;
                // For the No Colour swatch, value and color are both null, so it counts as picked
                // when no colour is set.
                bool isPicked = value == color;
                Windows.UI.Color ink = value is { } ai ? LabelColors.All[ai].Color : Ui.White(0.12);
                Ellipse dot = new()
                {
                    Width = 18, Height = 18,
                    Fill = value is not { } shown ? Ui.Brush(ink) : new LinearGradientBrush
                    {
                        StartPoint = new Windows.Foundation.Point(0.5, 0), EndPoint = new Windows.Foundation.Point(0.5, 1),
                        GradientStops =
                        {
                            new GradientStop { Color = NotificationPreview.Mix(LabelColors.All[shown].Color, Colors.White, 0.15), Offset = 0 },
                            new GradientStop { Color = LabelColors.All[shown].Color, Offset = 1 }
                        }
                    }
                };
                PlainButton swatch = new(false)
                {
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Content = new Border
                    {
                        Width = 24, Height = 24, CornerRadius = new CornerRadius(12),
                        BorderThickness = new Thickness(2),
                        BorderBrush = Ui.Brush(isPicked ? value is { } _ ? ink : Ui.Secondary : Colors.Transparent),
                        Child = dot
                    }
                };
                Grid.SetColumn(swatch, index + 1);
                swatch.Click += (_, _) =>
                {
                    color = value;
                    Redraw();
                };
                string tip = value is { } shown2 ? LabelColors.All[shown2].Name : "No Colour";
                ToolTipService.SetToolTip(swatch, tip);
                AutomationProperties.SetName(swatch, tip);
                swatches.Children.Add(swatch);
            }

            // Pictures look has no glyph choices, so the area is emptied.
            if (look == Look.Pictures)
            {
                choices.Content = null;
                return;
            }

            WrapPanel symbols = new() { Spacing = 8 };
            if (look == Look.Icon)
            {
                // Each icon entry is three strings: the symbol, its tooltip and accessible name,
                // and a third value ignored here.
                foreach ((string each, string help, string _) in WorkspaceViews.Icons)
                {
                    symbols.Children.Add(Pick(WorkspaceViews.Mark(Sample(null, each), 44),
                        each == symbol, help, () =>
                        {
                            symbol = each;
                            Redraw();
                        }));
                }
                choices.Content = symbols;
                return;
            }

            foreach (string each in Emojis)
            {
                symbols.Children.Add(Pick(WorkspaceViews.Mark(Sample(each, null), 44),
                    each == emoji, each, () =>
                    {
                        emoji = each;
                        Redraw();
                    }));
            }
            TextBox typed = new()
            {
                PlaceholderText = "Or type one", Width = 120, FontSize = 13
            };
            // Only the last text element (grapheme) of the trimmed text is kept, so a
            // multi-code-point emoji such as a family sequence stays whole. Typing "ab🚀" sets 🚀,
            // and blank input leaves the current emoji unchanged.
            typed.TextChanged += (_, _) =>
            {
                string text = typed.Text.Trim();
                if (text.Length == 0) return;
                TextElementEnumerator elements = StringInfo.GetTextElementEnumerator(text);
                string last = "";
                while (elements.MoveNext()) last = elements.GetTextElement();
                emoji = last;
                Redraw();
            };
            Button more = new() { Content = "Emoji & Symbols", FontSize = 13 };
            // The text box is focused first so the system emoji panel inserts its choice there and
            // TextChanged picks it up.
            more.Click += (_, _) => { typed.Focus(FocusState.Programmatic); EmojiPanel.Open(); };
            StackPanel picker = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
            picker.Children.Add(typed);
            picker.Children.Add(more);

            StackPanel column = new() { Spacing = 10 };
            column.Children.Add(symbols);
            column.Children.Add(picker);
            choices.Content = column;
        }

        /// <summary>One pickable glyph (emoji or symbol) with the same ring treatment as the colour chips.</summary>
        FrameworkElement Pick(FrameworkElement mark, bool isPicked, string help, Action pick)
        {
            // Uses the same Tint as the preview, so each choice shows how it would look on the
            // current colour.
            Grid well = new()
            {
                Width = 44, Height = 44, CornerRadius = new CornerRadius(11),
                Background = Ui.Brush(Tint()), Children = { mark }
            };
            Border ring = new()
            {
                Padding = new Thickness(3), CornerRadius = new CornerRadius(14),
                BorderThickness = new Thickness(2.5), BorderBrush = Ui.Brush(isPicked ? Ui.Accent : Colors.Transparent),
                Child = well
            };
            PlainButton pickButton = new(false) { Content = ring };
            pickButton.Click += (_, _) => pick();
            ToolTipService.SetToolTip(pickButton, help);
            AutomationProperties.SetName(pickButton, help);
            return pickButton;
        }

        void Refill()
        {
            // Keeps the current selection across refills. On the first call nothing is selected
            // yet, so the group's saved sending account is used.
            Guid? selected = sender.SelectedItem is ComboBoxItem current ? current.Tag as Guid? : group?.SendingAccountId;

            sender.Items.Clear();
            sender.Items.Add(new ComboBoxItem
            {
                Content = "Its First Account", Tag = null
            });
            if (chosen.Count > 0)
            {
                // The divider appears only when account rows follow it, and it is disabled so it
                // can't be selected.
                sender.Items.Add(new ComboBoxItem
                {
                    Tag = "divider", IsEnabled = false, Padding = new Thickness(8, 4, 8, 4), MinHeight = 0,
                    Content = new Border
                    {
                        Height = 1, Background = Ui.Brush(Ui.White(0.12)), HorizontalAlignment = HorizontalAlignment.Stretch
                    },
                });
            }
            foreach (MailAccount account in Chosen())
                sender.Items.Add(new ComboBoxItem { Content = account.Email, Tag = account.Id });
            // FindIndex gives -1 when the previous sender is null or no longer chosen, and
            // Math.Max turns that into 0, "Its First Account". The divider's string tag never
            // matches.
            sender.SelectedIndex = Math.Max(0, sender.Items.Cast<ComboBoxItem>().ToList().FindIndex(i =>
                i.Tag is Guid tagged && tagged == selected));
            // With no accounts chosen there is nothing to pick, so the list is disabled.
            sender.IsEnabled = chosen.Count > 0;
        }
    }
}

/*
 * Builds the Settings rows for sidebar mailboxes and for account colours, plus the small controls
 * those rows share. A mailbox row reads the entry's shown state and accounts mode from
 * SidebarMailboxes once. It lays out a drag grip, glyph, name, segmented mode control, an optional
 * account picker and a show switch, then wraps them in a drop target that also has a Move Up/Move
 * Down context menu. Every handler writes its change through SidebarMailboxes and then calls
 * window.Refresh(); none of them updates the values the row captured when it was built. The colour
 * row pairs preset dots built by Dot with a custom ColorWell, and it underlines the well when no
 * preset is chosen.
 */
using System.Diagnostics;
using Obdevel.Onboarding;
using Obdevel.Platform;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.ApplicationModel.DataTransfer;

namespace Obdevel.Settings;

internal static partial class SettingsPages
{
    /// <summary>One mailbox as a Settings row: a drag handle at its left end, its glyph,
    /// its name, the segmented control saying how its accounts are shown, which accounts'
    /// folders go in it (with more than one account signed in), and a switch that shows
    /// or hides it.</summary>
    private static FrameworkElement MailboxSettingsRow(string entry, List<string> order,
        IReadOnlyList<MailAccount> accounts, SettingsWindow window)
    {
        // These two snapshots drive every dimmed or disabled state below, and no handler in this
        // method updates them.
        var isShown = SidebarMailboxes.IsShown(entry);
        var mode = SidebarMailboxes.Accounts(entry);
        var row = new Grid
        {
            MinHeight = 44,
            Padding = new Thickness(12, 6, 12, 6),
            ColumnSpacing = 10,
            Background = Ui.Brush(Colors.Transparent),
        };
        // Grip and glyph size to their content, the name takes the remaining width so its ellipsis
        // trimming applies, and the trailing controls size to their content.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The grip — a stacked-lines glyph — is the only part of the row that drags.
        var grip = new Grid
        {
            Width = 14,
            Height = 28,
            Background = Ui.Brush(Colors.Transparent),
            CanDrag = true,
        };
        grip.Children.Add(SettingsWindow.Centered(Mail.MailTopBar.Stroked(
            "M4,8 L20,8 M4,12 L20,12 M4,16 L20,16", 12,
            Ui.Brush(Ui.Tertiary))));
        ToolTipService.SetToolTip(grip, "Drag to Reorder");
        // The dragged mailbox travels in the package; the drop reads it back.
        grip.DragStarting += (_, drag) => drag.Data.Properties["MailboxEntry"] = entry;
        grip.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(grip);

        var glyphSlot = MailboxIcon(entry, Ui.Brush(Ui.White(0.75)));
        // A hidden mailbox shows its glyph and name at half opacity; its mode control and account
        // picker are disabled further down.
        glyphSlot.Opacity = isShown ? 1 : 0.5;
        glyphSlot.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(glyphSlot, 1);
        row.Children.Add(glyphSlot);

        var nameText = Ui.Text(SidebarMailboxes.Title(entry), 13);
        nameText.Opacity = isShown ? 1 : 0.5;
        nameText.VerticalAlignment = VerticalAlignment.Center;
        nameText.TextTrimming = TextTrimming.CharacterEllipsis;
        Grid.SetColumn(nameText, 2);
        row.Children.Add(nameText);

        var trailing = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 14,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The three modes are always offered in this order, and the whole control is disabled
        // while the mailbox is hidden; Segmented itself ignores a click on the segment already
        // picked.
        var modeControl = Segmented(
            new (SidebarAccountsMode Mode, string Title)[]
            {
                (SidebarAccountsMode.None, SidebarMailboxes.Title(SidebarAccountsMode.None)),
                (SidebarAccountsMode.Folded, SidebarMailboxes.Title(SidebarAccountsMode.Folded)),
                (SidebarAccountsMode.Open, SidebarMailboxes.Title(SidebarAccountsMode.Open)),
            },
            mode, isShown,
            picked =>
            {
                SidebarMailboxes.SetAccounts(picked, entry);
                window.Refresh();
            });
        ToolTipService.SetToolTip(modeControl, "Each account under " + SidebarMailboxes.Title(entry));
        trailing.Children.Add(modeControl);
        // Which accounts' folders go in this mailbox — only when more than one is
        // signed in; one account has nothing to choose.
        if (accounts.Count > 1)
        {
            // For example, with three accounts of which two list their folders here, the label
            // reads "2 of 3"; with all three it reads "All Accounts".
            var shownCount = accounts.Count(account => SidebarMailboxes.Lists(account.Id, entry));
            var accountsLabel = shownCount == accounts.Count
                ? "All Accounts"
                : $"{shownCount} of {accounts.Count}";
            // The empty click action leaves the work to the flyout assigned below, which the
            // button opens.
            var accountsPicker = Button(accountsLabel, () => { },
                "M9,11 A3.5,3.5 0 1 1 9.01,11 Z M2.5,20 C3.5,16.5 14.5,16.5 15.5,20 M16,4.5 A3.5,3.5 0 0 1 16,11.5 M18,15.5 C20,16 21,17.5 21.5,20");
            accountsPicker.MinWidth = 120;
            accountsPicker.HorizontalContentAlignment = HorizontalAlignment.Right;
            // Disabled while the mailbox is hidden or shows no accounts.
            accountsPicker.IsEnabled = isShown && mode != SidebarAccountsMode.None;
            var flyout = new MenuFlyout();
            foreach (var account in accounts)
            {
                // Copied into a local so each item's handler keeps its own account's id.
                var id = account.Id;
                var item = new ToggleMenuFlyoutItem
                {
                    Text = account.DisplayName != account.Email ? account.DisplayName + " (" + account.Email + ")" : account.Email,
                    IsChecked = SidebarMailboxes.Lists(id, entry),
                };
                item.Click += (_, _) =>
                {
                    // A ToggleMenuFlyoutItem has already flipped IsChecked when Click runs, so the
                    // new state is what gets stored.
                    SidebarMailboxes.SetLists(item.IsChecked, id, entry);
                    window.Refresh();
                };
                flyout.Items.Add(item);
            }
            accountsPicker.Flyout = flyout;
            ToolTipService.SetToolTip(accountsPicker, "Accounts listed under " + SidebarMailboxes.Title(entry));
            trailing.Children.Add(accountsPicker);
        }
        var showSwitch = Switch(isShown, isOn =>
        {
            SidebarMailboxes.SetShown(isOn, entry);
            window.Refresh();
        });
        // Gives the switch the accessible name "Show" followed by the mailbox title.
        AutomationProperties.SetName(showSwitch, "Show " + SidebarMailboxes.Title(entry));
        trailing.Children.Add(showSwitch);
        Grid.SetColumn(trailing, 3);
        row.Children.Add(trailing);

        // An accent bar where a dragged mailbox would land: on the row's top edge for a
        // drop above, on its bottom edge for a drop below.
        var line = new Rectangle
        {
            Height = 2,
            RadiusX = 1,
            RadiusY = 1,
            Fill = Ui.Brush(Ui.Accent),
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(12, -1, 12, 0),
            Opacity = 0,
            IsHitTestVisible = false,
        };
        // The row and the indicator line share one Grid cell, so the line overlays the row's top
        // or bottom edge; the box, not the row, is the drop target.
        var box = new Grid { Children = { row, line }, AllowDrop = true };
        box.DragOver += (_, drag) =>
        {
            drag.AcceptedOperation = DataPackageOperation.Move;
            // For example, in a 44-point-high box a pointer at Y 30 is past the midpoint of 22, so
            // the bar moves to the bottom edge.
            var below = drag.GetPosition(box).Y > box.ActualHeight / 2;
            line.Opacity = 1;
            line.VerticalAlignment = below ? VerticalAlignment.Bottom : VerticalAlignment.Top;
        };
        box.DragLeave += (_, _) => line.Opacity = 0;
        box.Drop += (_, drop) =>
        {
            drop.AcceptedOperation = DataPackageOperation.Move;
            line.Opacity = 0;
            // A drop on its own row keeps the order.
            if (!drop.DataView.Properties.TryGetValue("MailboxEntry", out var tag)
                || tag is not string moved || moved == entry) return;
            // An entry that is not in this list is ignored.
            var from = order.IndexOf(moved);
            if (from < 0) return;
            var below = drop.GetPosition(box).Y > box.ActualHeight / 2;
            // The moved entry is removed before the target is looked up, because removal shifts
            // later indexes. For example, dropping a on the lower half of c in [a,b,c,d] gives
            // [b,c,d]; c is then at 1, plus 1 gives 2, and the result is [b,c,a,d].
            order.RemoveAt(from);
            var at = order.IndexOf(entry) + (below ? 1 : 0);
            order.Insert(at, moved);
            // Place receives the moved entry and whatever SidebarMailboxes.Order holds at the new
            // index, not the local list's entry.
            SidebarMailboxes.Place(moved, SidebarMailboxes.Order[at]);
            window.Refresh();
        };

        // The order without the handle: Move Up and Move Down in the row's context menu.
        var index = order.IndexOf(entry);
        var orderMenu = new MenuFlyout();
        // Disabled at the top of the list; the handler repeats the check.
        var moveUp = new MenuFlyoutItem { Text = "Move Up", IsEnabled = index > 0, Icon = new FontIcon { Glyph = "\uE70E" } };
        moveUp.Click += (_, _) =>
        {
            if (index <= 0) return;
            // For example, moving b up in [a,b,c] removes it to give [a,c] and then inserts it at
            // 0, giving [b,a,c].
            order.RemoveAt(index);
            order.Insert(index - 1, entry);
            SidebarMailboxes.Place(entry, SidebarMailboxes.Order[index - 1]);
            window.Refresh();
        };
        // Disabled at the bottom of the list, where index is Count - 1.
        var moveDown = new MenuFlyoutItem { Text = "Move Down", IsEnabled = index < order.Count - 1, Icon = new FontIcon { Glyph = "\uE70D" } };
        moveDown.Click += (_, _) =>
        {
            if (index >= order.Count - 1) return;
            // For example, moving b down in [a,b,c] gives [a,c] and then inserts it at 2, giving
            // [a,c,b].
            order.RemoveAt(index);
            order.Insert(index + 1, entry);
            SidebarMailboxes.Place(entry, SidebarMailboxes.Order[index + 1]);
            window.Refresh();
        };
        orderMenu.Items.Add(moveUp);
        orderMenu.Items.Add(moveDown);
        box.ContextFlyout = orderMenu;

        return box;
    }

    /// <summary>A mailbox entry's mark in Settings — its glyph centred in a 20-point box.</summary>
    private static FrameworkElement MailboxIcon(string entry, Brush brush)
    {
        // Known entry keys map to fixed icons; any other key falls back to the folder icon.
        var icon = entry switch
        {
            // Important draws its own mark.
            "important" => null,
            "waiting" => new Mail.ObdevelIcon?(Mail.ObdevelIcon.Waiting),
            "flagged" => Mail.ObdevelIcon.Star,
            "snoozed" => Mail.ObdevelIcon.Snooze,
            "drafts" => Mail.ObdevelIcon.Draft,
            "sent" => Mail.ObdevelIcon.Send,
            "archive" => Mail.ObdevelIcon.Archive,
            "all" => Mail.ObdevelIcon.Envelope,
            "junk" => Mail.ObdevelIcon.Spam,
            "trash" => Mail.ObdevelIcon.Trash,
            _ => Mail.ObdevelIcon.Folder,
        };
        // A null icon, which only "important" yields, takes the Important drawing; every other
        // icon is drawn at 17 points with no badge.
        var glyph = icon is { } made
            ? Mail.ObdevelIcons.View(made, 17, brush, Mail.ObdevelIconBadge.None, null, 1.5)
            : Mail.MailboxSidebar.Important(brush);
        // The fixed 20-point width keeps the names in neighbouring rows aligned whatever the
        // glyph's own width.
        return new Grid { Width = 20, Children = { SettingsWindow.Centered(glyph) } };
    }

    /// <summary>The segmented control of the Settings pages: adjacent buttons drawn as one
    /// strip, the picked segment filled and in semibold, the others lit on hover while the
    /// control is enabled; the whole strip fades when disabled.</summary>
    private static FrameworkElement Segmented<T>(IReadOnlyList<(T Value, string Title)> options,
        T selected, bool isEnabled, Action<T> pick)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        foreach (var (value, title) in options)
        {
            // The default comparer compares by value, so an enum such as SidebarAccountsMode
            // matches the selected value directly.
            var isPicked = EqualityComparer<T>.Default.Equals(value, selected);
            var label = Ui.Text(title, 11.5,
                weight: isPicked ? FontWeights.SemiBold : FontWeights.Normal,
                color: isPicked ? Ui.Primary : Ui.Secondary);
            var face = new Border
            {
                Height = 22,
                Padding = new Thickness(9, 0, 9, 0),
                CornerRadius = new CornerRadius(5),
                Child = SettingsWindow.Centered(label),
            };
            var b = new PlainButton(false)
            {
                Content = face,
                IsEnabled = isEnabled,
            };
            // The picked segment always keeps a 0.2 white fill; the others get 0.06 only while
            // hovered and enabled, and stay transparent otherwise.
            b.Draw = (hovering, _, _) => face.Background =
                Ui.Brush(isPicked ? Ui.White(0.2) : Ui.White(hovering && isEnabled ? 0.06 : 0));
            var chosen = value; // closures capture, and Segmented is generic
            // Clicking the segment already picked does nothing, so pick only fires on a real
            // change.
            b.Click += (_, _) => { if (!isPicked) pick(chosen); };
            AutomationProperties.SetName(b, title);
            row.Children.Add(b);
        }
        // The strip gets 2 points of padding around the segments and fades to 0.45 opacity when
        // disabled, on top of each button being disabled.
        return new Border
        {
            Padding = new Thickness(2),
            CornerRadius = new CornerRadius(7),
            Background = Ui.Brush(Ui.White(0.07)),
            Opacity = isEnabled ? 1 : 0.45,
            Child = row,
        };
    }

    /// <summary>One signed-in account's colour row: its colour bar, its picture, its name
    /// and address, then the preset colour dots and the custom <c>Other Colour</c> well.</summary>
    private static FrameworkElement AccountColorRow(MailAccount account, SettingsWindow window)
    {
        var id = account.Id;
        // The effective colour, used for the left bar, as the custom well's starting value and for
        // the underline.
        var color = SidebarMailboxes.ColorOf(id);
        var line = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        line.Children.Add(new Border
        {
            Width = 3,
            Height = 18,
            CornerRadius = new CornerRadius(1.5),
            Background = Ui.Brush(color),
            VerticalAlignment = VerticalAlignment.Center,
        });
        var avatar = Mail.MailRail.AccountPicture(account.Email, 22, 5);
        avatar.VerticalAlignment = VerticalAlignment.Center;
        line.Children.Add(avatar);
        var text = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        var name = Ui.Text(account.DisplayName, 13);
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        name.MaxWidth = 170;
        text.Children.Add(name);
        if (account.DisplayName != account.Email)
        {
            var address = Ui.Text(account.Email, 11, color: Ui.Secondary);
            address.TextTrimming = TextTrimming.CharacterEllipsis;
            address.MaxWidth = 170;
            text.Children.Add(address);
        }
        line.Children.Add(text);
        // The preset colours first, the custom value last; a stored '#' colour is custom.
        var stored = SidebarMailboxes.StoredColor(id);
        // A stored value starting with '#' makes preset null, so no dot is ringed and the custom
        // well gets its underline.
        var preset = stored is not null && stored.StartsWith('#') ? null
            : SidebarMailboxes.PresetOf(id);
        var dots = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        for (var i = 0; i < LabelColors.All.Length; i++)
        {
            // Copied into a local so each dot's handler stores its own index.
            var index = i;
            var (colorName, value) = LabelColors.All[i];
            // A dot is ringed only when its index equals preset, so when preset is null no dot is
            // ringed.
            dots.Children.Add(Dot(value, preset == index, colorName, RulePanelRadius, () =>
            {
                SidebarMailboxes.SetPreset(id, index);
                window.Refresh();
            }));
        }
        // Opens on the current effective colour; a picked colour is stored as custom for this
        // account.
        var custom = ColorWell(color, picked =>
        {
            SidebarMailboxes.SetCustom(id, picked);
            window.Refresh();
        }, "Other Colour", decorated: true, dot: 18, merged: false);
        var customDot = new StackPanel
        {
            Spacing = 3,
            Margin = new Thickness(4, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Children = { custom },
        };
        // The short underline marks the custom well as the active choice when no preset is picked.
        if (preset is null)
            customDot.Children.Add(new Border
            {
                Width = 14,
                Height = 2,
                CornerRadius = new CornerRadius(1),
                Background = Ui.Brush(color),
                HorizontalAlignment = HorizontalAlignment.Center,
            });
        dots.Children.Add(customDot);
        // The name column stretches, and the dots column sizes to its content.
        var grid = new Grid { MinHeight = 44, Padding = new Thickness(12, 8, 12, 8), ColumnSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(line);
        Grid.SetColumn(dots, 1);
        grid.Children.Add(dots);
        return grid;
    }

    /// <summary>A colour dot: a filled circle in the colour, ringed in the same colour when
    /// it is the picked one, as a button named and tooltipped with the colour's name.</summary>
    private static FrameworkElement Dot(Windows.UI.Color color, bool isPicked, string name, double size, Action pick)
    {
        var c = new Ellipse { Width = size, Height = size, Fill = SettingsWindow.Gradient(color) };
        // The ring is 6 points wider than the dot, leaving 3 points on each side that hold its
        // 2-point stroke and a 1-point gap.
        var ring = new Ellipse
        {
            Width = size + 6,
            Height = size + 6,
            Stroke = Ui.Brush(color),
            StrokeThickness = 2,
            Opacity = isPicked ? 1 : 0,
        };
        // The transparent background makes the whole square respond to the pointer, not just the
        // painted circles.
        var layers = new Grid
        {
            Width = size + 6,
            Height = size + 6,
            Background = Ui.Brush(Colors.Transparent),
            Children = { ring, SettingsWindow.Centered(c) },
        };
        var b = new PlainButton(true) { Content = layers };
        b.Click += (_, _) => pick();
        ToolTipService.SetToolTip(b, name);
        AutomationProperties.SetName(b, name);
        // Only the picked dot reports the "Selected" status to assistive technology.
        if (isPicked) AutomationProperties.SetItemStatus(b, "Selected");
        return b;
    }
}

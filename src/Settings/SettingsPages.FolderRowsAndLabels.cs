/*
 * Builds the settings rows for mail folders and labels, the prompts that confirm deleting them,
 * and the small widgets those rows share (the label pill, red buttons and icon buttons). Each
 * control's handler changes shared state (the selectedFolders collection, FolderVisibility.Shared
 * or MailLabels.Shared) and then calls window.Refresh(). Refresh rebuilds the page, so values
 * captured when a row was built, such as isHidden, are current whenever a handler runs. FolderRow
 * also returns its subtitle TextBlock alongside the row, so the caller can reach it.
 */
using System.Globalization;
using Obdevel.Mail;
using Obdevel.Onboarding;
using Obdevel.Platform;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using ComboBox = Microsoft.UI.Xaml.Controls.ComboBox;
using Path = Microsoft.UI.Xaml.Shapes.Path;
using Ui = Obdevel.Onboarding.Ui;
namespace Obdevel.Settings;

internal static partial class SettingsPages
{
    // The checkbox selects for bulk actions; the eye and the kebab act on this folder alone.
    static (FrameworkElement Row, TextBlock Subtitle) FolderRow(FolderNode node, bool isHidden,
        SettingsWindow window, MailAccount account)
    {
        // The null-forgiving operator means this method expects a node that carries a mailbox;
        // nothing here checks it.
        var mailbox = node.Mailbox!;
        var id = account.Id;
        // Hidden because an ancestor is hidden, so this row can't override it. The dim still shows it's hidden.
        var isHiddenByParent = isHidden && !FolderVisibility.Shared.IsHidden(node.Path, id);
        // Six columns in order: checkbox, folder icon, name and subtitle (the only star column, so
        // it takes the spare width), message count, eye and actions.
        var row = new Grid { MinHeight = 40, Padding = new Thickness(8, 4, 10, 4), ColumnSpacing = 8 };
        for (var index = 0; index < 6; index++)
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = index == 2
                ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });

        // The tick is read from the shared selectedFolders collection, so a selection survives the
        // rebuild that every Refresh does.
        var check = new CheckBox
        {
            IsChecked = selectedFolders.Contains(node.Path),
            MinWidth = 0,
            Padding = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center
        };
        check.Click += delegate
        {
            if (check.IsChecked == true) selectedFolders.Add(node.Path); else selectedFolders.Remove(node.Path);
            // Refreshing after each toggle rebuilds the page from the updated selection.
            window.Refresh();
        };
        row.Children.Add(check);

        var icon = ObdevelIcons.View(ObdevelIcon.Folder, 15, Ui.Brush(Ui.Secondary));
        icon.VerticalAlignment = VerticalAlignment.Center;
        icon.Width = 18;
        Grid.SetColumn(icon, 1);
        row.Children.Add(icon);

        var labels = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center,
            Opacity = isHidden ? 0.45 : 1 };
        var name = Ui.Text(node.Name, 13);
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        labels.Children.Add(name);
        // The subtitle is the parent path: components ["Work", "Projects", "Old"] give "Work /
        // Projects". A top-level folder gets an empty subtitle.
        var parent = string.Join(" / ", node.Components.Take(node.Components.Count - 1));
        var subtitle = Ui.Text(parent, 11.5, color: Ui.Secondary);
        subtitle.TextTrimming = TextTrimming.CharacterEllipsis;
        labels.Children.Add(subtitle);
        Grid.SetColumn(labels, 2);
        row.Children.Add(labels);

        // Only selectable mailboxes get a count. The visible number is Total with group separators
        // in the current culture, so 12345 shows as "12,345" in English; the tooltip adds the
        // unread count.
        if (mailbox.IsSelectable)
        {
            var unread = Ui.Text(mailbox.Total.ToString("N0", CultureInfo.CurrentCulture), 13, color: Ui.Secondary);
            unread.VerticalAlignment = VerticalAlignment.Center;
            ToolTipService.SetToolTip(unread, $"{mailbox.Total} messages, {mailbox.Unread} unread");
            Grid.SetColumn(unread, 3);
            row.Children.Add(unread);
        }

        // The tooltip explains the inherited case, since the button is disabled there.
        var eye = IconButton(isHidden ? EyeSlashIcon : EyeIcon,
            help: isHiddenByParent ? "Hidden because a folder it's in is hidden"
                : isHidden ? "Show in Sidebar" : "Hide from Sidebar", action: delegate
            {
                // A second guard beside IsEnabled below, so an inherited hide is never written as
                // this folder's own setting.
                if (isHiddenByParent) return;
                // Flips only this path's own flag, using the isHidden captured when the row was
                // built.
                FolderVisibility.Shared.SetHidden(!isHidden, new[] { node.Path }, id);
                window.Refresh();
            }, color: isHidden ? Ui.Secondary : Ui.Primary);
        eye.IsEnabled = !isHiddenByParent;
        Grid.SetColumn(eye, 4);
        row.Children.Add(eye);

        // Declared before assignment so the lambda can capture the variable and anchor the menu on
        // the button itself; it is assigned before any click can run.
        PlainButton? more = null;
        // The kebab builds a fresh menu on each click.
        more = IconButton(EllipsisIcon, "Folder Actions", () => BuildFolderMenu(node, account, window).ShowAt(more));
        Grid.SetColumn(more, 5);
        row.Children.Add(more);

        // The context flyout is a separate menu instance, built once with the row.
        row.ContextFlyout = BuildFolderMenu(node, account, window);
        return (row, subtitle);
    }

    static async Task ConfirmDeleteFolders(SettingsWindow window, MailAccount account, List<string> paths)
    {
        var id = account.Id;
        var mailboxes = MailboxStore.Shared.Mailboxes(id);
        var delimiter = MailFolders.Delimiter(id);
        // For one folder the title uses the stored mailbox name; if no stored mailbox matches, it
        // decodes the path with IMAP modified UTF-7.
        var title = paths.Count == 1 ? "Delete “" + (mailboxes.FirstOrDefault(m => m.Path == paths[0])?.Name
            ?? ModifiedUtf7.Decode(paths[0])) + "”?" : $"Delete {paths.Count} folders?";
        string details;
        // Gmail gets fixed wording because deleting there removes a label and keeps the mail.
        if (account.Provider == MailProvider.Google)
            details = "Gmail keeps the mail: it stays in All Mail without this label. Folders inside go too.";
        else
        {
            // Sums Total over every stored mailbox that MailFolders.IsFolder matches against any
            // of the given paths, using the account's delimiter.
            var messages = mailboxes.Where(mailbox => paths.Any(path => MailFolders.IsFolder(mailbox.Path, path, delimiter))).Sum(mailbox => mailbox.Total);
            details = (messages == 0 ? "There's no mail in it." : $"The {messages} messages in it are deleted from the server too. This can't be undone.") + " Folders inside go too.";
        }
        // Nothing changes if the prompt is declined.
        if (await Confirm(window.PageRoot, title, details, paths.Count == 1 ? "Delete Folder" : $"Delete {paths.Count} Folders"))
        {
            await MailFolders.Delete(paths, account);
            // Deleted paths leave the selection so later bulk actions don't hold folders that are
            // gone. If Delete throws, this and the refresh are skipped.
            selectedFolders.ExceptWith(paths);
            window.Refresh();
        }
    }

    // ----- Labels -----

    static FrameworkElement Labels(SettingsWindow window)
    {
        // Default and custom labels go in separate cards, each keeping the store's order.
        var labels = MailLabels.Shared.All;
        FrameworkElement[] defaultRows = [.. labels.Where(label => label.IsDefault).Select(label => LabelRow(label, window))];
        var customRows = labels.Where(label => !label.IsDefault).Select(label => LabelRow(label, window)).ToList();
        // An empty custom card would show nothing, so a note stands in.
        if (customRows.Count == 0) customRows.Add(Note("Labels you make appear here."));

        // The editor is opened with a null label; its callback rebuilds the page. The task is
        // discarded, so the button returns at once.
        var newLabel = Button("New Label", () => _ = ShowLabelEditor(window.PageRoot,
            null, _ => window.Refresh()), PlusIcon);

        return Page(SettingsSection.Labels,
            Group(null, Card(Row(null, null, "Label new mail automatically",
                "Receipts, Promotions, Security and the other default labels are added as mail arrives. Sorted on your PC.",
                Switch(MailLabels.LabelsAutomatically, on => MailLabels.LabelsAutomatically = on)),
                Row(null, null, "Show labels in the message list",
                    "Coloured pills after each sender's name.",
                    Switch(MailLabels.ShowsInList, on => MailLabels.ShowsInList = on)),
                Row(null, null, "Show Labels in the sidebar",
                    "Off, the whole Labels section is gone from the sidebar. Labels still go on mail and stay in the Labels menu.",
                    Switch(MailLabels.ShowsSection, on => MailLabels.ShowsSection = on))), null),
            Group("Default Labels", Card(defaultRows),
                "Default labels can be renamed and recoloured. Labels hidden from the sidebar still go on mail and stay in the Labels menu."),
            GroupWithFooter("Your Labels", Card([.. customRows]),
                "Labels are kept on this PC.", newLabel));
    }

    static FrameworkElement LabelRow(MailLabel label, SettingsWindow window)
    {
        // Read once while building; the eye flips it and Refresh rebuilds the row.
        var isHidden = MailLabels.Shared.IsHidden(label.Key);
        var eye = IconButton(isHidden ? EyeSlashIcon : EyeIcon, isHidden ? "Show in Sidebar" : "Hide from Sidebar",
            () => { MailLabels.Shared.SetHidden(label.Key, !isHidden); window.Refresh(); },
            isHidden ? Ui.Secondary : Ui.Primary);

        var buttons = new List<FrameworkElement> { eye,
            Button("Edit", () => _ = ShowLabelEditor(window.PageRoot, label, null, window.Refresh), PencilIcon) };
        // Default labels can be edited and hidden but have no Delete button.
        if (!label.IsDefault)
            buttons.Add(RedButton("Delete", () => _ = ConfirmDeleteLabel(window, label), TrashIcon));

        // Two columns: the star column holds icon, name and pill; the auto column holds the
        // buttons.
        var row = new Grid { MinHeight = 44, Padding = new Thickness(12, 8, 12, 8), ColumnSpacing = 10 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var left = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10,
            VerticalAlignment = VerticalAlignment.Center, Opacity = isHidden ? 0.45 : 1 };
        var icon = ObdevelIcons.View(ObdevelIcon.Tag, 20, Ui.Brush(label.Color));
        icon.VerticalAlignment = VerticalAlignment.Center;
        left.Children.Add(icon);
        var name = Ui.Text(label.Name, 13);
        name.VerticalAlignment = VerticalAlignment.Center;
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        left.Children.Add(name);
        // A preview pill in the label's colour, slightly faded.
        var pill = Pill(label.Name, label.Color);
        pill.Opacity = 0.9;
        left.Children.Add(pill);
        row.Children.Add(left);

        var actions = Inline([.. buttons]);
        actions.Margin = new Thickness(12, 0, 0, 0);
        Grid.SetColumn(actions, 1);
        row.Children.Add(actions);

        return row;
    }

    // The label colour behind, lightened for the text.
    static Border Pill(string text, Windows.UI.Color color)
    {
        // Text uses the label colour moved 45% of the way to white, so it reads on the tinted
        // background.
        var label = Ui.Text(text, 10.5, FontWeights.Medium, Mix(color, Microsoft.UI.Colors.White, 0.45));
        label.VerticalAlignment = VerticalAlignment.Center;
        // Background alpha 56 is about 22% and border alpha 77 about 30% of the label colour.
        return new Border
        {
            Height = RulePanelRadius, Padding = new Thickness(6, 0, 6, 0), CornerRadius = new CornerRadius(4),
            Background = Ui.Brush(Windows.UI.Color.FromArgb(56, color.R, color.G, color.B)),
            BorderBrush = Ui.Brush(Windows.UI.Color.FromArgb(77, color.R, color.G, color.B)),
            BorderThickness = new Thickness(1),
            VerticalAlignment = VerticalAlignment.Center, Child = label
        };
    }

    /// <summary>
    /// Per-channel linear blend with alpha forced to 255: with a.R = 200, b.R = 255 and amount
    /// 0.45, R = 200 + 55 × 0.45 = 224.75, which rounds to 225. With amount in 0..1 each channel
    /// stays within 0..255.
    /// </summary>
    static Windows.UI.Color Mix(Windows.UI.Color a, Windows.UI.Color b, double amount) => Windows.UI.Color.FromArgb(255,
        (byte)Math.Round(a.R + (b.R - a.R) * amount), (byte)Math.Round(a.G + (b.G - a.G) * amount),
        (byte)Math.Round(a.B + (b.B - a.B) * amount));

    static async Task ConfirmDeleteLabel(SettingsWindow window, MailLabel label)
    {
        // The label is removed only after the user confirms.
        if (await Confirm(window.PageRoot, "Delete “" + label.Name + "”?", "It's taken off every message. The messages themselves stay where they are.", "Delete Label"))
        {
            MailLabels.Shared.Delete(label.Key);
            window.Refresh();
        }
    }

    /// <summary>
    /// A small grey caption stacked above the field; top adds space above the pair.
    /// </summary>
    static FrameworkElement Labelled(string title, FrameworkElement field, double spacing = 6, double top = 0) => new StackPanel
    { Spacing = spacing, Margin = new Thickness(0, top, 0, 0), Children = { Ui.Text(title, 12, FontWeights.SemiBold, Ui.Secondary), field } };

    static FrameworkElement GroupWithFooter(string header, FrameworkElement card, string footer,
        params FrameworkElement[] buttons)
    {
        // The cast relies on Group returning a StackPanel, so the footer row can be appended as
        // its last child.
        var group = (StackPanel)Group(header, card);
        var row = new Grid { Margin = new Thickness(10, 0, 0, 0), ColumnSpacing = 8 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The footer text sits in the star column and wraps; without a footer the buttons still go
        // to the right-hand column.
        if (footer is not null)
        {
            var text = Ui.Text(footer, 12, color: Ui.Secondary);
            text.TextWrapping = TextWrapping.Wrap;
            text.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(text);
        }
        var actions = Inline(buttons);
        Grid.SetColumn(actions, 1);
        row.Children.Add(actions);
        group.Children.Add(row);
        return group;
    }

    // A button with its text and icon in red.
    static PlainButton RedButton(string title, Action action, string? icon = null)
    {
        var button = Button(title, action, icon);
        // Reaches into Button's content expecting a Border holding a StackPanel; any other shape
        // returns the button with its normal colours.
        if (button.Content is Border border && border.Child is StackPanel stack)
            foreach (var child in stack.Children)
                switch (child)
                {
                    // TextBlock must be matched first, since it is also a FrameworkElement and
                    // would otherwise fall into the icon case.
                    case TextBlock text: text.Foreground = Ui.Brush(Palette.Red); break;
                    case FrameworkElement iconView: SetStroke(iconView, Palette.Red); break;
                }
        return button;
    }

    static void SetStroke(DependencyObject element, Windows.UI.Color color)
    {
        // Recurses through Viewbox children and Panel children, recolouring the stroke of every
        // Path it reaches; other element types are left as they are.
        if (element is Path path) path.Stroke = Ui.Brush(color);
        if (element is Viewbox { Child: { } child }) SetStroke(child, color);
        if (element is Panel panel) foreach (var each in panel.Children) SetStroke(each, color);
    }

    // A toolbar icon button: 26pt square with a 15pt glyph.
    static PlainButton IconButton(string icon, string help, Action action, Windows.UI.Color? color = null)
    {
        // A fixed 26×26 box keeps every icon button the same size whatever the glyph.
        var box = new Border { Width = 26, Height = 26, CornerRadius = new CornerRadius(6) };
        var glyph = Mail.MailTopBar.Stroked(icon, 15, Ui.Brush(color ?? Ui.Primary));
        glyph.HorizontalAlignment = HorizontalAlignment.Center;
        glyph.VerticalAlignment = VerticalAlignment.Center;
        box.Child = glyph;
        var button = new PlainButton(false)
        {
            Content = box,
            Draw = (hovering, _, enabled) =>
            {
                // Hover shows a 10% white wash only while enabled; disabled buttons fade to 35%
                // opacity.
                box.Background = Ui.Brush(Ui.White(hovering && enabled ? 0.1 : 0));
                box.Opacity = enabled ? 1 : 0.35;
            }
        };
        button.Click += (_, _) => action();
        ToolTipService.SetToolTip(button, help);
        // The help text also serves as the accessible name, since the button has no visible text.
        AutomationProperties.SetName(button, help);
        return button;
    }
}

/*
 * Builds the wide header of the message list and runs the bulk actions it offers on the ticked
 * messages. The header has a select-all box, the title and counts, a selection pill shown only
 * while messages are ticked, the list's own actions and a pager. The `ticked` set is the shared
 * state: `SelectAllBox`, `ToggleAll`, `SelectionActions` and `BulkMoveMenu` all read it when the
 * header is built. Ticking all rows rebuilds the header through `BuildHeader`, so the pill and the
 * move menu match the new selection. Each bulk action clears the ticks and shows its notice first,
 * then sends one store call per account for its messages.
 */
using System.Globalization;
using Obdevel.Onboarding;
using Obdevel.Platform;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Obdevel.Mail;

/// <summary>The right-hand pane: inbox, starred, drafts, a folder, a label, or a search.</summary>
internal sealed partial class MessageList : UserControl
{
    /// <summary>One step of a bulk action across the ticked messages, one request per account and mailbox.</summary>
    private async void Bulk(SwipeAction action)
    {
        // Captured before `ClearTicks` below empties the selection; the rest of the method works
        // only on this list.
        var ticked = TickedMessages();
        if (ticked.Count == 0) return;
        // Computed over every ticked message across all accounts, so a toggle goes one way for
        // all: if 2 of 3 are read, `allRead` is false and all 3 are marked read.
        var allRead = ticked.All(m => m.IsSeen);
        var allStarred = ticked.All(m => m.IsFlagged);
        // Only the moving actions get a notice, and it is shown before any server call, so a
        // failure later adds an error notice after it.
        var notice = action switch { SwipeAction.Archive => "Archived", SwipeAction.Delete => "Deleted", SwipeAction.Junk => "Moved to Junk", _ => null };
        ClearTicks();
        if (notice != null) Notice?.Invoke(this, (notice, false));
        // Each account's messages go to the store together; the catch sits inside the loop, so a
        // failure in one account does not stop the others.
        foreach (var group in ticked.GroupBy(m => m.AccountId))
        {
            var account = AccountStore.Shared.Accounts.FirstOrDefault(a => a.Id == group.Key);
            // Messages whose account is no longer in the store are skipped without a notice.
            if (account == null) continue;
            var some = group.ToList();
            var folders = mailboxes.Mailboxes(account.Id);
            try
            {
                switch (action)
                {
                    case SwipeAction.ToggleRead: await store.SetSeen(account, some, !allRead); break;
                    case SwipeAction.Flag: await store.SetFlagged(account, some, !allStarred); break;
                    case SwipeAction.Archive:
                        // Falls back to the account's All-role folder when there is no Archive
                        // folder; with neither, only the error notice is shown.
                        if ((folders.FirstOrDefault(m => m.Role == MailboxRole.Archive) ?? folders.FirstOrDefault(m => m.Role == MailboxRole.All)) is { } archive) await store.Move(account, some, archive.Path);
                        else Notice?.Invoke(this, ("This account has no Archive folder.", true));
                        break;
                    case SwipeAction.Junk:
                        if (folders.FirstOrDefault(m => m.Role == MailboxRole.Junk) is { } junk) await store.Move(account, some, junk.Path);
                        break;
                    case SwipeAction.Delete:
                        var trash = folders.FirstOrDefault(m => m.Role == MailboxRole.Trash);
                        // With no Trash folder, `trash == null` makes every message count as
                        // already in Trash, so the whole group is deleted for good rather than
                        // moved.
                        var inTrash = some.Where(m => trash == null || m.MailboxPath == trash.Path).ToList(); // a message already in Trash goes for good
                        if (inTrash.Count > 0) await store.DeleteForever(account, inTrash);
                        var rest = some.Except(inTrash).ToList();
                        // The remaining messages are moved only when a Trash folder exists; with
                        // none, `rest` is already empty.
                        if (rest.Count > 0 && trash != null) await store.Move(account, rest, trash.Path);
                        break;
                }
                // Folder lists are refreshed only after actions that change which folder holds a
                // message.
                if (action is SwipeAction.Archive or SwipeAction.Delete or SwipeAction.Junk) mailboxes.Refresh(account);
            }
            catch (Exception e)
            {
                // An `AccountException` shows its own message; any other error shows the generic
                // text. Each source folder is then refreshed so the list shows what the server
                // holds.
                Notice?.Invoke(this, (e is AccountException ? e.Message : "Couldn't change that on the server. It's shown as it is there.", true));
                foreach (var folder in some.Select(m => m.MailboxPath).Distinct()) store.Refresh(account, folder);
            }
        }
    }

    /// <summary>Bulk Move To: the account's other folders, one request per account (a folder needs a single account).</summary>
    private MenuFlyout BulkMoveMenu()
    {
        // The menu is built along with the header, so it reflects the messages that were ticked at
        // that time.
        var menu = new MenuFlyout();
        var ticked = TickedMessages();
        var accounts = ticked.Select(m => m.AccountId).Distinct().ToList();
        // Messages ticked from two or more accounts give no account, and the menu holds only a
        // disabled hint.
        var account = accounts.Count == 1 ? AccountStore.Shared.Accounts.FirstOrDefault(a => a.Id == accounts[0]) : null;
        if (account == null)
        {
            menu.Items.Add(new MenuFlyoutItem { Text = "Pick messages from one account to move them", IsEnabled = false });
            return menu;
        }
        // Non-selectable folders and the All-role folder are left out; the rest are ordered by
        // `MailboxRoles.SortOrder` of their role.
        foreach (var folder in mailboxes.Mailboxes(account.Id).Where(m => m.IsSelectable && m.Role != MailboxRole.All).OrderBy(m => MailboxRoles.SortOrder(m.Role)))
        {
            // The Flagged-role folder is listed as "Starred", but the notice below still uses its
            // `Title`.
            var item = new MenuFlyoutItem { Text = folder.Role == MailboxRole.Flagged ? "Starred" : folder.Title };
            item.Click += async (_, _) =>
            {
                var some = ticked.Where(m => m.AccountId == account.Id).ToList();
                // Ticks are cleared and the notice shown before the move is awaited, matching
                // `Bulk`.
                ClearTicks();
                Notice?.Invoke(this, ($"Moved to {folder.Title}", false));
                try { await store.Move(account, some, folder.Path); mailboxes.Refresh(account); }
                catch (AccountException e) { Notice?.Invoke(this, (e.Message, true)); foreach (var folder in some.Select(m => m.MailboxPath).Distinct()) store.Refresh(account, folder); }
                catch (Exception) { Notice?.Invoke(this, ("Couldn't change that on the server. It's shown as it is there.", true)); foreach (var folder in some.Select(m => m.MailboxPath).Distinct()) store.Refresh(account, folder); }
            };
            menu.Items.Add(item);
        }
        return menu;
    }

    // The count plus page button, or the selection actions, across the title line: one header in both states.
    private void BuildWideHeader(Dictionary<string, int> tabUnread)
    {
        // The Spark row style uses its own header and none of the layout below.
        if (RowStyle == ListStyle.Spark) { header.Children.Add(SparkHeader()); return; }
        var line = new Grid { Height = 64, Padding = new Thickness(16, 0, 16, 0), ColumnSpacing = 8 };
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); // the select-all box
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); // the title and the count
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); // the selection actions
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); // the list's actions
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); // the pager
        var box = SelectAllBox();
        box.Margin = new Thickness(8, 14, 2, 0); // flush with the rows' checkboxes; 14 down so it sits level with the title block
        box.VerticalAlignment = VerticalAlignment.Top;
        line.Children.Add(box);
        var titleBlock = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        line.Children.Add(titleBlock);
        var titleLine = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        titleBlock.Children.Add(titleLine);
        // The tag icon takes the colour of the label named by the text after the last "|label:" in
        // `Identity`; without a match it falls back to 60% white.
        if (source.Kind == ListKind.Label) titleLine.Children.Add(ObdevelIcons.View(ObdevelIcon.Tag, 20, Ui.Brush(MailLabels.Shared.Label(source.Identity.Split("|label:").LastOrDefault())?.Color ?? Ui.White(0.6))));
        var title = Ui.Text(source.Title, 17, FontWeights.Bold);
        title.TextTrimming = TextTrimming.CharacterEllipsis;
        title.TextWrapping = TextWrapping.NoWrap;
        titleLine.Children.Add(title);
        var counts = Ui.Text(Counts(), 12, color: Ui.Secondary);
        counts.TextTrimming = TextTrimming.CharacterEllipsis;
        counts.TextWrapping = TextWrapping.NoWrap;
        titleBlock.Children.Add(counts);
        (wideTitle, wideCounts) = (title, counts);
        Grid.SetColumn(titleBlock, 1);
        FrameworkElement? selection = null;
        if (ticked.Count > 0)
        {
            selection = SelectionActions();
            selection.Margin = new Thickness(8, 0, 0, 0);
            Grid.SetColumn(selection, 2);
            line.Children.Add(selection);
        }
        FrameworkElement? actions = null;
        // Label lists get no list actions, so column 4 stays empty for them.
        if (source.Kind != ListKind.Label)
        {
            actions = Actions(true);
            Grid.SetColumn(actions, 4);
            line.Children.Add(actions);
        }
        var pager = Pager();
        Grid.SetColumn(pager, 5);
        line.Children.Add(pager);
        // The room left for the title is the line's width minus its 16 + 16 padding, the
        // selection, actions and pager widths, and 24 more.
        line.SizeChanged += (_, e) => SetTitleRoom(e.NewSize.Width - 32 -
            (selection?.ActualWidth ?? 0) - (actions?.ActualWidth ?? 0) - pager.ActualWidth - 24);
        // When the pager or the selection pill resizes, the title block's current width is passed
        // as its room.
        pager.SizeChanged += (_, _) => SetTitleRoom(titleBlock.ActualWidth);
        if (selection != null) selection.SizeChanged += (_, _) => SetTitleRoom(titleBlock.ActualWidth);
        header.Children.Add(line);
        // The tab strip is added under the title line only when the list has tabs and no filter is
        // set.
        if (HasTabs && !filter.HasValue)
            header.Children.Add(Tabs(tabUnread));
    }

    /// <summary>The select-all square: empty, partial, or full, by how many of the shown rows are ticked.</summary>
    private PlainButton SelectAllBox()
    {
        var shown = shownKeys();
        var done = shown.Count(ticked.Contains);
        // 0 means none of the shown rows are ticked, 2 means all of them, and 1 means some: 3 of
        // 10 ticked gives 1.
        var state = done == 0 ? 0 : done == shown.Count ? 2 : 1;
        var box = new PlainButton(false) { Content = TickBox(state, 20), VerticalAlignment = VerticalAlignment.Center };
        // The label depends on whether anything is ticked at all, even on rows not shown, which
        // matches `ToggleAll` clearing every tick.
        var label = ticked.Count == 0 ? "Select All on This Page (Ctrl+A)" : "Deselect All (Ctrl+A)";
        box.Click += (_, _) => ToggleAll();
        // With no rows shown the box is disabled.
        box.IsEnabled = shown.Count > 0;
        ToolTipService.SetToolTip(box, label);
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(box, label);
        return box;
    }

    /// <summary>
    /// Gives an empty list when no rows are shown.
    /// </summary>
    private List<string> shownKeys() => shown.Count > 0 ? [.. shown.Select(r => r.Key)] : [];

    /// <summary>Ctrl+A: all the shown rows ticked, or none back; false outside a list, so the box keeps the key.</summary>
    internal bool ToggleAll()
    {
        // Returning false in card style or while the list is covered leaves Ctrl+A to whatever
        // else handles it.
        if (RowStyle == ListStyle.Card || IsCovered) return false;
        // Any existing tick makes Ctrl+A clear all ticks rather than tick the remaining rows.
        if (ticked.Count > 0) ClearTicks();
        else
        {
            foreach (var row in shown) ticked.Add(row.Key);
            // Each row redraws its tick, and the header is rebuilt so the selection pill appears.
            foreach (var row in shown) row.Draw();
            BuildHeader(Listing().Unread);
        }
        return true;
    }

    /// <summary>A tick square: empty, or in the accent with a white dash or checkmark.</summary>
    private static FrameworkElement TickBox(int state, double frame)
    {
        // State 0 draws a thin outline on a clear fill; states 1 and 2 draw a filled accent square
        // with no border.
        var mark = new Border { Width = 15, Height = 15, CornerRadius = new CornerRadius(3.5),
            BorderThickness = new Thickness(state == 0 ? 1.3 : 0), BorderBrush = Ui.Brush(Ui.White(0.3)),
            Background = Ui.Brush(state == 0 ? Colors.Transparent : Ui.Accent),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        // State 2 draws a checkmark and state 1 a horizontal dash.
        if (state > 0) mark.Child = Stroked(state == 2 ? "M6,12.5 L10.5,17 L18.5,7.5" : "M7,12 L17,12", 13, Ui.Brush(Colors.White));
        // The transparent background makes the whole frame respond to the pointer, not just the
        // 15-pixel square.
        return new Grid
        {
            Width = frame, Height = frame, Background = Ui.Brush(Colors.Transparent),
            Children = { mark },
        };
    }

    private FrameworkElement SelectionActions()
    {
        var ticked = TickedMessages();
        var allRead = ticked.All(m => m.IsSeen);
        var allStarred = ticked.All(m => m.IsFlagged);
        var count = Ui.Text(ticked.Count == 1 ? "1 selected" : $"{ticked.Count} selected", 12, FontWeights.Medium, color: Ui.Secondary);
        count.VerticalAlignment = VerticalAlignment.Center;
        count.Margin = new Thickness(10, 0, 4, 0);
        var move = MessageReader.Button(p => ObdevelIcons.View(ObdevelIcon.MoveToFolder, 18, p), "Move To", () => { }, false);
        // The move flyout is built now, from the messages ticked when the header is built.
        move.Flyout = BulkMoveMenu();
        return MessageReader.Pill([
            count,
            MessageReader.Button(p => ObdevelIcons.View(ObdevelIcon.Archive, 18, p), "Archive (E)", () => Bulk(SwipeAction.Archive), false),
            MessageReader.Button(p => ObdevelIcons.View(ObdevelIcon.Spam, 18, p), "Report as Spam", () => Bulk(SwipeAction.Junk), false),
            MessageReader.Button(p => ObdevelIcons.View(ObdevelIcon.Trash, 18, p), "Delete (Del)", () => Bulk(SwipeAction.Delete), false),
            MessageReader.Button(p => ObdevelIcons.View(ObdevelIcon.Envelope, 18, p, allRead ? ObdevelIconBadge.Dot : ObdevelIconBadge.None, Ui.Brush(Background)), allRead ? "Mark as Unread" : "Mark as Read", () => Bulk(SwipeAction.ToggleRead), false),
            MessageReader.Button(p => ObdevelIcons.View(ObdevelIcon.Star, 18, p), allStarred ? "Unstar" : "Star", () => Bulk(SwipeAction.Flag), allStarred),
            move]);
    }

    private FrameworkElement Pager()
    {
        // Integer division gives a zero-based page index: `pageFirst` 100 with a page size of 50
        // is page 2.
        var page = pageFirst / LinePageSize;
        // An empty total shows no text. Otherwise `pageFirst` 50, `pageCount` 50 and `pageTotal`
        // 1234 read "51–100 of 1,234"; an empty page starts its range at `pageFirst`. A "+" is
        // added when `pageHasOlder` is set.
        var words = pageTotal == 0 ? "" :
            $"{(pageCount == 0 ? pageFirst : pageFirst + 1).ToString("N0", CultureInfo.CurrentCulture)}–{(pageFirst + pageCount).ToString("N0", CultureInfo.CurrentCulture)}" +
            $" of {pageTotal.ToString("N0", CultureInfo.CurrentCulture)}{(pageHasOlder ? "+" : "")}";
        var count = Ui.Text(words, 12, FontWeights.Medium, color: Ui.Secondary);
        count.VerticalAlignment = VerticalAlignment.Center;
        count.Margin = new Thickness(10, 0, 4, 0);
        pagerWords = count;
        var newer = MessageReader.Button(p => ObdevelIcons.View(ObdevelIcon.ChevronLeft, 16, p), "Newer", () => GoToPage(page - 1), false);
        var older = MessageReader.Button(p => ObdevelIcons.View(ObdevelIcon.ChevronRight, 16, p), "Older", () => GoToPage(page + 1), false);
        if (page == 0) { newer.IsEnabled = false; newer.Opacity = 0.4; }
        // Older is disabled once the next page would start at or past the total and nothing older
        // is known: `pageFirst` 50, size 50, total 100 disables it.
        if (pageFirst + LinePageSize >= pageTotal && !pageHasOlder) { older.IsEnabled = false; older.Opacity = 0.4; }
        return MessageReader.Pill([count, newer, older]);
    }
}

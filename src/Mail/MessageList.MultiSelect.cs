using Obdevel.Platform;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;

namespace Obdevel.Mail;

/// <summary>The list of messages.</summary>
sealed partial class MessageList : UserControl
{
    /// <summary>Picks every row between two positions, both included, and highlights the last one.</summary>
    void PickRun(int from, int to)
    {
        picked.Clear();
        // The order of from and to does not matter; the run is the same either way, but the
        // highlight always goes to "to".
        for (int i = Math.Min(from, to); i <= Math.Max(from, to); i++) picked.Add(shown[i].Key);
        selected = shown[to].Key;
        RedrawAll();
        Focus(FocusState.Programmatic);
        Announce();
    }

    /// <summary>Expands the selected run from where it started, or starts one from the highlighted row when there is none.</summary>
    bool ExtendSelection(int step)
    {
        int current = shown.FindIndex(r => r.Key == selected);
        if (current < 0) return false;
        // Clamping keeps the step inside the list, so pressing past the first or last row repeats
        // the end row instead of failing.
        int to = Math.Clamp(current + step, 0, shown.Count - 1);
        // The anchor is kept from the first extension, so repeated steps grow or shrink the run
        // around the same start; an anchor no longer shown falls back to the current row.
        int from = anchor is null ? -1 : shown.FindIndex(r => r.Key == anchor);
        PickRun(from < 0 ? current : from, to);
        shown[to].View.StartBringIntoView(new BringIntoViewOptions { AnimationDesired = false, VerticalAlignmentRatio = double.NaN });
        return true;
    }

    /// <summary>Selects every row, or clears the selection if they are all selected already.</summary>
    internal void SelectAll()
    {
        if (shown.Count == 0) return;
        // A second Select All on an already fully picked list works as a toggle and clears it.
        if (shown.All(r => IsPicked(r.Key))) { ClearSelection(); return; }
        picked.Clear();
        foreach (Row r in shown) picked.Add(r.Key);
        // An existing highlight and anchor are kept, so a later extension still starts from where
        // the user was.
        selected ??= shown[0].Key;
        anchor ??= selected;
        RedrawAll();
        Announce();
    }

    /// <summary>
    /// Performs an action on several messages at once, grouped by account so each account's part runs on its own.
    /// Failing on any one account leaves the rest done.
    /// </summary>
    internal void PerformMany(SwipeAction action, IReadOnlyList<MessageSummary> messages, FrameworkElement anchorElement)
    {
        // A single message goes through Perform, so the bulk notices and per-account grouping
        // below apply only to two or more messages.
        if (messages.Count == 1) { Perform(action, messages[0], anchorElement); return; }
        // Groups whose account is no longer in the account store are dropped, so their messages
        // are silently skipped by every action except Move.
        List<(MailAccount account, IReadOnlyList<MessageSummary> items)> groups = [.. messages.GroupBy(m => m.AccountId)
            .Select(g => (account: AccountStore.Shared.Accounts.FirstOrDefault(a => a.Id == g.Key), items: (IReadOnlyList<MessageSummary>)[.. g]))
            .Where(g => g.account is not null)
            .Select(g => (g.account!, g.items))];
        switch (action)
        {
        case SwipeAction.ToggleRead:
        {
            // Any unread message makes the whole selection read; only an all-read selection
            // becomes unread. Starring below follows the same rule.
            bool allRead = messages.All(m => m.IsSeen);
            foreach (var (account, items) in groups) RunMany(account, items, () => store.SetSeen(account, items, !allRead));
            break;
        }
        case SwipeAction.Flag:
        {
            bool allStarred = messages.All(m => m.IsFlagged);
            foreach (var (account, items) in groups) RunMany(account, items, () => store.SetFlagged(account, items, !allStarred));
            break;
        }
        case SwipeAction.Archive:
        {
            // Without an Archive mailbox the All mailbox is used; an account with neither is left as it is.
            int done = 0;
            foreach (var (account, items) in groups)
            {
                var boxes = mailboxes.Mailboxes(account.Id);
                var archive = boxes.FirstOrDefault(m => m.Role == MailboxRole.Archive) ?? boxes.FirstOrDefault(m => m.Role == MailboxRole.All);
                if (archive is null) continue;
                done += items.Count;
                RunMany(account, items, () => store.Move(account, items, archive.Path), refresh: true);
            }
            // The count is taken before the server answers, so "Archived 3 messages" can show even
            // when an account's move later fails and RunMany posts its own notice.
            Notice?.Invoke(this, done > 0 ? (done == 1 ? "Archived" : $"Archived {done} messages", false) : ("This account has no Archive folder.", true));
            break;
        }
        case SwipeAction.Delete:
        {
            // Messages already in Trash, or in an account without one, are deleted for good; the rest move to Trash.
            int moved = 0, purged = 0;
            foreach (var (account, items) in groups)
            {
                MailboxInfo? trash = mailboxes.Mailboxes(account.Id).FirstOrDefault(m => m.Role == MailboxRole.Trash);
                // With no Trash, every message lands here and moving stays empty, so the trash!
                // dereference below is only reached when trash exists.
                List<MessageSummary> gone = [.. items.Where(m => trash is null || m.MailboxPath == trash.Path)];
                List<MessageSummary> moving = [.. items.Where(m => !gone.Contains(m))];
                if (gone.Count > 0)
                {
                    purged += gone.Count;
                    RunMany(account, gone, () => store.DeleteForever(account, gone));
                }
                if (moving.Count > 0)
                {
                    moved += moving.Count;
                    RunMany(account, moving, () => store.Move(account, moving, trash!.Path), refresh: true);
                }
            }
            // When some messages moved and others were purged, only the move is reported; the
            // purge count is shown only if nothing moved.
            if (moved > 0) Notice?.Invoke(this, (moved == 1 ? "Moved to Trash" : $"Moved {moved} messages to Trash", false));
            else if (purged > 0) Notice?.Invoke(this, (purged == 1 ? "1 email deleted" : $"{purged} emails deleted", false));
            break;
        }
        case SwipeAction.Junk:
        {
            // The direction is decided once for the whole selection: only when every message sits
            // in a Junk mailbox do they all go to Inbox; one message elsewhere sends all of them
            // to Junk.
            bool fromJunk = groups.All(g => g.items.All(m => mailboxes.Mailboxes(g.account.Id).FirstOrDefault(b => b.Path == m.MailboxPath)?.Role == MailboxRole.Junk));
            int done = 0;
            foreach (var (account, items) in groups)
            {
                var boxes = mailboxes.Mailboxes(account.Id);
                MailboxInfo? target = fromJunk ? boxes.FirstOrDefault(m => m.Role == MailboxRole.Inbox) : boxes.FirstOrDefault(m => m.Role == MailboxRole.Junk);
                if (target is null) continue;
                done += items.Count;
                RunMany(account, items, () => store.Move(account, items, target.Path), refresh: true);
            }
            Notice?.Invoke(this, done == 0 ? ("This account has no Junk folder.", true)
                : (fromJunk ? "Moved to Inbox" : done == 1 ? "Moved to Junk" : $"Moved {done} messages to Junk", false));
            break;
        }
        case SwipeAction.Move:
        {
            var flyout = new MenuFlyout();
            AddMoveItems(flyout.Items, messages);
            // The flyout opens only when MoveTargets offers somewhere to go, so accounts sharing
            // no roles or folders get no menu.
            if (flyout.Items.Count > 0) flyout.ShowAt(anchorElement);
            break;
        }
        }
    }

    /// <summary>Where a move can go, with a selector per account; empty when none.</summary>
    List<(string title, Func<Guid, string?> path)> MoveTargets(IReadOnlyList<MessageSummary> messages)
    {
        List<MailboxInfo> Boxes(Guid id) => [.. mailboxes.Mailboxes(id)];

        List<Guid> accounts = [.. messages.Select(m => m.AccountId).Distinct()];
        if (accounts.Count == 0) return [];
        // One account: its own mailboxes, with the roles spelled out.
        if (accounts.Count == 1)
        {
            // When all the messages are in one mailbox, that mailbox isn't offered.
            List<string> current = [.. messages.Select(m => m.MailboxPath).Distinct()];
            // Named roles come first in their usual order, with plain folders after them.
            return [.. Boxes(accounts[0]).Where(m => current.Count != 1 || current[0] != m.Path).OrderBy(m => m.Role == MailboxRole.Other ? 1 : 0).ThenBy(m => MailboxRoles.SortOrder(m.Role)).Select(m =>
                (m.Role == MailboxRole.Flagged ? "Starred" : m.Title, (Func<Guid, string?>)(_ => m.Path)))];
        }
        // Several accounts: the roles every account has, each found at that account's own path.
        List<List<MailboxInfo>> each = [.. accounts.Select(Boxes)];
        List<(string, Func<Guid, string?>)> list = [];
        foreach (MailboxRole role in new[] { MailboxRole.Inbox, MailboxRole.Archive, MailboxRole.Junk, MailboxRole.Trash })
        {
            // A role is offered only when every account has it; the first account's title labels
            // it, and each account resolves its own path when clicked.
            if (!each.All(boxes => boxes.Any(m => m.Role == role))) continue;
            MailboxInfo? box = each[0].FirstOrDefault(m => m.Role == role);
            if (box is null) continue;
            Func<Guid, string?> match = id => mailboxes.Mailboxes(id).FirstOrDefault(m => m.Role == role)?.Path;
            list.Add((box.Title, match));
        }
        // Plain folders come from the first account only and carry its fixed path, so other
        // accounts get that same path and messages already there are skipped.
        foreach (MailboxInfo box in each[0].Where(m => m.Role == MailboxRole.Other))
        {
            string path = box.Path;
            list.Add((box.Title, _ => path));
        }
        return list;
    }

    void AddMoveItems(IList<MenuFlyoutItemBase> items, IReadOnlyList<MessageSummary> messages)
    {
        foreach (var (title, path) in MoveTargets(messages))
        {
            var item = new MenuFlyoutItem { Text = title };
            item.Click += (_, _) => MoveAll(messages, path, title);
            items.Add(item);
        }
    }

    /// <summary>Moves mail to wherever <paramref name="path"/> says for its own account, so one folder can land in several accounts' copies of it; whatever an account doesn't have is left alone.</summary>
    void MoveAll(IReadOnlyList<MessageSummary> messages, Func<Guid, string?> path, string name)
    {
        int done = 0;
        foreach (var group in messages.GroupBy(m => m.AccountId))
        {
            MailAccount? account = AccountStore.Shared.Accounts.FirstOrDefault(a => a.Id == group.Key);
            string? target = account is null ? null : path(account.Id);
            if (target is null) continue;
            // Messages already in the target mailbox are left out, both from the move and from the
            // count.
            var items = group.Where(m => m.MailboxPath != target).ToList();
            if (items.Count == 0) continue;
            done += items.Count;
            RunMany(account!, items, () => store.Move(account!, items, target), refresh: true);
        }
        if (done > 0) Notice?.Invoke(this, (done == 1 ? "Moved to " + name : $"Moved {done} messages to {name}", false));
    }

    /// <summary>Runs one account's part of a bulk action, refreshing its mailboxes when asked; on failure it says so and reloads what it touched.</summary>
    async Task RunMany(MailAccount account, IReadOnlyList<MessageSummary> messages, Func<Task> change, bool refresh = false)
    {
        try
        {
            // RunMany is not awaited by its callers, so each account's change runs on its own and
            // a failure in one never stops the loop over the others.
            await change();
            if (refresh) mailboxes.Refresh(account);
        }
        catch (Exception e)
        {
            Notice?.Invoke(this, (e is AccountException ? e.Message : "Couldn't change that on the server. It's shown as it is there.", true));
            // Every mailbox the messages came from is reloaded, so the list shows the server's
            // state rather than the half-applied local one.
            foreach (string name in messages.Select(m => m.MailboxPath).Distinct()) store.Refresh(account, name);
            mailboxes.Refresh(account);
        }
    }

    /// <summary>Actions act on the whole run when the given row is among several picked ones, otherwise on that row alone.</summary>
    IReadOnlyList<MessageSummary> Targets(Row row) => IsPicked(row.Key) && picked.Count > 1 ? SelectedMessages : [row.Message];
}

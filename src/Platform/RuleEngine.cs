using System.Text.RegularExpressions;

namespace Obdevel.Platform;

/// <summary>
/// Runs mail rules over email: over the mail that has just arrived, and over a
/// whole folder when someone asks. The same engine serves both, so a rule
/// cannot behave one way on the way in and another when applied by hand.
/// </summary>
internal static partial class RuleEngine
{
    /// <summary>How long new mail can wait for the AI's answers before the email is filed without them.</summary>
    static readonly TimeSpan NewMailJudgingTime = TimeSpan.FromSeconds(20);

    /// <summary>How many messages "apply to existing mail" will ask the AI about in one go.</summary>
    public const int AiApplyLimit = 200;

    // ---- new mail -----------------------------------------------------------

    public static async Task<Outcome> ApplyToNewMail(
        MailAccount account, string path, IReadOnlyList<MessageSummary> fresh)
    {
        try
        {
            // The account filter runs first so an account with no rules of its own returns before
            // any body is read or the AI is asked.
            var rules = MailRules.Shared.Active.Where(r => r.Looks(account.Id)).ToList();
            if (rules.Count == 0 || fresh.Count == 0) return Outcome.None;

            // Copied into a list because the same records are walked several times below and
            // handed on to Perform.
            var records = fresh.ToList();
            // Read bodies only when some rule wants them - fetching the body is a
            // download, and most accounts run nothing but folder and sender rules.
            var bodies = new Dictionary<long, string>();
            if (rules.Any(r => r.NeedsBody))
                foreach (var m in records)
                    if (await Text(account, m) is { } text) bodies[m.Uid] = text;

            // The AI is asked before anything is filed, so a judgement written against
            // the InBox is still valid when the mail is where it really lands.
            // New mail is judged against a time budget, so a slow answer costs a rule
            // firing, never a message from the Inbox.
            var judged = await Judgements(records, rules, bodies,
                deadline: DateTimeOffset.Now + NewMailJudgingTime);

            var plans = records.Select(r => PlanFor(r, rules, bodies.GetValueOrDefault(r.Uid), judged.GetValueOrDefault((r.AccountId, r.Uid)), sendingMail: true))
                               .OfType<Plan>().ToList();
            if (plans.Count == 0) return Outcome.None;

            // Outcome.None builds new sets on every read, so adding to this one never touches
            // another caller's result.
            var outcome = Outcome.None;
            foreach (var p in plans)
            {
                // Anything the rules move, mark read or mute is held back from the screen.
                // AlwaysNotify only counts when none of those applied, so a moved message never
                // raises a banner.
                if (p.Mute || p.MarkRead || p.Destination != null) outcome.Muted.Add(p.Record.Uid);
                else if (p.Loud) outcome.Loud.Add(p.Record.Uid);
            }

            // Not awaited. The caller gets the Outcome at once, and the server work finishes in
            // the background. Perform reports its own failures through banners, so nothing here
            // waits on it.
            _ = Perform(plans, account, isNewMail: true);
            return outcome;
        }
        catch (Exception ex)
        {
            // Rules must never stop mail arriving. A rule that errors is skipped.
            System.Diagnostics.Debug.WriteLine($"Rule engine failed for {account.Email}: {ex.Message}");
            // Returning an empty Outcome means every fresh message shows as if no rule existed.
            return Outcome.None;
        }
    }

    /// <summary>What new mail did, so the UI can keep messages off the screen and banners off the bell.</summary>
    internal sealed record Outcome(HashSet<long> Muted, HashSet<long> Loud)
    {
        /// <summary>
        /// A property, not a field, so each caller gets its own empty sets to fill.
        /// </summary>
        public static Outcome None => new([], []);
    }

    // ---- apply a rule to existing mail --------------------------------------

    /// <summary>The folder a folder rule reads - always the Inbox.</summary>
    static string? InboxPath(Guid account)
        => MailboxStore.Shared.Mailboxes(account).FirstOrDefault(m => m.Role == MailboxRole.Inbox)?.Path
           ?? (MailboxStore.Shared.Mailboxes(account).Count == 0 ? "INBOX" : null);

    /// <summary>Mail a folder rule would look at - its Inbox for a linked account, every Inbox for all of them.</summary>
    public static List<MessageSummary> InboxMessages(MailRule rule) =>
        AccountStore.Shared.Accounts.Where(a => rule.Looks(a.Id))
            .SelectMany(a => InboxPath(a.Id) is { } path ? MessageStore.Shared.Messages(a.Id, path) : [])
            .ToList();

    /// <summary>How many messages in the InBox this folder rule currently matches - for the apply button.</summary>
    public static int InboxMatchCount(MailRule rule)
        => InboxMessages(rule).Count(m => rule.Matches(RuleMessage.Of(m, null, null, rule.UsesAI)));

    /// <summary>Runs a rule across the mail already on each mailbox: a rule's destination is the one in its own account, and the move happens over that account's own server connection.</summary>
    public static async Task<int> ApplyRule(MailRule rule)
    {
        List<Plan> plans;
        if (rule.UsesAI)
        {
            // The assistant is judged once per message, against the messages the
            // rule would act on - never the whole folder, and never again on the
            // next new message.
            if (RuleAI.JudgeProblem() is { } prompt)
            {
                App.ShowBanner(prompt);
                return 0;
            }
            // Only messages the rule's other conditions already match are sent to the AI. The
            // newest come first, so the AiApplyLimit of 200 keeps the most recent ones.
            var candidates = InboxMessages(rule).Where(m => rule.Matches(RuleMessage.Of(m, null, null, true)))
                                 .OrderByDescending(m => m.Date).Take(AiApplyLimit).ToList();
            if (candidates.Count == 0) { App.ShowBanner($"“{rule.Title}” acted on 0 emails"); return 0; }

            App.ShowBanner(candidates.Count == 1
                ? $"Asking the AI about 1 email for “{rule.Title}”"
                : $"Asking the AI about {candidates.Count} emails for “{rule.Title}”");
            // No bodies are fetched here, so existing mail is judged on what MessageSummary
            // carries.
            var judged = await Judgements(candidates, [rule], new Dictionary<long, string>());
            plans = candidates.Select(m => PlanFor(m, [rule], null, judged.GetValueOrDefault((m.AccountId, m.Uid)), sendingMail: false))
                              .OfType<Plan>().ToList();
        }
        else
        {
            // Without AI, no judgements are passed, and PlanFor drops every message the rule does
            // not match or gives nothing to do.
            plans = InboxMessages(rule).Select(m => PlanFor(m, [rule], null, null, sendingMail: false))
                        .OfType<Plan>().ToList();
        }

        // A rule that links two accounts plans its moves for one of them, so a
        // message waiting in the other account's Inbox is carried in that account's name.
        foreach (var group in plans.GroupBy(p => p.Record.AccountId))
        {
            // Plans for an account that has been removed since are skipped. The count below still
            // includes them.
            if (AccountStore.Shared.Accounts.FirstOrDefault(a => a.Id == group.Key) is { } account)
                await Perform(group.ToList(), account, isNewMail: false);
        }
        // The number reported is plans made, not moves confirmed by the server. A failed move
        // shows its own banner.
        App.ShowBanner(plans.Count == 1 ? $"“{rule.Title}” acted on 1 email" : $"“{rule.Title}” acted on {plans.Count} emails");
        return plans.Count;
    }

    /// <summary>What a rule does, spoken plainly - with the names of the folders it acts on and the account it reads.</summary>
    public static string Sentence(MailRule rule)
    {
        string? account = rule.AccountId is { } id ? AccountStore.Shared.Accounts.FirstOrDefault(a => a.Id == id)?.Email
            : rule.WorkspaceId is { } ws ? Workspaces.Shared.Group(ws)?.Name : null;
        return rule.Sentence(account, FolderName, LabelName);
    }

    public static string ActionSummary(MailRule rule) => RuleText.Capitalized(rule.ActionPhrase(FolderName, LabelName));

    /// <summary>A folder's name as its person reads it.</summary>
    public static string? FolderName(RuleAction action)
    {
        // Both the path and the account it was picked in are needed, since the same path can mean
        // different folders in different accounts.
        if (action.FolderPath is not { } path || action.FolderAccountId is not { } account) return null;
        // A folder the store doesn't know is shown by its IMAP name, decoded from modified UTF-7.
        return MailboxStore.Shared.Mailboxes(account).FirstOrDefault(m => m.Path == path)?.Title
            ?? ModifiedUtf7.Decode(path);
    }

    public static string? LabelName(RuleAction action) => MailLabels.Shared.Label(action.LabelKey)?.Name;

    // ---- what a rule would do -----------------------------------------------

    static Plan? PlanFor(MessageSummary record, List<MailRule> rules, string? body,
                         Dictionary<string, bool>? judgements, bool sendingMail)
    {
        // Judgements are keyed by description. A rule whose description has no answer is left
        // unmatched rather than guessed.
        var message = RuleMessage.Of(record, body, judgements);
        var plan = new Plan { Record = record };
        var matched = false;
        // Rules are taken in list order, and that order decides which move wins.
        foreach (var rule in rules.Where(r => r.Matches(message)))
        {
            matched = true;
            plan.RuleIds.Add(rule.Id);
            plan.RuleNames.Add(rule.Title);
            foreach (var action in rule.UsableActions) Add(action, plan, sendingMail);
            // Later rules add nothing once a matching rule stops the rest, but actions already
            // gathered from earlier rules stay.
            if (rule.StopsOtherRules) break;       // like a filter: this one wins
        }
        // A rule can match and still contribute nothing, for example a move to the folder the mail
        // is already in. Such a message gets no plan and no activity.
        return matched && !plan.IsEmpty ? plan : null;
    }

    static void Add(RuleAction action, Plan plan, bool sendingMail)
    {
        var r = plan.Record;
        switch (action.Kind)
        {
            // Only the first move, archive, trash or junk counts. A later one is ignored, so a
            // message is never moved twice. A destination equal to the current folder is dropped.
            case RuleActionKind.MoveTo when plan.Destination == null && Destination(action, r.AccountId) is { } moveTo && moveTo != r.MailboxPath:
                plan.Destination = moveTo; break;
            case RuleActionKind.Archive when plan.Destination == null && Destination(action, r.AccountId) is { } archive && archive != r.MailboxPath:
                plan.Destination = archive; break;
            case RuleActionKind.Trash when plan.Destination == null && Destination(action, r.AccountId) is { } trash && trash != r.MailboxPath:
                plan.Destination = trash; break;
            case RuleActionKind.Junk when plan.Destination == null && Destination(action, r.AccountId) is { } junk && junk != r.MailboxPath:
                plan.Destination = junk; break;
            // Copies are unlimited, but the same folder is only copied to once, and a copy into
            // the message's own folder is skipped.
            case RuleActionKind.CopyTo when FolderOf(action, r.AccountId) is { } copyTo && copyTo != r.MailboxPath && !plan.Copies.Contains(copyTo):
                plan.Copies.Add(copyTo); break;
            case RuleActionKind.MarkRead: plan.MarkRead = true; break;
            case RuleActionKind.Star: plan.Star = true; break;
            case RuleActionKind.AddLabel when action.LabelKey is { } key && !plan.Labels.Contains(key):
                plan.Labels.Add(key); break;
            // Forward and Reply are skipped when a rule is applied by hand, so applying to old
            // mail never sends anything.
            case RuleActionKind.Forward when sendingMail:                   // only for real new mail
                plan.Forwards.AddRange(RuleAction.Addresses(action.Text)); break;
            case RuleActionKind.Reply when sendingMail:
                // Trimmed, so a reply typed with surrounding blank lines is sent without them.
                plan.Replies.Add(action.Text.Trim()); break;
            case RuleActionKind.Mute: plan.Mute = true; break;
            case RuleActionKind.AlwaysNotify: plan.Loud = true; break;
        }
    }

    /// <summary>The folder an action takes mail to, in account `account` - its own account, that is, when each mailbox runs its own rules.</summary>
    static string? Destination(RuleAction action, Guid account)
    {
        var boxes = MailboxStore.Shared.Mailboxes(account);
        // Roles are looked up in this account's own mailboxes. An account with no Trash or Junk
        // folder gets no destination, and that action does nothing.
        string? Folder(MailboxRole role) => boxes.FirstOrDefault(m => m.Role == role)?.Path;
        return action.Kind switch
        {
            RuleActionKind.MoveTo => FolderOf(action, account),
            RuleActionKind.Archive => Folder(MailboxRole.Archive) ?? Folder(MailboxRole.All),
            RuleActionKind.Trash => Folder(MailboxRole.Trash),
            RuleActionKind.Junk => Folder(MailboxRole.Junk),
            _ => null,
        };
    }

    /// <summary>A folder refers to the same folder whatever mailbox rule it is used on. `account` names the account the rule reads - its own mailbox for a rule made on a mailbox, its own Inbox for a workspace rule - and there is no folder when the account has none matching: a rule never moves mail between accounts under a name the person never chose.</summary>
    public static string? FolderOf(RuleAction action, Guid account)
    {
        if (action.FolderPath is not { } path) return null;
        var selectable = MailboxStore.Shared.Mailboxes(account)
            .Where(m => m.IsSelectable).ToList();
        // A path that exists and is selectable here is used as is, whichever account it was picked
        // in.
        if (selectable.Any(m => m.Path == path)) return path;

        // With no record of where the folder was picked, or when it was picked in this same
        // account and is not selectable here, there is no destination.
        if (action.FolderAccountId is not { } folderAccount || folderAccount == account
            || MailboxStore.Shared.Mailboxes(folderAccount).FirstOrDefault(m => m.Path == path) is not { } picked)
            return null;

        // The special use is the folder's meaning, and it says where it belongs.
        if (picked.Role != MailboxRole.Other)
            return selectable.FirstOrDefault(m => m.Role == picked.Role)?.Path;

        // For anything else the name does: a folder a person made reads the same in every account.
        return selectable.FirstOrDefault(m => m.Role == MailboxRole.Other
            && string.Equals(m.Name, picked.Name, StringComparison.CurrentCultureIgnoreCase))?.Path;
    }

    // ---- carrying the plan out ----------------------------------------------

    static async Task Perform(List<Plan> plans, MailAccount account, bool isNewMail)
    {
        if (plans.Count == 0) return;
        // Activities are recorded before any server call, so they exist even if the server steps
        // below fail.
        var activities = Record(plans, account, isNewMail);

        // Labels live on this PC, so they never wait for the server.
        foreach (var key in plans.SelectMany(p => p.Labels).Distinct().ToList())
            MailLabels.Shared.Set(plans.Where(p => p.Labels.Contains(key)).Select(p => p.Record), key, true);

        var store = MessageStore.Shared;
        try
        {
            // Each step has its own try, so a failed mark-read does not stop the stars, copies or
            // moves after it.
            await store.SetSeen(account, plans.Where(p => p.MarkRead).Select(p => p.Record).ToList(), true);
        }
        catch (Exception)
        {
            App.ShowBanner("A rule couldn't mark mail as read on the server.");
        }
        try
        {
            await store.SetFlagged(account, plans.Where(p => p.Star).Select(p => p.Record).ToList(), true);
        }
        catch (Exception)
        {
            App.ShowBanner("A rule couldn't star mail on the server.");
        }

        // A copy leaves the message where it is and puts another one in its own folder.
        foreach (var group in plans.SelectMany(p => p.Copies.Select(c => (c, p.Record)))
                                   .GroupBy(x => x.c))
            await Copy(account, group.Select(x => x.Record).ToList(), group.Key);

        // What a rule moved - or left out of the Inbox - looks the same as what was moved by hand.
        foreach (var group in plans.Where(p => p.Destination != null).GroupBy(p => p.Destination!))
        {
            try
            {
                // The stored record is looked up again in case it changed since planning. If it is
                // gone, the planned record is used.
                await store.Move(account,
                    [.. group.Select(p => store.Find(p.Record.AccountId, p.Record.MailboxPath, p.Record.Uid) ?? p.Record)],
                    group.Key);
            }
            catch (Exception ex)
            {
                App.ShowBanner(ex is AccountException a ? a.Message : "A rule couldn't move mail on the server.");
                // After a failed move the source folder is reloaded, so the screen shows where the
                // mail really is.
                store.Refresh(account, group.First().Record.MailboxPath);
            }
        }

        // Sending comes last, after the mail has been filed.
        foreach (var plan in plans.Where(p => p.Forwards.Count > 0 || p.Replies.Count > 0))
            await Send(plan, account);

        if (isNewMail) Announce(activities);
    }

    /// <summary>Keeps what each rule did, as it happened, so the email can say why it left the Inbox or what was sent in its name.</summary>
    static List<RuleActivity> Record(List<Plan> plans, MailAccount account, bool isNewMail)
    {
        var activities = new List<RuleActivity>();
        // Plans made by the same set of rules share one activity. Its move, copies and flags are
        // taken from the group's first plan.
        foreach (var group in plans.GroupBy(p => string.Join(",", p.RuleIds)))
        {
            var first = group.First();
            var boxes = MailboxStore.Shared.Mailboxes(account.Id);
            string? FolderName(string path) => boxes.FirstOrDefault(m => m.Path == path)?.Title ?? ModifiedUtf7.Decode(path);
            var activity = new RuleActivity
            {
                RuleIds = first.RuleIds.ToList(),
                RuleNames = first.RuleNames.ToList(),
                AccountId = account.Id,
                Emails = group.Select(p => new RuleActivity.ActivityEmail(p.Record.MessageId, p.Record.Subject, p.Record.From.DisplayName)).ToList(),
                MovedTo = first.Destination,
                MovedToName = first.Destination is { } to ? FolderName(to) : null,
                FromPath = first.Record.MailboxPath,
                CopiedTo = first.Copies.Select(FolderName).ToList(),
                MarkedRead = first.MarkRead,
                Starred = first.Star,
                LabelKeys = first.Labels.ToList(),
                LabelNames = first.Labels.Select(k => MailLabels.Shared.Label(k)?.Name).OfType<string>().ToList(),
                ForwardedTo = first.Forwards.ToList(),
                Replied = first.Replies.Count > 0,
                Muted = first.Mute,
                WasManual = !isNewMail,
            };
            MailRules.Shared.Record(activity);
            activities.Add(activity);
        }
        return activities;
    }

    /// <summary>Says what new mail's rules moved where they cannot be seen, and offers to put it back.</summary>
    static void Announce(List<RuleActivity> activities)
    {
        var moved = activities.Where(a => a.MovedTo != null).ToList();
        if (moved.Count == 0) return;
        var text = moved.Count == 1 ? moved[0].Notice
                                    : $"Rules moved {moved.Sum(a => a.Emails.Count)} new emails";
        App.ShowBanner(text, () =>
        {
            // Each undo runs on its own and is not awaited, so one failing does not hold back the
            // others.
            foreach (var a in moved) _ = Undo(a);
        }, 10);
    }

    /// <summary>Takes the activity's emails back where they came from: a move back to the InBox, and the flags and labels a rule set.</summary>
    public static async Task Undo(RuleActivity activity)
    {
        // Nothing happens for an activity that can't be undone, for an account that is gone, or
        // for an account with no Inbox to fall back to.
        if (!activity.CanUndo
            || AccountStore.Shared.Accounts.FirstOrDefault(a => a.Id == activity.AccountId) is not { } account
            || InboxPath(activity.AccountId) is not { } inbox) return;

        // The activity is marked undone first, so a second tap finds it already undone. The mark
        // is cleared again below if nothing is found.
        MailRules.Shared.MarkUndone(activity.Id, undone: true);

        // The emails are found by their Message-Id, wherever they are now - moved
        // on, or left behind.
        var ids = activity.Emails.Select(e => e.MessageId).OfType<string>().ToHashSet();
        // The emails are searched for only in the folder the rule moved them to, or in the folder
        // they came from if nothing was moved. Emails without a Message-Id cannot be found.
        var records = MessageStore.Shared.Messages(activity.AccountId, activity.MovedTo ?? activity.FromPath ?? inbox)
                          .Where(m => m.MessageId != null && ids.Contains(m.MessageId)).ToList();
        if (records.Count == 0)
        {
            MailRules.Shared.MarkUndone(activity.Id, undone: false);
            App.ShowBanner("Those emails aren't where the rule put them any more.");
            return;
        }

        foreach (var key in activity.LabelKeys) MailLabels.Shared.Set(records, key, false);
        try
        {
            if (activity.MarkedRead) await MessageStore.Shared.SetSeen(account, records, false);
            if (activity.Starred) await MessageStore.Shared.SetFlagged(account, records, false);
            if (activity.MovedTo != null)
            {
                var current = records.Select(m => MessageStore.Shared.Find(m.AccountId, m.MailboxPath, m.Uid) ?? m).ToList();
                // Mail goes back to the folder it was taken from, and to the Inbox only when that
                // wasn't recorded.
                await MessageStore.Shared.Move(account, current, activity.FromPath ?? inbox);
                App.ShowBanner(records.Count == 1 ? $"Moved back to the Inbox" : $"Moved {records.Count} emails back to the Inbox");
                MessageStore.Shared.Refresh(account, activity.FromPath ?? inbox);
            }
            else App.ShowBanner($"Undid “{string.Join(", ", activity.RuleNames)}”");
        }
        catch (Exception ex)
        {
            App.ShowBanner(ex is AccountException a ? a.Message : "Couldn't undo that on the server.");
        }
    }

    /// <summary>Copies messages - they already live server-side under their UIDs - into another folder.</summary>
    static async Task Copy(MailAccount account, List<MessageSummary> messages, string target)
    {
        // Screenshot mode never touches the server.
        if (ScreenshotMode.IsOn || messages.Count == 0) return;
        try
        {
            var password = await MailAuth.Secret(account)
                ?? throw new AccountException("Obdevel.email can't find this account's password. Remove the account and add it again.");
            await Task.Run(async () =>
            {
                await using var session = await ImapSession.Open(account.Incoming, account.Username, password);
                foreach (var group in messages.GroupBy(m => m.MailboxPath))
                {
                    // UIDs are only meaningful inside one folder, so each source folder is
                    // selected before its UIDs are copied. The first refusal aborts the remaining
                    // folders.
                    if (!(await session.Run("SELECT " + ImapSession.Quote(group.Key))).Ok ||
                        !(await session.Run("UID COPY " + string.Join(',', group.Select(m => m.Uid)) + " " + ImapSession.Quote(target))).Ok)
                        throw AccountException.UnexpectedResponse("IMAP");
                }
            });
            // Only a folder already loaded is refreshed, so copying into an unopened folder
            // doesn't start a download.
            if (MessageStore.Shared.HasLoaded(account.Id, target)) MessageStore.Shared.Refresh(account, target);
        }
        catch (Exception ex)
        {
            App.ShowBanner(ex is AccountException a ? a.Message : "A rule couldn't copy mail on the server.");
        }
    }

    // ---- forwarding and replying --------------------------------------------

    /// <summary>Whether an address is one of this person's own - a rule never forwards
    /// or answers mail that was sent from there, which is how two rules write to each
    /// other without end.</summary>
    static bool IsOwnAddress(string email)
    {
        var own = AccountStore.Shared.Accounts.Select(a => a.Email.ToLowerInvariant()).ToHashSet();
        var probe = email.ToLowerInvariant();
        // An address with a +tag is the same mailbox with a note attached, so it
        // counts as their own.
        var plus = probe.IndexOf('+'); var at = probe.IndexOf('@');
        var bare = plus > 0 && at > plus ? probe[..plus] + probe[at..] : probe;
        return own.Contains(probe) || own.Contains(bare);
    }

    sealed class Plan
    {
        public required MessageSummary Record { get; init; }
        /// <summary>The rules that made this plan.</summary>
        public List<Guid> RuleIds { get; } = [];
        /// <summary>Each rule's name - what the activity list shows beside the account the rule acted on.</summary>
        public List<string> RuleNames { get; } = [];

        public bool MarkRead { get; set; }
        public bool Star { get; set; }
        /// <summary>Keys into MailLabels - local, so labelling mail never waits for a connection.</summary>
        public List<string> Labels { get; } = [];
        /// <summary>Folders the message is asked to be put into as well, in its account.</summary>
        public List<string> Copies { get; } = [];
        public string? Destination { get; set; }
        /// <summary>Addresses the message is asked to be carried on to.</summary>
        public List<string> Forwards { get; } = [];
        /// <summary>Replies to send back, threaded in with the message.</summary>
        public List<string> Replies { get; } = [];
        public bool Mute { get; set; }
        public bool Loud { get; set; }

        public bool IsEmpty => !MarkRead && !Star && Labels.Count == 0 && Copies.Count == 0
                               && Destination == null && Forwards.Count == 0 && Replies.Count == 0 && !Mute && !Loud;
    }

    /// <summary>Carries a new message's forwards and replies out, the way the outbox
    /// would - quoted, threaded in with the message it answers, sent through the
    /// account that received it.</summary>
    static async Task Send(Plan plan, MailAccount account)
    {
        var record = plan.Record;
        // Never carry a rule's own output any further: two rules asking to be told
        // about each other would write to each other without end, every email they
        // receive turning into two more.
        if (ScreenshotMode.IsOn || IsOwnAddress(record.From.Email)) return;

        MimeMessage? content = null;
        // If the raw message can't be fetched or parsed, content stays null. The forward then
        // carries the snippet, and no headers can be checked.
        try { content = MimeMessage.Parse(await MessageStore.Shared.Raw(account, record)); }
        catch (Exception) { /* quote what there is */ }

        // Automatic replies are never carried on or answered - answering an
        // automatic reply with another automatic reply is how vacation loops start.
        var automatic = content?.Header("Auto-Submitted") is { } auto && !auto.Trim().Equals("no", StringComparison.OrdinalIgnoreCase);

        if (plan.Forwards.Count > 0 && !automatic)
        {
            try { await Outbox.Deliver(Forward(record, content, plan.Forwards, account)); }
            catch (Exception ex) { App.ShowBanner(ex is AccountException a ? a.Message : "A rule couldn't forward an email."); }
        }

        // A reply only ever goes to a person. A message that identifies itself as
        // automatic or bulk is never answered, and neither is one sent from an
        // address that says it takes no replies.
        var local = record.From.Email.Split('@')[0].ToLowerInvariant();
        var machine = new[] { "noreply", "no-reply", "donotreply", "do-not-reply", "mailer-daemon" };
        // This is a substring match, so "support-noreply" is also never answered.
        if (automatic || record.IsBulk || machine.Any(local.Contains)) return;

        // Each reply text is sent separately, and one failure doesn't stop the next.
        foreach (var text in plan.Replies)
        {
            try { await Outbox.Deliver(Reply(record, content, text, account)); }
            catch (Exception ex) { App.ShowBanner(ex is AccountException b ? b.Message : "A rule couldn't reply to an email."); }
        }
    }

    /// <summary>
    /// Example: "re: Lunch" is kept as is, and "Lunch" becomes "Re: Lunch". Leading spaces are
    /// ignored only for the check.
    /// </summary>
    static string Prefixed(string prefix, string subject)
        => subject.TrimStart().StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? subject : $"{prefix} {subject}";

    static OutboxItem Forward(MessageSummary record, MimeMessage? content, List<string> addresses, MailAccount account)
    {
        var whose = new MailAddress("", account.Email);
        // The body starts with a plain-text header naming the original sender, date, subject and
        // recipients, shown in the local time zone.
        var header = "---------- Forwarded message ---------\n"
                   + $"From: {(record.From.Name.Length > 0 ? $"{record.From.Name} <{record.From.Email}>" : record.From.Email)}\n"
                   + $"Date: {record.Date.LocalDateTime:f}\n"
                   + $"Subject: {record.Subject}\n"
                   + $"To: {string.Join(", ", record.To.Select(t => t.Email))}\n\n";
        return new OutboxItem
        {
            AccountId = account.Id,
            SendAt = DateTimeOffset.Now,
            MessageId = new OutgoingMessage(whose).MessageId,
            From = whose,
            To = addresses.Select(a => new MailAddress("", a)).ToList(),
            Subject = Prefixed("Fwd:", record.Subject),
            // The message's own plain text when it has one, otherwise its HTML stripped
            // back to words, and failing that its snippet.
            PlainText = header + (content?.Plain ?? (content?.Html is { } html ? PlainText(html) : record.Snippet)),
            // The files go with it; a picture inside the text isn't carried, since the
            // rule has only the text of the message to work from.
            Attachments = (content?.Attachments ?? []).Where(a => !a.IsInline)
                .Select(a => new OutgoingAttachment(a.Filename, a.MimeType, a.Data)).ToList(),
        };
    }

    static OutboxItem Reply(MessageSummary record, MimeMessage? content, string text, MailAccount account)
    {
        var whose = new MailAddress("", account.Email);
        var references = new List<string>();
        // The earlier chain is kept and this message's own id is added last, so mail clients
        // thread the reply under it.
        if (content?.Header("References") is { } earlier)
            references.AddRange(earlier.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        if (record.MessageId is { } id) references.Add(id);
        return new OutboxItem
        {
            AccountId = account.Id,
            SendAt = DateTimeOffset.Now,
            MessageId = new OutgoingMessage(whose).MessageId,
            From = whose,
            To = record.ReplyTo is { Count: > 0 } reply ? reply : [record.From],
            Subject = Prefixed("Re:", record.Subject),
            PlainText = text,
            InReplyTo = record.MessageId,
            References = references,
            AnsweringPath = record.MailboxPath,
            AnsweringUid = record.Uid,
        };
    }

    static async Task<string?> Text(MailAccount account, MessageSummary record)
    {
        try
        {
            var content = MimeMessage.Parse(await MessageStore.Shared.Raw(account, record));
            // Returns null when the message can't be read, so rules that need the body see none
            // rather than failing.
            return content.Plain ?? (content.Html is { } html ? PlainText(html) : null);
        }
        catch (Exception) { return null; }
    }

    static string PlainText(string html)
    {
        // Style, script and head blocks are removed whole before the tags, so their contents never
        // become words.
        var stripped = Blocks().Replace(html, " ");
        stripped = Tags().Replace(stripped, " ");
        // Entities are decoded only after the tags are gone, so a decoded "&lt;" can't be taken
        // for a tag.
        return Whitespace().Replace(System.Net.WebUtility.HtmlDecode(stripped), " ").Trim();
    }

    [GeneratedRegex("<(style|script|head)[^>]*>.*?</\\1\\s*>", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex Blocks();
    [GeneratedRegex("<[^>]+>")] private static partial Regex Tags();
    [GeneratedRegex("\\s+")] private static partial Regex Whitespace();

    // ---- asking the assistant -----------------------------------------------

    /// <summary>Asks the model about each message, once per distinct description, and
    /// lays the answers back against every message for the rules that asked. A
    /// message it flatly refused to answer has no entry, so a rule leaves it where
    /// it is rather than guessing. A deadline stops judging where it is - what came
    /// back stays, and the rest is not asked after all; only new mail has one.</summary>
    static async Task<Dictionary<(Guid, long), Dictionary<string, bool>>> Judgements(
        List<MessageSummary> records, List<MailRule> rules, Dictionary<long, string> bodies,
        DateTimeOffset? deadline = null)
    {
        // UIDs only mean something inside one account's folder, so answers are kept under the
        // account's id as well.
        var judged = new Dictionary<(Guid, long), Dictionary<string, bool>>();
        // With no AI rule, or when the AI can't be used right now, no judgements come back, and
        // every AI condition stays unmatched.
        if (!rules.Any(r => r.UsesAI) || RuleAI.JudgeProblem() is not null) return judged;

        var byDescription = new Dictionary<string, List<MessageSummary>>();
        foreach (var m in records)
        {
            var message = RuleMessage.Of(m, bodies.GetValueOrDefault(m.Uid));
            // Each distinct description is asked once per message, even when several rules share
            // it.
            foreach (var description in rules.SelectMany(r => r.DescriptionsToJudge(message)).Distinct())
            {
                if (!byDescription.TryGetValue(description, out var group)) byDescription[description] = group = [];
                group.Add(m);
            }
        }

        foreach (var (description, group) in byDescription)
            foreach (var chunk in group.Chunk(20))
            {
                // The deadline is checked only between batches, so a batch already asked is always
                // waited for.
                if (deadline is { } due && DateTimeOffset.Now > due) return judged;
                try
                {
                    var answers = await RuleAI.Judge(chunk, description);
                    // Answers are paired with messages by position. A short answer list leaves the
                    // last messages without judgements, and a null answer adds no entry.
                    for (var i = 0; i < chunk.Length && i < answers.Count; i++)
                        if (answers[i] is { } answer)
                        {
                            if (!judged.TryGetValue((chunk[i].AccountId, chunk[i].Uid), out var per)) judged[(chunk[i].AccountId, chunk[i].Uid)] = per = [];
                            per[description] = answer;
                        }
                }
                catch (Exception ex)
                {
                    // Applying a rule to a folder asks once and says why when it
                    // fails; judging new mail never interrupts them, and keeps
                    // whatever judgements did come back.
                    if (deadline is null) App.ShowBanner(ex.Message);
                    // The first failure stops all further judging. Every description and batch
                    // after it goes unasked.
                    return judged;
                }
            }
        return judged;
    }
}

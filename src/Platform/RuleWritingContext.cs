namespace Obdevel.Platform;

/// <summary>
/// What Rules already knows, in a shape that can be put into a model's prompt.
///
/// The folders, the labels and the people someone corresponds with are all already on disk, so a rule
/// worded in a sentence can be written without asking. Short lists - few accounts, tens of folders -
/// against the unknown space of a sentence: a model choosing between options of that kind is safer than
/// the same model producing a string that has to be validated against them.
///
/// The senders are the folders' contents read the other way round: the addresses have to be there so
/// that "emails from my manager" can mean someone the user hears from rather than the first stranger the
/// model reaches for.
/// </summary>
internal sealed class RuleWritingContext
{
    public List<Account> Accounts { get; } = [];

    public List<Folder> Folders { get; } = [];

    public List<Label> Labels { get; } = [];

    public List<string> Senders { get; } = [];

    public static RuleWritingContext Current()
    {
        var context = new RuleWritingContext();

        foreach (var account in AccountStore.Shared.Accounts)
        {
            context.Accounts.Add(new Account(account.Id, account.Email));

            // Inbox and All are left out of the folders, along with anything that cannot be
            // selected, so a model cannot choose them.
            context.Folders.AddRange(MailboxStore.Shared.Mailboxes(account.Id)
                .Where(m => m.IsSelectable && m.Role is not (MailboxRole.Inbox or MailboxRole.All))
                .Select(m => new Folder(account.Id, m.Path, m.Name, m.Role)));
        }

        context.Labels.AddRange(MailLabels.Shared.All.Select(l => new Label(l.Key, l.Name)));

        // Ranked by how often they write, with a name next to the address so that "my manager" has
        // something to match against.
        var own = AccountStore.Shared.Accounts.Select(a => a.Email.ToLowerInvariant()).ToHashSet();
        var seen = new Dictionary<string, (string Name, int Count)>();

        foreach (var message in RuleEngine.InboxMessages(new MailRule()))
        {
            var address = message.From.Email.ToLowerInvariant();
            // A message with no sender address, or one sent from any of the user's own accounts,
            // is left out, so "my manager" cannot resolve to the user.
            if (address.Length == 0 || own.Contains(address))
                continue;

            // The first name seen for an address is the one that stays, and later messages only
            // add to its count.
            seen[address] = seen.TryGetValue(address, out var previous)
                ? (previous.Name, previous.Count + 1)
                : (message.From.Name, 1);
        }

        // The 60 most frequent senders are kept. For example, a sender with 12 messages comes
        // before one with 3. Senders with equal counts keep the dictionary's order.
        context.Senders.AddRange(
            seen.OrderByDescending(c => c.Value.Count)
                .Take(60)
                .Select(c => c.Value.Name.Length == 0 ? c.Key : $"{c.Value.Name} <{c.Key}>"));

        return context;
    }

    public sealed record Account(Guid Id, string Email);

    public sealed record Folder(Guid AccountId, string Path, string Name, MailboxRole Role);

    public sealed record Label(string Key, string Name);
}

using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using Obdevel.Platform;

namespace Obdevel.People;

/// <summary>
/// What Contacts needs to show people — Obdevel's own cards and the addresses the mailboxes know.
/// </summary>
internal sealed class ContactBook
{
    public static ContactBook Shared { get; } = new();

    private static readonly string Folder =
        Path.Combine(Obdevel.Platform.AppSettings.Folder, "Contacts");
    private static readonly string CardsFile = Path.Combine(Folder, "cards.json");
    private static readonly string StarredFile = Path.Combine(Folder, "starred.json");
    private static readonly string HiddenFile = Path.Combine(Folder, "hidden.json");

    private static readonly StringComparer Standard =
        StringComparer.Create(CultureInfo.CurrentCulture, CompareOptions.IgnoreCase);

    /// <summary>Every person, merged; <see cref="Changed"/> fires when this list changes.</summary>
    public List<ContactPerson> People { get; private set; } = [];
    public bool HasLoaded { get; private set; }
    public event EventHandler? Changed;

    private List<ContactCard> obdevelCards;
    private List<MailPerson> mailPeople = [];
    private readonly HashSet<string> starred;
    private readonly HashSet<string> hidden;
    private bool isLoading;
    private List<(MessageSummary Message, bool Outgoing)> mail = [];

    private ContactBook()
    {
        obdevelCards = Read(CardsFile, ContactCard.Deserialize) ?? [];
        starred = new(Read(StarredFile, j => JsonSerializer.Deserialize<List<string>>(j)) ?? []);
        hidden = new(Read(HiddenFile, j => JsonSerializer.Deserialize<List<string>>(j)) ?? []);
        Rebuild();
    }

    /// <summary>
    /// Scans every mailbox that happens to be loaded. Reads memory only — the caches are
    /// filled as a side effect of the user looking at their mail, never by Contacts.
    /// </summary>
    public async Task Load()
    {
        // Overlapping calls return at once instead of waiting, so a caller of a second Load may
        // see the earlier data. The flag is cleared in finally so a failed scan does not block
        // later loads.
        if (isLoading) return;
        isLoading = true;
        try
        {
            // Gathering stays on the calling thread because it walks the shared stores; only the
            // pure address work below moves to the thread pool.
            var gathered = await GatherMail();
            mail = gathered;
            mailPeople = await Task.Run(() => GatherPeople(gathered));
            HasLoaded = true;
            Rebuild();
        }
        finally
        {
            isLoading = false;
        }
    }

    private static async Task<List<(MessageSummary Message, bool Outgoing)>> GatherMail()
    {
        var found = new List<(MessageSummary Message, bool Outgoing)>();
        // One mailbox at a time — contacts read what the mail app already cached.
        foreach (var account in AccountStore.Shared.Accounts.ToList())
            foreach (var box in MailboxStore.Shared.Mailboxes(account.Id).ToList())
            {
                if (!MessageStore.Shared.HasLoaded(account.Id, box.Path)) continue;
                bool outgoing = box.Role == MailboxRole.Sent;
                foreach (var m in MessageStore.Shared.Messages(account.Id, box.Path))
                    found.Add((m, outgoing));
                // Hand the thread back between mailboxes: the Sent folder holds thousands of
                // messages, and walking them in one slice is what froze the window.
                await Task.Yield();
            }

        var seen = new HashSet<string>();
        // Newest first, then deduplicated, so a message filed in two mailboxes keeps its newest
        // copy and the cap drops the oldest mail.
        return found.OrderByDescending(f => f.Message.Date)
            .Where(f => seen.Add(f.Message.MessageId
                ?? $"{f.Message.AccountId}-{f.Message.MailboxPath}-{f.Message.Uid}"))
            .Take(8_000) // far more people than anyone actually has
            .Select(f => (f.Message, f.Outgoing))
            .ToList();
    }

    /// <summary>Infers people from the addresses mail exchanged — no self, no machines.</summary>
    private static List<MailPerson> GatherPeople(List<(MessageSummary, bool)> records)
    {
        var own = new HashSet<string>(AccountStore.Shared.Accounts.Select(a => a.Email.ToLowerInvariant()));
        string[] machines = ["noreply", "no-reply", "no_reply", "donotreply",
            "do-not-reply", "mailer-daemon", "notifications@"];

        var people = new Dictionary<string, MailPerson>();
        foreach (var (m, outgoing) in records)
        {
            // For sent mail the people are the recipients; for received mail only the sender
            // counts, so Cc'd strangers are never added.
            var addresses = outgoing ? m.To : [m.From];
            foreach (var address in addresses)
            {
                string key = address.Email.ToLowerInvariant();
                if (!key.Contains('@') || own.Contains(key) || machines.Any(key.Contains)) continue;
                if (!people.TryGetValue(key, out var person))
                {
                    // LastDate is set once, from the first and therefore newest message, and never
                    // updated later.
                    person = new MailPerson { Email = address.Email, LastDate = m.Date };
                    people[key] = person;
                }
                if (outgoing) person.Sent++; else person.Received++;

                // The messages are newest first, so the first real name wins.
                string? name = address.Name?.Trim();
                // A name equal to the address is ignored so a bare address never becomes the
                // display name.
                if (person.Name == null && name is { Length: > 0 }
                    && !string.Equals(name, address.Email, StringComparison.OrdinalIgnoreCase))
                    person.Name = name!.Trim('"', '\'');
            }
        }
        return people.Values.ToList();
    }

    /// <summary>Messages exchanged with one person, newest first — the Messages card's source.</summary>
    public List<MessageSummary> Messages(IReadOnlyList<string> emails, int limit)
    {
        // Lowercasing here and per message makes the match case-insensitive; an empty list returns
        // nothing rather than every message.
        var addresses = new HashSet<string>(emails.Select(e => e.ToLowerInvariant()));
        if (addresses.Count == 0) return [];

        // mail is already newest first, so Take keeps the most recent exchanges.
        return mail
            .Where(m => m.Outgoing
                ? m.Message.To.Any(a => addresses.Contains(a.Email.ToLowerInvariant()))
                : addresses.Contains(m.Message.From.Email.ToLowerInvariant()))
            .Select(m => m.Message)
            .Take(limit)
            .ToList();
    }

    // ── Assembling people ──

    /// <summary>
    /// Obdevel cards win: a mail-only address is folded into a card that already has it
    /// instead of showing up a second time.
    /// </summary>
    private void Rebuild()
    {
        var indexForEmail = new Dictionary<string, int>();
        var result = new List<ContactPerson>();

        foreach (var card in obdevelCards)
        {
            // TryAdd keeps the first card for an address, so mail counts for an address shared by
            // two cards go to the earlier card only.
            foreach (string key in card.EmailKeys) indexForEmail.TryAdd(key, result.Count);
            result.Add(new ContactPerson(card.Id, card, null,
                card.Emails.Select(e => e.Value).Where(v => v.Length > 0).ToList()));
        }

        foreach (var person in mailPeople)
        {
            // Mail people are folded by their lowercase key, which must match the card's EmailKeys
            // for the merge to happen.
            if (indexForEmail.TryGetValue(person.Key, out int index))
            {
                var folded = result[index];
                folded.Received += person.Received;
                folded.Sent += person.Sent;
                // Keeps the later of the card's date and the mail date; a card with no date takes
                // the mail date.
                folded.LastDate = folded.LastDate is { } last && last > person.LastDate
                    ? last : person.LastDate;
            }
            else if (!hidden.Contains(person.Key))
                result.Add(new ContactPerson(MailId(person.Email), null, person.Name, [person.Email])
                { LastDate = person.LastDate, Received = person.Received, Sent = person.Sent });
        }

        // The list is replaced rather than mutated, so readers holding the old People never see it
        // change under them.
        People = result;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public static string MailId(string email) => "mail|" + email.ToLowerInvariant();

    // ── Groups and search ──

    public List<ContactPerson> PeopleIn(ContactGroup group, string query, ContactSort sort)
    {
        var people = People.Where(p => Belongs(p, group));
        var words = query.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length > 0)
            people = people.Where(p => p.Matches(words));

        return group switch
        {
            ContactGroup.Frequent => people.OrderByDescending(p => p.Count)
                .ThenBy(p => p.DisplayName, StringComparer.Ordinal).Take(60).ToList(),
            ContactGroup.Recent => people.OrderByDescending(p => p.LastDate ?? DateTimeOffset.MinValue).ToList(),
            _ => Sorted(people, sort),
        };
    }

    public int CountIn(ContactGroup group)
    {
        int count = People.Count(p => Belongs(p, group));
        return group == ContactGroup.Frequent ? Math.Min(60, count) : count;
    }

    private bool Belongs(ContactPerson person, ContactGroup group) => group switch
    {
        ContactGroup.All => true,
        ContactGroup.Starred => starred.Contains(person.Id),
        ContactGroup.Frequent => person.Sent >= 2,
        ContactGroup.Recent => (person.LastDate ?? DateTimeOffset.MinValue) > DateTimeOffset.Now.AddDays(-30),
        ContactGroup.FromMail => person.Card == null,
        _ => person.Card?.IsObdevel == true,
    };

    private static List<ContactPerson> Sorted(IEnumerable<ContactPerson> people, ContactSort sort) =>
        sort switch
        {
            ContactSort.FirstName => [.. people.OrderBy(p => p.DisplayName, Standard)],
            ContactSort.Recent => [.. people.OrderByDescending(p => p.LastDate ?? DateTimeOffset.MinValue)],
            _ => [.. people.OrderBy(Key, Standard)],
        };

    // By the surname when there is one, or the last word of the display name.
    private static string Key(ContactPerson person)
    {
        if (person.Card?.FamilyName is { Length: > 0 } family) return family + " " + person.Card.GivenName;
        var words = person.DisplayName.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // "Ann Marie Lee" sorts as "Lee Ann Marie"; a single word sorts as itself.
        return words.Length > 1 ? words[^1] + " " + string.Join(" ", words[..^1]) : person.DisplayName;
    }

    public ContactPerson? Person(string id) => People.FirstOrDefault(p => p.Id == id);

    public ContactPerson? PersonWithEmail(string email) =>
        People.FirstOrDefault(p => p.Emails.Any(e => string.Equals(e, email, StringComparison.OrdinalIgnoreCase)));

    // ── The card being edited ──

    /// <summary>A working copy to edit — a blank one for someone who has only ever sent mail,
    /// the split of the display name filled in when it has one.</summary>
    public static ContactCard DraftCard(ContactPerson person)
    {
        if (person.Card != null) return person.Card.Copy();

        var card = ContactCard.NewObdevel();
        string? name = person.MailName;
        if (name is { Length: > 0 })
        {
            // A single comma with a one-word part after it is read as "Family, Given", so "Lee,
            // Ann" gives Given "Ann", Family "Lee"; "Lee, Ann Marie" falls to the word split.
            string[] last = name.Split(',', 2);
            if (last.Length == 2 && last[0].Trim().Length > 0 && last[1].Trim().Length > 0
                && !last[1].Trim().Contains(' '))
            {
                card.GivenName = last[1].Trim();
                card.FamilyName = last[0].Trim();
            }
            else
            {
                var words = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                card.GivenName = words.FirstOrDefault() ?? name;
                card.FamilyName = words.Length > 1 ? string.Join(" ", words.Skip(1)) : "";
            }
        }
        card.Emails = person.Emails
            .Select(e => new ContactField { Label = ContactLabel.Work, Value = e }).ToList();
        return card;
    }

    // ── Saving ──

    /// <summary>Adds or updates; a change to where the email lives is the same person.</summary>
    public ContactCard Save(ContactCard draft, string? previousID)
    {
        var card = draft.Trimmed();
        // Cards from other sources are copied into a new local card with a fresh id rather than
        // edited in place.
        if (!card.IsObdevel)
        {
            card.Id = ContactCard.NewObdevel().Id;
            card.Source = "obdevel";
            card.AccountTitle = null;
        }

        int existing = obdevelCards.FindIndex(c => c.Id == card.Id);
        var next = new List<ContactCard>(obdevelCards);
        if (existing >= 0) next[existing] = card; else next.Add(card);
        // The file is written before the in-memory list is swapped, so a failed write leaves
        // memory matching disk.
        SaveCards(next);
        obdevelCards = next;

        // An address you gave yourself is yours, whatever you deleted once.
        bool wasHidden = false;
        foreach (string key in card.EmailKeys) wasHidden |= hidden.Remove(key);
        if (wasHidden) Write(HiddenFile, JsonSerializer.Serialize(hidden.ToList()));

        // A star moves to the new id, such as from a mail-only person to the card saved from it.
        if (previousID != null && previousID != card.Id && starred.Remove(previousID))
        {
            starred.Add(card.Id);
            Write(StarredFile, JsonSerializer.Serialize(starred.ToList()));
        }

        Rebuild();
        return card;
    }

    /// <summary>For someone seen in mail, "deleting" hides their address.</summary>
    public void Delete(ContactPerson person)
    {
        if (person.Card != null)
        {
            var rest = obdevelCards.Where(c => c.Id != person.Card.Id).ToList();
            SaveCards(rest);
            obdevelCards = rest;
        }
        // Hiding every address also covers the card's addresses, so the person does not reappear
        // from mail after the card is removed.
        foreach (string email in person.Emails) hidden.Add(email.ToLowerInvariant());
        Write(HiddenFile, JsonSerializer.Serialize(hidden.ToList()));

        starred.Remove(person.Id);
        Write(StarredFile, JsonSerializer.Serialize(starred.ToList()));
        Rebuild();
    }

    private static void SaveCards(List<ContactCard> cards)
    {
        Directory.CreateDirectory(Folder);
        // Writing to a temporary file then moving it over means a crash mid-write leaves the
        // previous cards file intact. Unlike Write, errors here propagate to the caller.
        string path = CardsFile + ".tmp";
        File.WriteAllText(path, ContactCard.Serialize(cards), Encoding.UTF8);
        File.Move(path, CardsFile, overwrite: true);
    }

    // ── Starred ──

    public bool IsStarred(ContactPerson person) => starred.Contains(person.Id);

    public void SetStarred(bool on, ContactPerson person)
    {
        if (on) starred.Add(person.Id); else starred.Remove(person.Id);
        Write(StarredFile, JsonSerializer.Serialize(starred.ToList()));
        // Starring does not change People, so the event fires without a Rebuild.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    // ── Small helpers ──

    private static T? Read<T>(string file, Func<string, T?> parse) where T : class
    {
        // A missing or unreadable file yields null, and callers fall back to an empty list.
        try { return File.Exists(file) ? parse(File.ReadAllText(file, Encoding.UTF8)) : null; }
        catch (Exception) { return null; }
    }

    private static void Write(string file, string json)
    {
        // Failures are swallowed: starred and hidden changes then last only until the app
        // restarts.
        try { Directory.CreateDirectory(Folder); File.WriteAllText(file, json, Encoding.UTF8); }
        catch (Exception) { }
    }

    /// <summary>Strips accents: "Jö" folds to "Jo".</summary>
    public static string Fold(string text) =>
        new string(text.Normalize(NormalizationForm.FormD)
            .Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
            .ToArray()).Normalize(NormalizationForm.FormC);

    /// <summary>Folds accents and case instead of comparing Unicode forms.</summary>
    public static bool Contains(string text, string word) =>
        CultureInfo.CurrentCulture.CompareInfo
            .IndexOf(text, word, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0;
}

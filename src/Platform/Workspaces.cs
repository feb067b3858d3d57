using System.Text.Json;

namespace Obdevel.Platform;

/// <summary>
/// A few accounts whose mail is opened together, like All Inboxes for just those accounts.
/// </summary>
internal sealed class AccountGroup
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public string? Emoji { get; set; }
    public string? Symbol { get; set; }
    public int? ColorIndex { get; set; }
    public List<Guid> AccountIds { get; set; } = new();

    /// <summary>While it's open, only its accounts show and other accounts' new mail arrives quietly.</summary>
    public bool Focuses { get; set; }

    /// <summary>The account new mail goes out from; null means its first account.</summary>
    public Guid? SendingAccountId { get; set; }

    public Guid? Sender => SendingAccountId ?? (AccountIds.Count > 0 ? AccountIds[0] : null);

    public bool Contains(MailAccount account) => AccountIds.Contains(account.Id);
}

/// <summary>
/// The workspaces, in the order their tabs stand, and which one is open. An account is in
/// one workspace at most. Kept as JSON in one app setting.
/// </summary>
internal sealed class Workspaces
{
    const string Key = "workspaces";

    public static Workspaces Shared { get; } = new();

    public event EventHandler? Changed;

    readonly List<AccountGroup> groups;

    Workspaces()
    {
        try { groups = JsonSerializer.Deserialize<List<AccountGroup>>(AppSettings.GetString(Key) ?? "[]") ?? new(); }
        catch (JsonException) { groups = new(); }
    }

    public IReadOnlyList<AccountGroup> Groups => groups;

    public AccountGroup? Group(Guid id) => groups.FirstOrDefault(g => g.Id == id);

    public AccountGroup? GroupOf(Guid account) => groups.FirstOrDefault(g => g.AccountIds.Contains(account));

    /// <summary>The group's accounts that still exist, in the order the accounts are listed.</summary>
    public IEnumerable<MailAccount> Members(AccountGroup group) => AccountStore.Shared.Accounts.Where(a => group.AccountIds.Contains(a.Id));

    /// <summary>The open workspace; null for All Accounts.</summary>
    public Guid? OpenId { get; private set; }
    public AccountGroup? Open => OpenId is { } id ? Group(id) : null;

    /// <summary>The workspace whose focus quiets every other account.</summary>
    public Guid? FocusId { get; private set; }

    /// <summary>The accounts whose mail is on screen: the open workspace's, or every account.</summary>
    public IEnumerable<MailAccount> ShownAccounts => Open is { } open ? Members(open) : AccountStore.Shared.Accounts;

    /// <summary>Whether an account's new mail arrives without an alert, being outside the workspace in focus.</summary>
    public bool IsQuiet(Guid account) => FocusId is { } id && Group(id) is { } focus && !focus.AccountIds.Contains(account);

    /// <summary>Opens a workspace, or All Accounts for null; one that focuses takes the focus with it.</summary>
    public void OpenWorkspace(Guid? id)
    {
        OpenId = id is { } wanted && Group(wanted) is not null ? wanted : null;
        FocusId = Open?.Focuses == true ? OpenId : null;
        Notify();
    }

    public void SetFocus(Guid? id)
    {
        FocusId = id;
        Notify();
    }

    /// <summary>
    /// Saves a workspace's name and accounts, making it when <paramref name="id"/> is null.
    /// The accounts leave any other workspace they were in. Null when nothing was chosen.
    /// </summary>
    public Guid? SetWorkspace(Guid? id, string name, HashSet<Guid> accounts)
    {
        if (accounts.Count == 0) return null;
        var group = id is { } known ? Group(known) : null;
        if (group is null)
        {
            var preset = Preset(AccountStore.Shared.Accounts.Where(a => accounts.Contains(a.Id)).ToList(), groups);
            group = new AccountGroup { Symbol = preset.Symbol, ColorIndex = preset.ColorIndex, Name = preset.Name };
            groups.Add(group);
        }
        if (name.Trim().Length > 0) group.Name = name.Trim();
        group.AccountIds = accounts.ToList();
        foreach (var other in groups.Where(g => g != group)) other.AccountIds.RemoveAll(accounts.Contains);
        // A workspace whose accounts all went elsewhere is no workspace any more.
        groups.RemoveAll(g => g.AccountIds.Count == 0);
        Save();
        return group.Id;
    }

    public void Edit(Guid id, Action<AccountGroup> change)
    {
        if (Group(id) is not { } group) return;
        change(group);
        Save();
    }

    /// <summary>Deletes a workspace; its accounts and their mail stay.</summary>
    public void Ungroup(Guid id)
    {
        groups.RemoveAll(g => g.Id == id);
        if (OpenId == id) OpenId = null;
        if (FocusId == id) FocusId = null;
        Save();
    }

    /// <summary>Moves a workspace's tab by <paramref name="by"/> places, within the list.</summary>
    public void Move(Guid id, int by)
    {
        var from = groups.FindIndex(g => g.Id == id);
        if (from < 0) return;
        var to = Math.Clamp(from + by, 0, groups.Count - 1);
        var group = groups[from];
        groups.RemoveAt(from);
        groups.Insert(to, group);
        Save();
    }

    public sealed record PresetInfo(string Symbol, int ColorIndex, string Name);

    static readonly HashSet<string> PersonalDomains = new(StringComparer.OrdinalIgnoreCase)
    {
        "gmail.com", "googlemail.com", "outlook.com", "hotmail.com", "live.com", "msn.com", "icloud.com", "me.com",
        "mac.com", "yahoo.com", "aol.com", "fastmail.com", "zohomail.com", "proton.me", "protonmail.com", "gmx.com",
    };

    /// <summary>
    /// What a new workspace starts as: "Personal" for accounts at mail providers and "Work"
    /// otherwise, numbered when the name is taken, on a colour no workspace uses yet where
    /// one is left.
    /// </summary>
    public static PresetInfo Preset(List<MailAccount> accounts, IReadOnlyList<AccountGroup> existing)
    {
        var personal = accounts.Count > 0 && accounts.All(a => PersonalDomains.Contains(a.Email.Split('@')[^1]));
        var (symbol, color, name) = personal ? ("house.fill", 3, "Personal") : ("briefcase.fill", 5, "Work");
        var taken = existing.Select(g => g.ColorIndex).ToHashSet();
        if (taken.Contains(color))
            color = Enumerable.Range(0, LabelColors.All.Length).Where(i => !taken.Contains(i)).DefaultIfEmpty(color).First();
        var unique = name;
        for (var n = 2; existing.Any(g => string.Equals(g.Name, unique, StringComparison.CurrentCultureIgnoreCase)); n++)
            unique = $"{name} {n}";
        return new PresetInfo(symbol, color, unique);
    }

    /// <summary>Whether a tab or pill shows its unread count. On unless turned off.</summary>
    public static bool ShowsUnread(string id) => AppSettings.GetBool("showsUnread." + id, true);

    public static void SetShowsUnread(string id, bool shows)
    {
        AppSettings.Set("showsUnread." + id, shows);
        Shared.Notify();
    }

    void Save()
    {
        AppSettings.SetString(Key, JsonSerializer.Serialize(groups));
        Notify();
    }

    void Notify() => Changed?.Invoke(this, EventArgs.Empty);
}

using System.Globalization;
using Windows.UI;

namespace Obdevel.Platform;

/// <summary>
/// The sidebar's Mailboxes list: which entries show, in what order, whether
/// accounts are listed under them, and the colour each account is given.
/// </summary>
internal static partial class SidebarMailboxes
{
    const string HiddenKey = "sidebarHiddenMailboxes";
    const string SplitKey = "sidebarAccountMailboxes";
    const string ExpandedKey = "sidebarExpandedMailboxes";
    const string ColorsKey = "sidebarAccountColors";
    const string OrderKey = "sidebarMailboxOrder";
    const string LeftOutKey = "sidebarAccountsLeftOut";
    const string MoreKey = "sidebarShowsMore";
    const string ListColorsKey = "showsAccountColorsInList";
    const string ProfileKey = "sidebarShowsAccountBox";

    /// <summary>Raised when any of these settings changes.</summary>
    public static event EventHandler Changed;

    /// <summary>
    /// Look is notified too, so anything that draws with account colours or sidebar state redraws
    /// along with the event's listeners.
    /// </summary>
    static void Notify()
    {
        Changed?.Invoke(null, EventArgs.Empty);
        Look.Notify();
    }

    /// <summary>Every entry the sidebar can show, in the order it offers them.</summary>
    public static readonly string[] All =
        ["important", "waiting", "snoozed", "flagged", "drafts", "sent", "archive", "all", "junk", "trash"];

    /// <summary>The settings button's key for a role.</summary>
    public static string Key(MailboxRole role) => role switch
    {
        MailboxRole.Flagged => "flagged",
        MailboxRole.Snoozed => "snoozed",
        MailboxRole.Drafts => "drafts",
        MailboxRole.Sent => "sent",
        MailboxRole.Archive => "archive",
        MailboxRole.All => "all",
        MailboxRole.Junk => "junk",
        MailboxRole.Trash => "trash",
        MailboxRole.Inbox => "inbox",
        _ => "other",
    };

    /// <summary>Which role an entry is about, when there is one.</summary>
    public static MailboxRole? Role(string entry) => entry switch
    {
        "flagged" => MailboxRole.Flagged,
        "snoozed" => MailboxRole.Snoozed,
        "drafts" => MailboxRole.Drafts,
        "sent" => MailboxRole.Sent,
        "archive" => MailboxRole.Archive,
        "all" => MailboxRole.All,
        "junk" => MailboxRole.Junk,
        "trash" => MailboxRole.Trash,
        _ => null,
    };

    /// <summary>What the sidebar calls an entry of its own.</summary>
    public static string Title(string entry) => entry switch
    {
        "important" => "Important",
        "waiting" => "Waiting for Reply",
        "flagged" => "Starred",
        "snoozed" => "Snoozed",
        "drafts" => "Drafts",
        "sent" => "Sent",
        "archive" => "Archive",
        "all" => "All Mail",
        "junk" => "Junk",
        "trash" => "Trash",
        _ => entry,
    };

    static HashSet<string> Set(string key, IEnumerable<string> fallback)
    {
        var stored = AppSettings.GetString(key);
        // With nothing stored the fallback set is used, and a null fallback gives an empty set;
        // once anything is saved, even an empty string, the stored list wins and the fallback is
        // no longer consulted.
        return stored == null ? [.. fallback ?? []] : [.. stored.Split(',', StringSplitOptions.RemoveEmptyEntries)];
    }

    static void Save(string key, IEnumerable<string> values) => AppSettings.SetString(key, string.Join(",", values));

    /// <summary>The entries in the order the user left them, or the built-in one.</summary>
    public static List<string> Order =>
        AppSettings.GetString(OrderKey) is { } stored ? [.. stored.Split(',', StringSplitOptions.RemoveEmptyEntries)] : [.. All];

    /// <summary>Whether the user has reordered anything.</summary>
    public static bool IsCustomOrder => !Order.SequenceEqual(All);

    /// <summary>Where an entry stands in the sidebar.</summary>
    public static int Position(string entry)
    {
        var index = Order.IndexOf(entry);
        // Entries missing from the order sort after every known one, since All.Length is one past
        // the last index.
        return index >= 0 ? index : All.Length;
    }

    /// <summary>Puts an entry where another one stands, as when a row is dropped.</summary>
    public static void Place(string entry, string target)
    {
        var order = Order;
        int from = order.IndexOf(entry), to = order.IndexOf(target);
        // Moving onto itself or to an entry not in the order changes nothing and raises no event.
        if (entry == target || from < 0 || to < 0) return;
        order.RemoveAt(from);
        // The target's index is taken before the removal, so dragging down lands just after the
        // target and dragging up lands just before it: moving index 1 onto index 4 puts it at 4,
        // past the entry that was there.
        order.Insert(to, entry);
        Save(OrderKey, order);
        Notify();
    }

    public static void ResetOrder()
    {
        // Clearing the key drops back to the built-in order rather than storing a copy of it.
        AppSettings.SetString(OrderKey, null);
        Notify();
    }

    public static bool IsShown(string entry) => !Set(HiddenKey, null).Contains(entry);

    public static void SetShown(bool shown, string entry)
    {
        var hidden = Set(HiddenKey, null);
        if (shown) hidden.Remove(entry);
        else hidden.Add(entry);
        Save(HiddenKey, hidden);
        Notify();
    }

    /// <summary>Whether the list is the short one or whether the user has asked for the rest.</summary>
    public static bool ShowsMore
    {
        get => AppSettings.GetBool(MoreKey, false);
        // This setter saves without notifying, unlike the other settings here.
        set => AppSettings.Set(MoreKey, value);
    }

    public static SidebarAccountsMode Accounts(string entry)
    {
        // Every entry lists its accounts until the user turns that off, because the fallback is
        // the whole of All.
        if (!Set(SplitKey, All).Contains(entry)) return SidebarAccountsMode.None;
        // Sent and Drafts start open; every other listed entry starts folded.
        return Set(ExpandedKey, ["sent", "drafts"]).Contains(entry) ? SidebarAccountsMode.Open : SidebarAccountsMode.Folded;
    }

    public static void SetAccounts(SidebarAccountsMode mode, string entry)
    {
        var split = Set(SplitKey, All);
        var expanded = Set(ExpandedKey, ["sent", "drafts"]);
        // Choosing None leaves the expanded set as it was, so turning listing back on restores the
        // earlier open or folded state.
        if (mode == SidebarAccountsMode.None) split.Remove(entry); else split.Add(entry);
        if (mode == SidebarAccountsMode.Open) expanded.Add(entry);
        else if (mode == SidebarAccountsMode.Folded) expanded.Remove(entry);
        Save(SplitKey, split);
        Save(ExpandedKey, expanded);
        Notify();
    }

    public static void ToggleExpanded(string entry)
    {
        // Entries that do not list accounts have nothing to open, so toggling them is ignored.
        if (!Set(SplitKey, All).Contains(entry)) return;
        var expanded = Set(ExpandedKey, ["sent", "drafts"]);
        if (!expanded.Remove(entry)) expanded.Add(entry);
        Save(ExpandedKey, expanded);
        // Only the event is raised, not Look.Notify, since opening or folding does not change how
        // anything looks.
        Changed?.Invoke(null, EventArgs.Empty);
    }

    public static string Title(this SidebarAccountsMode mode) => mode switch
    {
        SidebarAccountsMode.None => "Don't List",
        SidebarAccountsMode.Folded => "Folded",
        _ => "Open",
    };

    static Dictionary<string, HashSet<string>> LeftOut()
    {
        var result = new Dictionary<string, HashSet<string>>();
        // Stored as "entry:guid,guid;entry:guid"; parts without a colon are dropped.
        foreach (var part in (AppSettings.GetString(LeftOutKey) ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var split = part.Split(':', 2);
            if (split.Length == 2)
                result[split[0]] = split[1].Split(',', StringSplitOptions.RemoveEmptyEntries).ToHashSet(StringComparer.OrdinalIgnoreCase);
        }
        return result;
    }

    /// <summary>Whether an account's mail belongs in a mailbox of its own kind.</summary>
    public static bool Lists(Guid account, string entry) =>
        !LeftOut().TryGetValue(entry, out var accounts) || !accounts.Contains(account.ToString());

    public static void SetLists(bool lists, Guid account, string entry)
    {
        var all = LeftOut();
        var accounts = all.TryGetValue(entry, out var set) ? set : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (lists) accounts.Remove(account.ToString());
        else accounts.Add(account.ToString());
        // An entry with no left-out accounts is removed, and with none left at all the key is
        // cleared rather than saved empty.
        if (accounts.Count == 0) all.Remove(entry); else all[entry] = accounts;
        AppSettings.SetString(LeftOutKey, all.Count == 0 ? null
            : string.Join(";", all.Select(p => p.Key + ":" + string.Join(",", p.Value))));
        Notify();
    }

    /// <summary>The colours an account can be given.</summary>
    public static (string Name, Color Color)[] Palette => LabelColors.All;

    static Dictionary<string, string> Colors()
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var part in (AppSettings.GetString(ColorsKey) ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var split = part.Split('=', 2);
            if (split.Length == 2) result[split[0]] = split[1];
        }
        return result;
    }

    /// <summary>The stored colour of an account, `null` while it still uses the one it was given.</summary>
    public static string StoredColor(Guid account) => Colors().TryGetValue(account.ToString(), out var value) ? value : null;

    /// <summary>The colour of an account: its own, else one taken from the list.</summary>
    public static Color ColorOf(Guid account)
    {
        if (Colors().TryGetValue(account.ToString(), out var value))
        {
            // A value starting with '#' is a custom hex colour; any other value is read as a
            // preset number. A value that is neither falls through to the assigned colour.
            if (value.StartsWith('#') && Look.ParseHex(value) is { } hex) return hex;
            if (int.TryParse(value, out var name) && LabelColors.Of(name) is { } preset) return preset;
        }
        // Graphite is never handed out automatically.
        var others = Palette.Where(c => c.Name != "Graphite").Select(c => c.Color).ToArray();
        // An account not in the store gets index 0 instead of -1, so the modulo never goes
        // negative. With 7 colours the eighth account, index 7, wraps to the first.
        var index = Math.Max(0, AccountStore.Shared.Accounts.ToList().FindIndex(a => a.Id == account));
        return others[index % others.Length];
    }

    /// <summary>The picker's own preset, when the account has not been given a colour.</summary>
    public static int? PresetOf(Guid account)
    {
        if (Colors().TryGetValue(account.ToString(), out var value))
            return int.TryParse(value, out var name) ? name : null;
        // Unlike ColorOf, this keeps indices into the whole palette, so the preset number skips
        // over Graphite's slot.
        var others = Palette.Select((c, i) => (c, i)).Where(x => x.c.Name != "Graphite").Select(x => x.i).ToArray();
        var index = Math.Max(0, AccountStore.Shared.Accounts.ToList().FindIndex(a => a.Id == account));
        return others[index % others.Length];
    }

    public static void SetPreset(Guid account, int preset) =>
        SetColorValue(account, preset.ToString(CultureInfo.InvariantCulture));

    public static void SetCustom(Guid account, Color color) => SetColorValue(account, Look.Hex(color));

    static void SetColorValue(Guid account, string value)
    {
        var colors = Colors();
        colors[account.ToString()] = value;
        // Rewrites the whole "guid=value;guid=value" list each time.
        AppSettings.SetString(ColorsKey, string.Join(";", colors.Select(p => p.Key + "=" + p.Value)));
        Notify();
    }

    /// <summary>Whether the message list shows each account in its own colour.</summary>
    public static bool ShowsListColors
    {
        get => AppSettings.GetBool(ListColorsKey, false);
        set { AppSettings.Set(ListColorsKey, value); Notify(); }
    }

    /// <summary>Whether the sidebar carries the account profile box.</summary>
    public static bool ShowsAccountProfile
    {
        get => AppSettings.GetBool(ProfileKey, false);
        set { AppSettings.Set(ProfileKey, value); Notify(); }
    }
}

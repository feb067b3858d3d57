// The labels people file mail under, drawn from the fixed set of label colours.

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Obdevel.Platform;

// What a label looks like in preferences, so the field names are the stable part. The colour is an index into
// LabelColors, so no spelling of a colour leaks out.
//
// IsDefault marks the built-in labels, which cannot be deleted.
internal sealed record MailLabel(
    [property: JsonPropertyName("key")] string Key,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("color")] int ColorIndex,
    [property: JsonPropertyName("isDefault")] bool IsDefault,
    [property: JsonPropertyName("sortOrder")] int SortOrder)
{
    /// <summary>
    /// An index outside the colour set falls back to the last colour, so a stored label always has
    /// a colour to show.
    /// </summary>
    [JsonIgnore]
    public Windows.UI.Color Color => LabelColors.Of(ColorIndex) ?? LabelColors.All[^1].Color;

    // The built-in labels have an icon of their own; a label someone made gets a tag.
    [JsonIgnore]
    public Mail.ObdevelIcon Icon => Key switch
    {
        MailLabels.FollowUpKey => Mail.ObdevelIcon.Waiting,
        "cat:receipts" => Mail.ObdevelIcon.Receipt,
        "cat:promotions" => Mail.ObdevelIcon.Megaphone,
        "cat:security" => Mail.ObdevelIcon.Shield,
        "cat:social" => Mail.ObdevelIcon.People,
        "cat:updates" => Mail.ObdevelIcon.Bell,
        "cat:newsletters" => Mail.ObdevelIcon.Newspaper,
        _ => Mail.ObdevelIcon.Tag,
    };
}

// The list of labels and which messages carry them.
//
// "Waiting for Reply" and one label per classifier category exist before anyone asks for one, and none of them can be
// deleted.
internal sealed class MailLabels
{
    // The key of the follow-up label.
    public const string FollowUpKey = "followup";

    private const string LabelsKey = "mailLabels";
    private const string HiddenKey = "hiddenSidebarLabels";

    // Each of these defaults to true.
    public const string AutoLabelKey = "labelsNewMailAutomatically";
    public const string ShowsInListKey = "showsCategoryBadges";
    public const string ShowsSectionKey = "sidebarShowsLabels";

    private static readonly (string Key, string Name, int Color, int SortOrder)[] Defaults =
    [
        // -1 puts the follow-up label ahead of the category labels.
        (FollowUpKey, "Waiting for Reply", 1, -1),
        ("cat:receipts", "Receipts", 8, 0),
        ("cat:promotions", "Promotions", 2, 1),
        ("cat:security", "Security", 5, 2),
        ("cat:social", "Social", 7, 3),
        ("cat:updates", "Updates", 4, 4),
        ("cat:newsletters", "Newsletters", 3, 5),
    ];

    public static MailLabels Shared { get; } = new();

    private List<MailLabel> labels = [];
    /// <summary>
    /// Label keys hidden from the sidebar. This is kept apart from the labels themselves, so hiding
    /// a built-in label never touches its stored record.
    /// </summary>
    private HashSet<string> hidden;

    // message key to the label keys given to it by hand. A "-" in front of a key records a category label that was
    // removed from that message, so the classifier's answer does not bring it back.
    private Dictionary<string, List<string>> assigned;
    public event EventHandler Changed;

    private MailLabels()
    {
        // A missing or unreadable setting leaves an empty list. The defaults are then added back
        // below, so the built-in labels are always present.
        try { labels = JsonSerializer.Deserialize<List<MailLabel>>(AppSettings.GetString(LabelsKey) ?? "") ?? []; }
        catch (Exception) { labels = []; }
        try { hidden = JsonSerializer.Deserialize<HashSet<string>>(AppSettings.GetString(HiddenKey) ?? "") ?? []; }
        catch (Exception) { hidden = []; }
        try
        {
            // Per-message assignments live in their own file rather than in the settings store. A
            // file that is missing or corrupt starts over with no assignments.
            assigned = File.Exists(AssignedFile)
                ? JsonSerializer.Deserialize<Dictionary<string, List<string>>>(File.ReadAllText(AssignedFile)) ?? []
                : [];
        }
        catch (Exception) { assigned = []; }

        // This runs after loading, so a label list that was stored before a default existed gets
        // that default added and written back.
        EnsureDefaults();
    }

    // The label key for a classifier category.
    public static string CategoryKey(string category) => "cat:" + category;

    // On by default.
    public static bool LabelsAutomatically
    {
        get => AppSettings.GetBool(AutoLabelKey, true);
        set { AppSettings.Set(AutoLabelKey, value); Shared.Changed?.Invoke(Shared, EventArgs.Empty); }
    }
    public static bool ShowsInList
    {
        get => AppSettings.GetBool(ShowsInListKey, true);
        set { AppSettings.Set(ShowsInListKey, value); Shared.Changed?.Invoke(Shared, EventArgs.Empty); }
    }
    public static bool ShowsSection
    {
        get => AppSettings.GetBool(ShowsSectionKey, true);
        set { AppSettings.Set(ShowsSectionKey, value); Shared.Changed?.Invoke(Shared, EventArgs.Empty); }
    }

    public IReadOnlyList<MailLabel> All => labels.OrderBy(l => l.SortOrder).ThenBy(l => l.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    public MailLabel Label(string key) => key == null ? null : labels.FirstOrDefault(l => l.Key == key);

    // Adds any default label missing from the stored list.
    private void EnsureDefaults()
    {
        var changed = false;
        foreach (var (key, name, color, order) in Defaults)
        {
            if (labels.All(l => l.Key != key)) { labels.Add(new(key, name, color, true, order)); changed = true; }
        }
        if (changed) WriteLabels();
    }

    public MailLabel Create(string name, int color)
    {
        // Sort order follows the highest existing one. The follow-up label sits at -1 and the
        // category labels at 0 to 5, so a label made by hand sorts after all of them. Labels is
        // never empty here, because the constructor adds the defaults.
        var label = new MailLabel(Guid.NewGuid().ToString().ToUpperInvariant(), name.Trim(), color, false, labels.Max(l => l.SortOrder) + 1);
        labels.Add(label);
        WriteLabels();
        return label;
    }

    public void Update(string key, string name, int color)
    {
        var index = labels.FindIndex(l => l.Key == key);
        if (index < 0) return;
        var trimmed = name.Trim();
        // A blank name keeps the old name. The colour is always taken as given.
        labels[index] = labels[index] with { Name = trimmed.Length > 0 ? trimmed : labels[index].Name, ColorIndex = color };
        WriteLabels();
    }

    // Default labels cannot be deleted; they are hidden with SetHidden instead.
    public void Delete(string key)
    {
        // Only an existing label that is not a default gets past this check. An unknown key or a
        // built-in key does nothing.
        if (Label(key) is not { IsDefault: false }) return;
        labels.RemoveAll(l => l.Key == key);

        // Plain assignments of the label are dropped from every message. A "-" record for this key
        // is left in place, but a label made by hand never gets one, because only category labels
        // do.
        foreach (var keys in assigned.Values) keys.Remove(key);
        WriteAssigned();

        WriteLabels();
    }

    // What fits on a label's round swatch: the initials of a name of several words, or a single word's first two letters.
    public static string Shorten(string name)
    {
        var words = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return words.Length > 1 ? string.Concat(words.Take(3).Select(w => w[0])) : name.Trim()[..Math.Min(2, name.Trim().Length)];
    }

    public bool IsNameTaken(string name, string except) => labels.Any(l => l.Key != except && string.Equals(l.Name, name.Trim(), StringComparison.CurrentCultureIgnoreCase));

    // A colour nothing else in the list is already using, or a fixed one when every one of them is.
    public int UnusedColor()
    {
        var used = labels.Select(l => l.ColorIndex).ToHashSet();
        for (var i = 0; i < LabelColors.All.Length; i++) if (!used.Contains(i)) return i;
        // When every colour is in use, the fallback is index 5.
        return 5;
    }

    // Labels kept out of the sidebar.
    public bool IsHidden(string key) => hidden.Contains(key);
    public void SetHidden(string key, bool hide)
    {
        // Add and Remove report whether anything changed. Setting a label to the state it already
        // has writes nothing and raises no event.
        if (hide ? hidden.Add(key) : hidden.Remove(key))
        {
            AppSettings.SetString(HiddenKey, JsonSerializer.Serialize(hidden));
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    // The account plus the Message-ID, or the mailbox and UID when there is none.
    private static string MessageKey(MessageSummary message) => $"{message.AccountId:N}|{message.MessageId ?? $"{message.MailboxPath}/{message.Uid}"}";

    // The keys a row is shown with: its category label first, unless it was removed, then the ones given to it.
    public List<string> Keys(MessageSummary message)
    {
        var keys = new List<string>();
        assigned.TryGetValue(MessageKey(message), out var given);

        // The automatic label is shown only while automatic labelling is on, and only if the
        // message has not been given a "-" record for it.
        if (LabelsAutomatically && message.Category.Length > 0 && given?.Contains(Removed(CategoryKey(message.Category))) != true)
            keys.Add(CategoryKey(message.Category));

        // Removal records are skipped. A key already added as the category label is not listed
        // twice.
        if (given != null) keys.AddRange(given.Where(k => !k.StartsWith('-') && !keys.Contains(k)));
        return keys;
    }

    public bool Has(MessageSummary message, string key) => Keys(message).Contains(key);

    // The record of a label removed from a message.
    private static string Removed(string key) => "-" + key;

    public void Set(IEnumerable<MessageSummary> messages, string key, bool on)
    {
        var changed = false;
        foreach (var message in messages)
        {
            var id = MessageKey(message);
            var given = assigned.TryGetValue(id, out var existing) ? existing : [];
            // The classifier category counts as automatic only while automatic labelling is on.
            // When it is off, turning the label on stores a plain assignment instead.
            var automatic = LabelsAutomatically && message.Category.Length > 0 && CategoryKey(message.Category) == key;

            if (on)
            {
                // Turning a label on first clears any removal record. An automatic label then
                // needs nothing more stored, since Keys supplies it.
                changed |= given.Remove(Removed(key));
                if (!automatic && !given.Contains(key)) { given.Add(key); changed = true; }
            }
            else
            {
                changed |= given.Remove(key);

                // Without this record the category label would come back from the classifier's answer.
                if (automatic && !given.Contains(Removed(key))) { given.Add(Removed(key)); changed = true; }
            }

            // A message left with no entries is dropped from the map, which keeps the file from
            // filling with empty lists.
            if (given.Count == 0) assigned.Remove(id);
            else assigned[id] = given;
        }
        // The assignments file is written and the event raised only when some message actually
        // changed.
        if (!changed) return;
        WriteAssigned();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    // Every loaded message that carries a label, across the mailboxes of the given accounts, leaving out trash, junk
    // and drafts.
    public List<MessageSummary> Messages(string key, IEnumerable<MailAccount> accounts)
    {
        var found = new List<MessageSummary>();
        foreach (var account in accounts)
        foreach (var mailbox in MailboxStore.Shared.Mailboxes(account.Id).Where(m => m.Role is not MailboxRole.Trash and not MailboxRole.Junk and not MailboxRole.Drafts))
            if (MessageStore.Shared.HasLoaded(account.Id, mailbox.Path))
                found.AddRange(MessageStore.Shared.Messages(account.Id, mailbox.Path).Where(m => Has(m, key)));

        // A message found more than once is listed once, newest first.
        return found.GroupBy(m => m.MessageId ?? $"{m.AccountId}/{m.MailboxPath}/{m.Uid}").Select(g => g.First()).OrderByDescending(m => m.Date).ToList();
    }

    private static string AssignedFile => Path.Combine(AppSettings.Folder, "MessageLabels.json");

    private void WriteLabels()
    {
        AppSettings.SetString(LabelsKey, JsonSerializer.Serialize(labels));
        Changed?.Invoke(this, EventArgs.Empty);
    }
    private void WriteAssigned()
    {
        // A failed write is ignored. Assignments stay in memory and may be lost on the next start.
        try { Directory.CreateDirectory(AppSettings.Folder); File.WriteAllText(AssignedFile, JsonSerializer.Serialize(assigned)); } catch (Exception) { }
    }
}

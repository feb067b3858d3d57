// InboxTabs.cs — the split-inbox model: which tabs exist, what each one shows, and where that is
// remembered between launches. This is data; `TabStrip` draws it. Kept out of the view so the
// tab a user is looking at can be reasoned about (and copied) without a window attached.
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Obdevel.Mail;

namespace Obdevel.Platform
{
    // A custom tab: a user-named collection of label keys, shown as its own pill. Lives here
    // rather than with the other settings-window types because the stored layout names it (and
    // `InboxView`/`TabStrip` build `InboxTabView`s out of it). Persisted as JSON in `AppSettings` —
    // the same place the built-in hidden/enabled flags live.
    internal sealed class CustomInboxTab
    {
        /// <summary>
        /// A fresh Guid is made only when JSON has no id; stored tabs keep theirs, which Save,
        /// Delete and Move match on.
        /// </summary>
        [JsonPropertyName("id")]         public Guid Id { get; set; } = Guid.NewGuid();
        [JsonPropertyName("name")]       public string Name { get; set; } = "";
        [JsonPropertyName("systemImage")] public string SystemImage { get; set; } = "tag.fill";
        [JsonPropertyName("colorRaw")]   public int ColorRaw { get; set; }
        [JsonPropertyName("labelKeys")]  public List<string> LabelKeys { get; set; } = new();

        /// <summary>
        /// An unknown stored colour falls back to the sixth entry of LabelColors.All.
        /// </summary>
        public Windows.UI.Color Color => LabelColors.Of(ColorRaw) ?? LabelColors.All[5].Color;
        /// <summary>
        /// LabelKeys is copied into a new list so editing the copy doesn't change the original's
        /// keys.
        /// </summary>
        public CustomInboxTab Copy() =>
            new() { Id = Id, Name = Name, SystemImage = SystemImage, ColorRaw = ColorRaw, LabelKeys = LabelKeys.ToList() };

        // The glyph the settings window shows for `symbol` — the icon picker's own list, so a
        // stored name still resolves when the list grows or shrinks. `E8EC` (the tag) if it has
        // since left it.
        public static string GlyphOf(string symbol) =>
            Symbols.FirstOrDefault(s => s.Symbol == symbol).Glyph
            ?? "\uE8EC";

        // The icon picker's choices as Segoe glyphs. `SystemImage` stores whichever name was
        // picked, so changing this collection later doesn't strand a stored value.
        public static readonly (string Symbol, string Glyph)[] Symbols = {
            ("tag.fill", "\uE8EC"), ("briefcase.fill", "\uE821"), ("house.fill", "\uE80F"),
            ("star.fill", "\uE735"), ("heart.fill", "\uEB52"), ("folder.fill", "\uE8B7"),
            ("cart.fill", "\uE7BF"), ("airplane", "\uE709"), ("graduationcap.fill", "\uE7BE"),
            ("building.2.fill", "\uE825"), ("dollarsign.circle.fill", "\uE8C7"), ("hammer.fill", "\uE90F"),
            ("chevron.left.forwardslash.chevron.right", "\uE943"), ("newspaper.fill", "\uE8A5"),
            ("bell.fill", "\uEA8F"), ("person.3.fill", "\uE716"),
        };
    }

    // One tab as the list draws it: the "All" tab, a built-in one, or a custom one over whatever
    // category/label rule it carries. Pulled out of `TabStrip` so the inbox can ask a tab whether
    // it *contains* one message — which its badge count needs and the strip itself never did.
    // `LabelKeys` is what *this* tab adds; `ExcludedLabelKeys` is what it takes away — what every
    // tab *before* it has claimed, which is what makes the row a partition rather than
    // overlapping views.
    internal sealed record InboxTabView(
        string Id,
        string Title,
        Obdevel.Mail.InboxTab? BuiltIn,
        CustomInboxTab? Custom,
        Windows.UI.Color Color,
        string[]? Categories,
        List<string> LabelKeys,
        List<string> ExcludedLabelKeys)
    {
        /// <summary>
        /// The All tab is the only view with neither a built-in nor a custom tab behind it.
        /// </summary>
        public bool IsAll => BuiltIn == null && Custom == null;

        // A message is in this tab when it has one of its categories or labels and none of the
        // ones an earlier tab has claimed. The label check itself lives in `MailLabels`, which
        // also knows about a user's own label names; this adds the exclusion.
        public bool Contains(MessageSummary message)
        {
            // All shows every message and ignores categories and exclusions.
            if (IsAll) return true;
            // When Categories is set, only the category decides and LabelKeys is ignored; built-in
            // tabs always carry an empty LabelKeys list.
            bool shown = Categories != null
                ? Categories.Contains(message.Category)
                : LabelKeys.Any(k => InboxTabs.HasLabel(message, k));
            // The exclusion applies to category tabs too, which is how a built-in tab gives up
            // messages a custom tab has claimed.
            return shown && !ExcludedLabelKeys.Any(k => InboxTabs.HasLabel(message, k));
        }
    }

    // The split: an "All" tab, the built-in category tabs that are shown, and the custom label
    // tabs, each toggle kept here.
    //
    // The state is local and per-machine, like the sidebar, and is its own collection rather than
    // tucked into `SidebarSettings`.
    internal static class InboxTabs
    {
        private const string EnabledKey = "inboxTabsEnabled";
        private const string HiddenKey = "inboxTabsHidden";
        private const string CustomKey = "inboxCustomTabs";
        public const string UnreadId = "inboxParts";
        /// <summary>
        /// Also the Id of the first view in Tabs.
        /// </summary>
        public const string AllId = "all";

        // The colour of the "All" pill.
        public static readonly Windows.UI.Color AllColor = Windows.UI.Color.FromArgb(255, 255, 159, 10);

        private static void Notify() => Look.Notify();

        public static bool IsEnabled
        {
            get => AppSettings.GetBool(EnabledKey, true);
            set { AppSettings.Set(EnabledKey, value); Notify(); }
        }

        // Whether the Inbox pill shows the count of unread messages in the tabs. Kept with the
        // other inbox-tab settings because it is one — but as a view preference rather than a
        // structural one: it decides what the Inbox pill reports, not whether the tabs exist.
        public static bool ShowsUnread
        {
            // Stored through Workspaces under UnreadId, not with the other inbox-tab keys here.
            get => Workspaces.ShowsUnread(UnreadId);
            set { Workspaces.SetShowsUnread(UnreadId, value); Notify(); }
        }

        /// <summary>
        /// This lower-case name is the form stored in the hidden list, so renaming an enum member
        /// drops its stored hidden flag.
        /// </summary>
        public static string Key(Obdevel.Mail.InboxTab tab) => tab.ToString().ToLowerInvariant();

        public static string Title(Obdevel.Mail.InboxTab tab) => tab.ToString();

        public static Windows.UI.Color ColorOf(Obdevel.Mail.InboxTab tab) => tab switch
        {
            Obdevel.Mail.InboxTab.Primary    => Windows.UI.Color.FromArgb(255,  10, 132, 255),
            Obdevel.Mail.InboxTab.Updates    => Windows.UI.Color.FromArgb(255, 191,  90, 242),
            Obdevel.Mail.InboxTab.Promotions => Windows.UI.Color.FromArgb(255, 255,  55,  95),
            _                              => Windows.UI.Color.FromArgb(255,  48, 209,  88),
        };

        // The triage categories each tab draws. Primary takes uncategorised and security mail.
        public static string[] Categories(Obdevel.Mail.InboxTab tab) => tab switch
        {
            Obdevel.Mail.InboxTab.Primary    => new[] { "", "security" },
            Obdevel.Mail.InboxTab.Updates    => new[] { "updates", "receipts" },
            Obdevel.Mail.InboxTab.Promotions => new[] { "promotions", "newsletters" },
            _                              => new[] { "social" },
        };

        /// <summary>
        /// Stored as a comma-joined list of lower-case keys; a missing setting or empty entries
        /// give an empty set.
        /// </summary>
        private static HashSet<string> Hidden() =>
            (AppSettings.GetString(HiddenKey) ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).ToHashSet();

        /// <summary>
        /// Primary always counts as shown, even if its key somehow ends up in the stored hidden
        /// list.
        /// </summary>
        public static bool IsShown(Obdevel.Mail.InboxTab tab) =>
            tab == Obdevel.Mail.InboxTab.Primary || !Hidden().Contains(Key(tab));

        public static void SetShown(bool shown, Obdevel.Mail.InboxTab tab)
        {
            // Primary never goes into the hidden set, so it always exists to receive the
            // categories of hidden tabs.
            if (tab == Obdevel.Mail.InboxTab.Primary) return;   // can't hide the tab everything else starts from
            var hidden = Hidden();
            if (shown) hidden.Remove(Key(tab)); else hidden.Add(Key(tab));
            AppSettings.SetString(HiddenKey, string.Join(",", hidden));
            Notify();
        }

        public static List<CustomInboxTab> Custom
        {
            get
            {
                try
                {
                    var json = AppSettings.GetString(CustomKey);
                    // Unreadable or missing JSON gives an empty list instead of an exception, so
                    // one bad setting resets custom tabs rather than breaking the inbox.
                    if (json != null) return JsonSerializer.Deserialize<List<CustomInboxTab>>(json) ?? new();
                }
                catch (Exception) { }
                return new();
            }
            private set
            {
                // Every write replaces the whole list, so Save, Delete and Move each read, change
                // and write back a full copy.
                AppSettings.SetString(CustomKey, JsonSerializer.Serialize(value));
                Notify();
            }
        }

        public static void Save(CustomInboxTab tab)
        {
            var all = Custom;
            var i = all.FindIndex(t => t.Id == tab.Id);
            // Matching is by Id, so saving an edited copy replaces the stored tab in place and
            // keeps its position.
            if (i >= 0) all[i] = tab; else all.Add(tab);
            Custom = all;
        }

        public static void Delete(CustomInboxTab tab)
        {
            var all = Custom;
            all.RemoveAll(t => t.Id == tab.Id);
            Custom = all;
        }

        public static void Move(CustomInboxTab tab, int offset)
        {
            var all = Custom;
            var i = all.FindIndex(t => t.Id == tab.Id);
            int j = i + offset;
            // A tab not found or a move past either end does nothing and writes nothing; offset
            // swaps with one neighbour rather than shifting the list.
            if (i < 0 || j < 0 || j >= all.Count) return;
            (all[i], all[j]) = (all[j], all[i]);
            Custom = all;
        }

        public static List<InboxTabView> Tabs
        {
            get
            {
                // A custom tab with no label keys is left out of the row entirely, because it
                // could never contain a message.
                var custom = Custom.Where(t => t.LabelKeys.Count > 0).ToList();
                var allCustomKeys = custom.SelectMany(t => t.LabelKeys).ToList();

                var views = new List<InboxTabView>
                {
                    new(AllId, "All", null, null, AllColor, null, new(), new()),
                };

                var builtIn = Enum.GetValues<Obdevel.Mail.InboxTab>();

                // The categories of a hidden built-in tab must not vanish from the split: fold
                // them into Primary.
                var foldedCategories = builtIn.Where(t => !IsShown(t)).SelectMany(Categories).ToArray();

                // Every shown built-in tab excludes all custom-tab label keys, so a labelled
                // message leaves its category tab for the custom tab. Primary also takes the
                // categories of hidden tabs, so hiding Updates moves "updates" and "receipts" into
                // Primary.
                views.AddRange(builtIn.Where(IsShown).Select(tab => new InboxTabView(
                    Key(tab), Title(tab), tab, null, ColorOf(tab),
                    tab == Obdevel.Mail.InboxTab.Primary
                        ? Categories(tab).Concat(foldedCategories).ToArray()
                        : Categories(tab),
                    new List<string>(), allCustomKeys)));

                // Each custom tab excludes the label keys of every custom tab before it, so a
                // message with labels from two custom tabs appears only in the earlier one.
                // Reordering with Move changes which tab keeps such a message.
                for (int i = 0; i < custom.Count; i++)
                {
                    var ct = custom[i];
                    views.Add(new InboxTabView(ct.Id.ToString(), ct.Name, null, ct, ct.Color, null,
                        ct.LabelKeys, custom.Take(i).SelectMany(t => t.LabelKeys).ToList()));
                }
                return views;
            }
        }

        // The strip is shown only when there is something to split.
        public static bool IsSplit => IsEnabled && Tabs.Count > 2;

        public static bool HasLabel(MessageSummary message, string key) => MailLabels.Shared.Has(message, key);
    }
}

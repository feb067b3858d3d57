/*
 * Builds the contacts tab as three columns in one Grid: a collapsible groups sidebar, a
 * virtualized list of people with letter headers, and an inspector that shows a person, an editor
 * or an overview, with a drag handle between list and inspector. Most changes end in Refresh,
 * which calls RebuildGroups, RebuildList and ShowInspector in that order. RebuildList turns the
 * book's filtered people into a flat entries list with a matching tops list of y offsets; the
 * ItemsRepeater holds only indexes into entries. The realized map ties each live element back to
 * its index so pointer handlers and repaints find their person. Group, sort, sidebar visibility
 * and card width are read from AppSettings in the constructor and written back whenever they
 * change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obdevel.Controls;
using Obdevel.Onboarding;
using Obdevel.Platform;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.System;
using Windows.UI.Core;

namespace Obdevel.People;

/// <summary>
/// The Contacts tab. A groups sidebar, a card for the selected person, and a
/// pinned header that always reads which letter the list below is under.
/// </summary>
internal sealed class ContactsPage : UserControl
{
    /// <summary>
    /// Card width bounds in pixels; CardWidth and ResizeCard clamp every stored or dragged width
    /// into 320 to 560.
    /// </summary>
    const double CardDefault = 380.0;
    const double CardMin = 320.0;
    const double CardMax = 560.0;
    /// <summary>
    /// These heights must match what Draw gives each element, because tops are computed from these
    /// constants rather than measured; PlaceStickyHeader and ScrollTo both depend on them.
    /// </summary>
    const double RowHeight = 46;
    const double HeaderHeight = 22;
    /// <summary>
    /// Settings keys read in the constructor and written by SetGroup, the sort menu and the sidebar
    /// toggle.
    /// </summary>
    const string GroupKey = "contactsGroup", SortKey = "contactsSort", SidebarKey = "contactsShowsSidebar";
    const string CardWidthKey = "columnWidth.contactCard";

    readonly ContactBook book;

    ContactGroup group;
    ContactSort sort;
    bool showsSidebar;
    /// <summary>
    /// Holds the raw stored or dragged width; the CardWidth property clamps it when read, so a
    /// stored 900 is laid out as 560.
    /// </summary>
    double cardWidth = CardDefault;
    double CardWidth => Math.Clamp(cardWidth, CardMin, CardMax);

    /// <summary>
    /// The search text the list was last built with; the TextChanged handler compares against it,
    /// so setting the box's text from SetQuery does not rebuild the list a second time.
    /// </summary>
    string query = "";
    /// <summary>
    /// Id of the selected person, or null; ShowInspector clears it when the book no longer has that
    /// Id.
    /// </summary>
    string? selectedID;
    /// <summary>
    /// Id of the row under the pointer; Draw and RedrawRows paint it lighter than plain rows but
    /// darker than none.
    /// </summary>
    string? hoverID;
    /// <summary>
    /// While non-null the inspector shows an editor for this session instead of the selected
    /// person's details.
    /// </summary>
    ContactEditSession? editing;

    // Rebuilt with the list, so a key can resolve the row the user sees.
    List<ContactPerson> shown = [];

    readonly Grid root;
    readonly Border sidebarPanel;
    readonly StackPanel groupRows;
    readonly TextBlock listTitle, countText;
    readonly PlainButton sortButton;
    readonly TextBox search;
    readonly Border searchBox;
    readonly PlainButton clearSearch;
    readonly Grid listBody;
    readonly ScrollViewer scroll;
    readonly ItemsRepeater repeater;
    readonly Border stickyHeader;
    readonly TextBlock stickyLetter;
    readonly Border inspectorPanel;
    readonly Grid inspector;
    readonly ColumnResizeHandle cardHandle;
    /// <summary>
    /// The clamped card width captured when a drag begins; ResizeCard measures each new width
    /// against it.
    /// </summary>
    double dragStart;

    /// <summary>
    /// Flat row list for the repeater: a header entry has a letter and no person, a row entry has a
    /// person and no letter.
    /// </summary>
    List<(string? letter, ContactPerson? person)> entries = [];
    /// <summary>
    /// Parallel to entries: tops[i] is the y offset where entries[i] starts, built by the Add
    /// helper in RebuildList.
    /// </summary>
    readonly List<double> tops = [];
    /// <summary>
    /// True only when the list carries letter headers; PlaceStickyHeader hides the pinned header
    /// and ScrollTo ignores its height when false.
    /// </summary>
    bool isLettered;
    /// <summary>
    /// Key of the view now in the inspector: "edit|" plus a session Id, "person|" plus a person Id,
    /// or "overview"; ShowInspector uses it to keep an open editor and to skip the fade on repeated
    /// shows.
    /// </summary>
    string shownInspector = "";

    public ContactsPage()
    {
        // Saved group, sort, sidebar state and card width are restored before any control is
        // built, so the controls start in the saved state.
        book = ContactBook.Shared;
        group = ContactGroups.Parse(AppSettings.GetString(GroupKey));
        sort = ContactGroups.ParseSort(AppSettings.GetString(SortKey));
        showsSidebar = AppSettings.GetBool(SidebarKey, true);
        cardWidth = AppSettings.GetDouble(CardWidthKey, CardDefault);

        // Must exist before Sidebar runs, because Sidebar puts it inside its scroll viewer.
        groupRows = new StackPanel { Spacing = 1, Padding = new Thickness(8, 0, 8, 8) };
        sidebarPanel = Panel(Sidebar());
        sidebarPanel.Width = 220;
        sidebarPanel.Margin = new Thickness(0, 0, 8, 0);

        // Title and count are created here and placed later by ListColumn; RebuildList fills their
        // text.
        listTitle = Ui.Text("", 15, FontWeights.SemiBold);
        countText = Ui.Text("", 11.5, null, Ui.Secondary);
        search = new TextBox { PlaceholderText = "Search" };
        clearSearch = ClearSearchButton();
        // One element kind serves headers and rows; Draw paints each as its entry asks.
        repeater = new ItemsRepeater
        {
            ItemTemplate = (DataTemplate)Microsoft.UI.Xaml.Markup.XamlReader.Load(
                "<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\"><Grid/></DataTemplate>"),
        };
        // These two handlers keep realized in step with the elements the repeater has on screen,
        // so PersonOf and RedrawRows only see live elements.
        repeater.ElementPrepared += OnElementPrepared;
        repeater.ElementClearing += OnElementClearing;
        scroll = new ScrollViewer
        {
            Content = repeater,
            IsTabStop = true,
            UseSystemFocusVisuals = false,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        // Every scroll step repositions the pinned letter header.
        scroll.ViewChanged += OnScrollChanged;
        // Preview, so the arrows move the selection before the scroller spends them on scrolling.
        scroll.PreviewKeyDown += OnListKey;
        // Typed letters and digits on the focused list go to the search box through
        // OnListCharacter.
        scroll.CharacterReceived += OnListCharacter;
        // The sort button and search field must exist before ListColumn runs below, since it
        // places them in its header and search rows.
        sortButton = SortButton();
        searchBox = SearchField();
        listBody = new Grid();

        stickyLetter = Ui.Text("", 11.5, FontWeights.SemiBold, Ui.Secondary);
        stickyLetter.VerticalAlignment = VerticalAlignment.Center;
        // An overlay on top of the list that ignores hit testing, so clicks pass through to the
        // rows under it; it stays collapsed until PlaceStickyHeader shows it.
        stickyHeader = new Border
        {
            Height = HeaderHeight,
            Padding = new Thickness(14, 0, 14, 0),
            Background = Ui.Brush(ContactPieces.Panel),
            VerticalAlignment = VerticalAlignment.Top,
            Visibility = Visibility.Collapsed,
            IsHitTestVisible = false,
            Child = stickyLetter,
        };
        var list = Panel(ListColumn());

        // Its children are swapped by Replace each time ShowInspector picks a new view.
        inspector = new Grid();
        inspectorPanel = Panel(inspector);
        inspectorPanel.Width = CardWidth;
        // The handle is wired to the card width through four callbacks: the current width at drag
        // start, each new width while dragging, saving at the end, and returning to the default.
        cardHandle = new ColumnResizeHandle
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            CurrentWidth = BeginCardResize,
            Resize = ResizeCard,
            Ended = SaveCardWidth,
            Reset = ResetCardWidth,
        };

        // Columns: sidebar at its own width, list taking the rest, an 8 pixel column holding the
        // handle, and the inspector at CardWidth.
        root = new Grid { Padding = new Thickness(8, 4, 4, 4) };
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        root.Children.Add(sidebarPanel);
        Grid.SetColumn(list, 1);
        root.Children.Add(list);
        Grid.SetColumn(cardHandle, 2);
        root.Children.Add(cardHandle);
        Grid.SetColumn(inspectorPanel, 3);
        root.Children.Add(inspectorPanel);
        // Sets the sidebar's starting visibility from the saved setting without a fade.
        ApplySidebar(false);

        Content = root;
        // Book change events are only subscribed while the page is loaded.
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    /// <summary>Fires when a contact's detail asks for their mail.</summary>
    public static event System.EventHandler<MessageSummary>? EmailRequested;

    /// <summary>Fires when a contact's detail asks for their mail, searched by a field.</summary>
    public static event System.EventHandler<string>? SearchRequested;

    /// <summary>Fires when another part of the app asks to open a contact by email address.</summary>
    public static event System.EventHandler<string>? OpenRequested;

    /// <summary>A rounded panel behind a column's content.</summary>
    static Border Panel(UIElement child) => new()
    {
        Background = Ui.Brush(ContactPieces.Panel),
        CornerRadius = new CornerRadius(8),
        Child = child,
    };

    /// <summary>Opens Contacts on one person, by email address.</summary>
    public static void ShowContact(string email)
    {
        // The address is kept statically, so a page that loads later still picks it up in
        // OnLoaded; a page already loaded applies it at once.
        focusEmail = email;
        OpenRequested?.Invoke(null, email);
        if (current is { IsLoaded: true } page) page.ApplyFocus();
    }

    /// <summary>
    /// Shared by all instances: focusEmail waits for a loaded page and book, and current is the
    /// last page that loaded, which ShowContact targets.
    /// </summary>
    static string? focusEmail;
    static ContactsPage? current;

    /// <summary>
    /// Does nothing until the book has loaded, leaving focusEmail set so the call after loading in
    /// OnLoaded retries; the pending address is cleared only once it is handled.
    /// </summary>
    void ApplyFocus()
    {
        var email = focusEmail;
        if (email is null || !book.HasLoaded) return;
        focusEmail = null;

        var person = book.PersonWithEmail(email);
        if (person is not null)
        {
            // The search is cleared so the person can't be filtered out; if the current group
            // still excludes them with an empty query, the All group is chosen.
            SetQuery("");
            if (!book.PeopleIn(group, "", sort).Any(p => p.Id == person.Id)) SetGroup(ContactGroup.All);
            Select(person.Id);
            return;
        }

        // Nobody has this address, so a new card is started with it.
        var draft = ContactCard.NewObdevel();
        // The unknown address becomes the draft's work email; selection is cleared and the
        // session's null second argument marks the card as new.
        draft.Emails = [new ContactField { Label = ContactLabel.Work, Value = email }];
        selectedID = null;
        editing = new ContactEditSession(draft, null);
        Refresh();
    }

    /// <summary>
    /// Refresh runs before the await so the list shows its loading skeleton while HasLoaded is
    /// false; ApplyFocus runs again once loading finishes.
    /// </summary>
    async void OnLoaded(object sender, RoutedEventArgs e)
    {
        current = this;
        book.Changed += OnBookChanged;
        Refresh();
        await book.Load();
        ApplyFocus();
    }

    /// <summary>
    /// Unsubscribing stops a removed page from rebuilding on book changes; OnLoaded subscribes
    /// again when it returns.
    /// </summary>
    void OnUnloaded(object sender, RoutedEventArgs e) => book.Changed -= OnBookChanged;

    void OnBookChanged(object? sender, EventArgs e) => Refresh();

    #region Sidebar

    /// <summary>
    /// A title row above a hidden-scrollbar scroller that holds groupRows.
    /// </summary>
    FrameworkElement Sidebar()
    {
        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        var title = Ui.Text("Contacts", 15, FontWeights.SemiBold);
        title.Margin = new Thickness(16, 14, 16, 10);
        AutomationProperties.SetHeadingLevel(title, AutomationHeadingLevel.Level1);
        grid.Children.Add(title);

        var scroll = new ScrollViewer { Content = groupRows, VerticalScrollBarVisibility = ScrollBarVisibility.Hidden };
        Grid.SetRow(scroll, 1);
        grid.Children.Add(scroll);
        return grid;
    }

    /// <summary>Rebuilds the group rows, each with its count.</summary>
    void RebuildGroups()
    {
        // Rebuilds a row for every ContactGroup value; counts read 0 until the book loads, and a
        // zero count shows no number at all.
        groupRows.Children.Clear();
        foreach (var item in Enum.GetValues<ContactGroup>())
        {
            var isSelected = item == group;
            var count = book.HasLoaded ? book.CountIn(item) : 0;

            var face = new Grid
            {
                Height = 30,
                Padding = new Thickness(9, 0, 9, 0),
                CornerRadius = new CornerRadius(7),
                ColumnSpacing = 9,
            };
            face.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
            face.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            face.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var icon = ContactPieces.Icon(GroupSymbol(item), 15,
                isSelected ? Ui.Accent : Ui.Secondary, 1.8);
            icon.HorizontalAlignment = HorizontalAlignment.Center;
            face.Children.Add(icon);

            var title = Ui.Text(ContactGroups.Title(item), 13,
                isSelected ? FontWeights.SemiBold : FontWeights.Normal);
            title.VerticalAlignment = VerticalAlignment.Center;
            title.TextTrimming = TextTrimming.CharacterEllipsis;
            Grid.SetColumn(title, 1);
            face.Children.Add(title);

            if (count > 0)
            {
                // Counts use the current culture's grouping, so 1234 reads as 1,234 in English.
                var number = Ui.Text(count.ToString("N0", System.Globalization.CultureInfo.CurrentCulture),
                    11.5, null, Ui.Tertiary);
                number.VerticalAlignment = VerticalAlignment.Center;
                number.Margin = new Thickness(4, 0, 0, 0);
                Grid.SetColumn(number, 2);
                face.Children.Add(number);
            }

            var row = new PlainButton(highlightsOnHover: false)
            {
                Content = face,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                IsTabStop = false,
            };
            // Selected row 10% white, hovered 5%, otherwise clear; isSelected is fixed per
            // rebuild, so a new group only repaints after RebuildGroups runs again.
            row.Draw = (hovering, _, _) =>
                face.Background = Ui.Brush(Ui.White(isSelected ? 0.10 : hovering ? 0.05 : 0));
            // Choosing the group already shown does nothing, through the guard in SetGroup.
            row.Click += (_, _) => SetGroup(item);
            AutomationProperties.SetName(row, ContactGroups.Title(item));
            groupRows.Children.Add(row);
        }
    }

    /// <summary>
    /// Any group without its own case, including one added later to the enum, falls to the tray
    /// icon.
    /// </summary>
    static ContactSymbol GroupSymbol(ContactGroup group) => group switch
    {
        ContactGroup.All => ContactSymbol.Person2,
        ContactGroup.Starred => ContactSymbol.Star,
        ContactGroup.Frequent => ContactSymbol.ArrowUpMessage,
        ContactGroup.Recent => ContactSymbol.Clock,
        ContactGroup.FromMail => ContactSymbol.Envelope,
        _ => ContactSymbol.TrayFull,
    };

    /// <summary>
    /// Returns early for the current group; otherwise it persists the choice and jumps the list to
    /// the top before rebuilding, so a new group doesn't open partway down.
    /// </summary>
    void SetGroup(ContactGroup value)
    {
        if (group == value) return;
        group = value;
        AppSettings.SetString(GroupKey, ContactGroups.Raw(value));
        scroll.ChangeView(null, 0, null, disableAnimation: true);
        Refresh();
    }

    #endregion

    #region List

    /// <summary>Shows or hides the groups sidebar.</summary>
    void ApplySidebar(bool animated)
    {
        // The fade only plays when showing, so hiding is instant.
        sidebarPanel.Visibility = showsSidebar ? Visibility.Visible : Visibility.Collapsed;
        if (showsSidebar && animated) Ui.FadeIn(sidebarPanel, 0.25);
    }

    FrameworkElement ListColumn()
    {
        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        // Four header columns: sidebar toggle, title with count, sort button, new contact button.
        var header = new Grid { Padding = new Thickness(12, 10, 12, 10), ColumnSpacing = 8 };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        PlainButton button(ContactSymbol symbol, string label, Action action) =>
            ContactPieces.RoundButton(symbol, label, action);

        // Assigned null first so the lambda can refer to the button it is being assigned to, to
        // relabel it after each toggle.
        PlainButton sidebarButton = null!;
        sidebarButton = button(ContactSymbol.SidebarLeft, "Hide Groups", () =>
        {
            showsSidebar = !showsSidebar;
            AppSettings.Set(SidebarKey, showsSidebar);
            ApplySidebar(true);
            var label = showsSidebar ? "Hide Groups" : "Show Groups";
            ToolTipService.SetToolTip(sidebarButton, label);
            AutomationProperties.SetName(sidebarButton, label);
        });
        // The button is created with the Hide label, so it is relabelled here when the sidebar
        // starts hidden.
        if (!showsSidebar)
        {
            ToolTipService.SetToolTip(sidebarButton, "Show Groups");
            AutomationProperties.SetName(sidebarButton, "Show Groups");
        }
        header.Children.Add(sidebarButton);

        var title = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        listTitle.TextTrimming = TextTrimming.CharacterEllipsis;
        title.Children.Add(listTitle);
        title.Children.Add(countText);
        Grid.SetColumn(title, 1);
        header.Children.Add(title);

        Grid.SetColumn(sortButton, 2);
        header.Children.Add(sortButton);

        var add = button(ContactSymbol.Plus, "New Contact", StartNew);
        Grid.SetColumn(add, 3);
        header.Children.Add(add);

        grid.Children.Add(header);

        Grid.SetRow(searchBox, 1);
        grid.Children.Add(searchBox);

        var divider = ContactPieces.Divider();
        Grid.SetRow(divider, 2);
        grid.Children.Add(divider);

        Grid.SetRow(listBody, 3);
        grid.Children.Add(listBody);
        return grid;
    }

    /// <summary>Sort By, as a menu of checkable options.</summary>
    PlainButton SortButton()
    {
        // The round button gets an empty action; the menu is built fresh on each click, so its
        // check mark always follows the current sort.
        var button = ContactPieces.RoundButton(ContactSymbol.ArrowUpArrowDown, "Sort By", () => { });
        button.Click += (_, _) =>
        {
            var menu = new MenuFlyout();
            foreach (var option in Enum.GetValues<ContactSort>())
            {
                var item = new ToggleMenuFlyoutItem
                {
                    Text = ContactGroups.Title(option),
                    IsChecked = option == sort,
                };
                // Picking an option, even the current one, persists it, jumps to the top and
                // rebuilds everything.
                item.Click += (_, _) =>
                {
                    sort = option;
                    AppSettings.SetString(SortKey, ContactGroups.Raw(option));
                    scroll.ChangeView(null, 0, null, disableAnimation: true);
                    Refresh();
                };
                menu.Items.Add(item);
            }
            menu.ShowAt(button);
        };
        return button;
    }

    Border SearchField()
    {
        var row = new Grid { ColumnSpacing = 8, Padding = new Thickness(10, 0, 10, 0) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        row.Children.Add(ContactPieces.Icon(ContactSymbol.Magnifier, 14, Ui.Secondary, 1.9));

        Ui.Plain(search, 13);
        Grid.SetColumn(search, 1);
        row.Children.Add(search);

        Grid.SetColumn(clearSearch, 2);
        row.Children.Add(clearSearch);

        // A rounded pill around icon, text box and clear button; its background brightens while
        // the text box has focus.
        var box = new Border
        {
            Height = 32,
            CornerRadius = new CornerRadius(16),
            BorderThickness = new Thickness(1),
            BorderBrush = Ui.Brush(Ui.White(0.06)),
            Background = Ui.Brush(Ui.White(0.04)),
            Margin = new Thickness(12, 0, 12, 10),
            Child = row,
        };
        // A tap anywhere in the pill, icon included, focuses the text box.
        box.Tapped += (_, _) => search.Focus(FocusState.Programmatic);
        search.GotFocus += (_, _) => box.Background = Ui.Brush(Ui.White(0.07));
        search.LostFocus += (_, _) => box.Background = Ui.Brush(Ui.White(0.04));

        search.TextChanged += (_, _) =>
        {
            // Setting search.Text in SetQuery raises this event too; query already matches then,
            // so the list is not rebuilt twice.
            if (search.Text == query) return;
            query = search.Text;
            clearSearch.Visibility = query.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            // Typing jumps the list back to the top; SetQuery does not.
            scroll.ChangeView(null, 0, null, disableAnimation: true);
            RebuildList();
        };
        search.PreviewKeyDown += (_, e) =>
        {
            switch (e.Key)
            {
                // The first Escape clears the text, a second one with nothing typed hands focus to
                // the list.
                case VirtualKey.Escape:
                    if (query.Length == 0) scroll.Focus(FocusState.Programmatic);
                    else SetQuery("");
                    e.Handled = true;
                    break;
                // Down selects the next row, or the first one when none is selected, and moves
                // focus to the list so further arrows go to OnListKey.
                case VirtualKey.Down:
                    Move(1);
                    scroll.Focus(FocusState.Programmatic);
                    e.Handled = true;
                    break;
            }
        };
        return box;
    }

    PlainButton ClearSearchButton()
    {
        // Hidden until there is query text; SetQuery and the TextChanged handler toggle it.
        var button = new PlainButton(highlightsOnHover: false)
        {
            Content = ContactPieces.CircleMark(15, Ui.Tertiary, "x", ContactPieces.Panel),
            Visibility = Visibility.Collapsed,
            VerticalAlignment = VerticalAlignment.Center,
            IsTabStop = false,
        };
        button.Click += (_, _) => SetQuery("");
        ToolTipService.SetToolTip(button, "Clear Search");
        AutomationProperties.SetName(button, "Clear Search");
        return button;
    }

    /// <summary>
    /// Writes query before the box's text, so the TextChanged handler sees a match and leaves the
    /// rebuild to this method.
    /// </summary>
    void SetQuery(string value)
    {
        query = value;
        search.Text = value;
        clearSearch.Visibility = value.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        RebuildList();
    }

    /// <summary>
    /// Order matters: RebuildList sets up entries and selection lookups before ShowInspector
    /// decides what the card shows.
    /// </summary>
    void Refresh()
    {
        RebuildGroups();
        RebuildList();
        ShowInspector();
    }

    /// <summary>Reads the book again and rebuilds the rows under it.</summary>
    void RebuildList()
    {
        // The book filters by group and query and sorts by sort; shown keeps that order.
        shown = book.PeopleIn(group, query, sort);

        listTitle.Text = ContactGroups.Title(group);
        // Before loading it reads "Loading"; after it, "1 person" or a grouped count such as
        // "1,234 people", including "0 people".
        countText.Text = book.HasLoaded
            ? shown.Count == 1 ? "1 person" : shown.Count.ToString("N0", System.Globalization.CultureInfo.CurrentCulture) + " people"
            : "Loading";

        // Frequent and Recent groups come in their own order, so sorting is disabled for them and
        // they get no letter headers.
        var custom = group is ContactGroup.Frequent or ContactGroup.Recent;
        sortButton.IsEnabled = !custom;
        // Headers appear only for an alphabetical sort in a group that isn't Frequent or Recent.
        isLettered = sort != ContactSort.Recent && !custom;

        entries = [];
        tops.Clear();
        var y = 0.0;
        // Appends an entry with its top and advances y by its height: a header A at 0, two rows at
        // 22 and 68, then header B at 114.
        void Add(string? letter, ContactPerson? person)
        {
            entries.Add((letter, person));
            tops.Add(y);
            y += letter is not null ? HeaderHeight : RowHeight;
        }

        // Recent and Frequent are ranges you chose, not alphabets to orient in.
        foreach (var (letter, people) in isLettered ? Sections(shown) : [(null, shown)])
        {
            if (letter is not null) Add(letter, null);
            foreach (var person in people) Add(null, person);
        }

        listBody.Children.Clear();
        // The skeleton or empty state replaces the scroller and pinned header, so neither is in
        // the tree until there are rows.
        if (!book.HasLoaded)
        {
            listBody.Children.Add(Skeleton());
            return;
        }
        if (shown.Count == 0)
        {
            listBody.Children.Add(EmptyState());
            return;
        }

        // Realized is emptied because a new ItemsSource re-prepares elements; the items are plain
        // indexes, and Draw looks each one up in entries.
        realized.Clear();
        repeater.ItemsSource = entries.Select((_, i) => (object)i).ToList();

        // Scroller and pinned header share one grid cell, with the header added last so it draws
        // on top.
        listBody.Children.Add(scroll);
        listBody.Children.Add(stickyHeader);
        PlaceStickyHeader();
    }

    /// <summary>Sections already arrive in order; this groups without lifting them.</summary>
    static List<(string letter, List<ContactPerson> people)> Sections(List<ContactPerson> people)
    {
        // Groups people by SectionLetter in first-seen order with a linear search per person, so
        // the input's order inside each letter is kept; letters B, #, C come out as B, C, #.
        var sections = new List<(string letter, List<ContactPerson> people)>();
        foreach (var person in people)
        {
            var letter = person.SectionLetter;
            var index = sections.FindIndex(s => s.letter == letter);
            if (index < 0) sections.Add((letter, [person]));
            else sections[index].people.Add(person);
        }

        // "#" always sorts to the end, wherever the first punctuated name fell.
        var hash = sections.FindIndex(s => s.letter == "#");
        if (hash >= 0 && hash != sections.Count - 1)
        {
            var moved = sections[hash];
            sections.RemoveAt(hash);
            sections.Add(moved);
        }
        return sections;
    }

    /// <summary>The people in row order, headers excluded.</summary>
    List<ContactPerson> Ordered =>
        entries.Where(e => e.person is not null).Select(e => e.person!).ToList();

    /// <summary>
    /// Maps each element the repeater has on screen to its index in entries; filled by Prepare,
    /// emptied by OnElementClearing and RebuildList.
    /// </summary>
    readonly Dictionary<FrameworkElement, int> realized = [];

    /// <summary>
    /// Records the index before drawing so handlers attached in Draw can resolve the element at
    /// once.
    /// </summary>
    void Prepare(Grid element, int index)
    {
        realized[element] = index;
        Draw(element, index);
    }

    void OnElementPrepared(ItemsRepeater sender, ItemsRepeaterElementPreparedEventArgs args) =>
        Prepare((Grid)args.Element, args.Index);

    void OnElementClearing(ItemsRepeater sender, ItemsRepeaterElementClearingEventArgs args) =>
        realized.Remove((FrameworkElement)args.Element);

    void OnScrollChanged(object? sender, ScrollViewerViewChangedEventArgs e) => PlaceStickyHeader();

    /// <summary>Paints the element standing at an index; headers and rows share one element.</summary>
    void Draw(Grid element, int index)
    {
        // A recycled element may last have been a header or another person's row, so everything is
        // reset; handlers are removed before Draw adds them again, so none are attached twice.
        element.Children.Clear();
        element.ColumnDefinitions.Clear();
        element.Background = null;
        element.Padding = new Thickness(0);
        element.Tapped -= OnRowTapped;
        element.DoubleTapped -= OnRowDoubleTapped;
        element.RightTapped -= OnRowRightTapped;
        element.PointerEntered -= OnRowEntered;
        element.PointerExited -= OnRowExited;
        // An index outside entries leaves the element blank.
        if (index < 0 || index >= entries.Count) return;

        var (letter, person) = entries[index];
        // Headers get no pointer handlers, so they can't be tapped, hovered or selected.
        if (letter is not null)
        {
            element.Height = HeaderHeight;
            element.Background = Ui.Brush(ContactPieces.Panel);
            element.Padding = new Thickness(14, 0, 14, 0);
            var header = Ui.Text(letter, 11.5, FontWeights.SemiBold, Ui.Secondary);
            header.VerticalAlignment = VerticalAlignment.Center;
            element.Children.Add(header);
            AutomationProperties.SetHeadingLevel(element, AutomationHeadingLevel.Level2);
            return;
        }
        var item = person!;

        element.Height = RowHeight;
        element.Padding = new Thickness(14, 0, 14, 0);
        element.ColumnSpacing = 10;
        element.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        element.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        element.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Selection at 8% white wins over hover at 4.5%, the same shades RedrawRows uses.
        var selected = item.Id == selectedID;
        element.Background = Ui.Brush(Ui.White(selected ? 0.08 : hoverID == item.Id ? 0.045 : 0));

        var mark = ContactPieces.Avatar(item, 30);
        mark.VerticalAlignment = VerticalAlignment.Center;
        element.Children.Add(mark);

        var text = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        var name = Ui.Text(item.DisplayName, 13, FontWeights.Medium);
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        text.Children.Add(name);
        if (item.Subtitle.Length > 0)
        {
            var detail = Ui.Text(item.Subtitle, 11.5, null, Ui.Secondary);
            detail.TextTrimming = TextTrimming.CharacterEllipsis;
            text.Children.Add(detail);
        }
        Grid.SetColumn(text, 1);
        element.Children.Add(text);

        // The star column is filled only for starred people; its Auto width then collapses to
        // nothing.
        if (book.IsStarred(item))
        {
            var star = ContactPieces.Icon(ContactSymbol.StarFill, 11, ContactPieces.Yellow, 1.7);
            Grid.SetColumn(star, 2);
            AutomationProperties.SetName(star, "Starred");
            element.Children.Add(star);
        }

        AutomationProperties.SetName(element, item.DisplayName);
        element.Tapped += OnRowTapped;
        element.DoubleTapped += OnRowDoubleTapped;
        element.RightTapped += OnRowRightTapped;
        element.PointerEntered += OnRowEntered;
        element.PointerExited += OnRowExited;
    }

    /// <summary>
    /// Turns an event sender back into its person through realized; headers, unknown elements and
    /// indexes past entries give null.
    /// </summary>
    ContactPerson? PersonOf(object? sender) =>
        sender is FrameworkElement element && realized.TryGetValue(element, out var index) && index < entries.Count
            ? entries[index].person : null;

    void OnRowTapped(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e)
    {
        // Focus moves to the scroller so arrow, Enter and Delete keys act on the new selection.
        if (PersonOf(sender) is { } person) { Select(person.Id); scroll.Focus(FocusState.Programmatic); }
    }

    void OnRowDoubleTapped(object sender, Microsoft.UI.Xaml.Input.DoubleTappedRoutedEventArgs e)
    {
        if (PersonOf(sender) is { } person) StartEditing(person);
    }

    void OnRowRightTapped(object sender, Microsoft.UI.Xaml.Input.RightTappedRoutedEventArgs e)
    {
        // The menu is built per right tap: the edit label depends on whether the person is saved,
        // and the star item flips the state read when the menu opened.
        if (PersonOf(sender) is not { } person || sender is not FrameworkElement element) return;
        var menu = new MenuFlyout();
        menu.Items.Add(ContactPieces.MenuItem(person.IsSaved ? "Edit Contact" : "Add to Contacts",
            () => StartEditing(person)));
        var starredNow = book.IsStarred(person);
        menu.Items.Add(ContactPieces.MenuItem(starredNow ? "Unstar" : "Star",
            () => book.SetStarred(!starredNow, person)));
        if (person.PrimaryEmail is { } email)
            menu.Items.Add(ContactPieces.MenuItem("Copy Email Address", () => ContactPieces.Copy(email)));
        menu.Items.Add(new MenuFlyoutSeparator());
        menu.Items.Add(ContactPieces.MenuItem("Delete Contact", () => ConfirmDelete(person), destructive: true));
        menu.ShowAt(element, e.GetPosition(element));
        e.Handled = true;
    }

    void OnRowEntered(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        // Any hover change repaints only backgrounds through RedrawRows, keeping the scroll
        // position.
        if (PersonOf(sender) is { } person) { hoverID = person.Id; RedrawRows(); }
    }

    void OnRowExited(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        // Only clears the hover if it still belongs to this row, so entering the next row before
        // this one's exit arrives is not undone.
        if (PersonOf(sender) is { } person && hoverID == person.Id) { hoverID = null; RedrawRows(); }
    }

    /// <summary>Repaints rows in place, so the list keeps its scroll position.</summary>
    void RedrawRows()
    {
        // Only person rows are repainted; header elements keep the background Draw gave them.
        foreach (var (element, index) in realized)
            if (index < entries.Count && entries[index].person is { } person)
                if (element is Grid grid)
                    grid.Background = Ui.Brush(Ui.White(person.Id == selectedID ? 0.08
                        : hoverID == person.Id ? 0.045 : 0));
    }

    /// <summary>Pins whichever letter the list is scrolled into, and lets the next one push it off.</summary>
    void PlaceStickyHeader()
    {
        // Nothing is pinned for an unlettered or empty list.
        if (!isLettered || entries.Count == 0)
        {
            stickyHeader.Visibility = Visibility.Collapsed;
            return;
        }

        var offset = scroll.VerticalOffset;
        // At the very top the list's own first header is visible, so the pinned copy stays hidden.
        if (offset <= 0)
        {
            stickyHeader.Visibility = Visibility.Collapsed;
            return;
        }

        // Finds the last header at or above the offset, and the first header below it, which is
        // the one that will push it off.
        string? current = null;
        double? nextHeaderTop = null;
        for (var i = 0; i < entries.Count; i++)
        {
            if (entries[i].letter is null) continue;
            if (tops[i] <= offset) current = entries[i].letter;
            else { nextHeaderTop = tops[i]; break; }
        }
        if (current is null)
        {
            stickyHeader.Visibility = Visibility.Collapsed;
            return;
        }

        stickyLetter.Text = current;
        // Pushes the pinned header up as the next one nears: offset 100, next header at 110,
        // height 22 gives min(0, 110 - 100 - 22) = -12; once the gap is 22 or more it is 0.
        var pushedBy = nextHeaderTop is { } top ? Math.Min(0, top - offset - HeaderHeight) : 0;
        stickyHeader.RenderTransform = new TranslateTransform { Y = pushedBy };
        stickyHeader.Visibility = Visibility.Visible;
    }

    /// <summary>Up and down move the selection; Return edits the card; Backspace and Delete ask to delete it.</summary>
    void OnListKey(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        // Handled in PreviewKeyDown, so these keys are taken before the scroller would scroll by
        // them.
        switch (e.Key)
        {
            case VirtualKey.Up: Move(-1); e.Handled = true; break;
            case VirtualKey.Down: Move(1); e.Handled = true; break;
            case VirtualKey.Enter:
                if (SelectedPerson is { } person) { StartEditing(person); e.Handled = true; }
                break;
            // Backspace and Delete share one case; both only act when a person is selected and
            // visible in the list.
            case VirtualKey.Back or VirtualKey.Delete:
                if (SelectedPerson is { } doomed) { ConfirmDelete(doomed); e.Handled = true; }
                break;
        }
    }

    /// <summary>Letters and digits start a search; the list has no text entry of its own.</summary>
    void OnListCharacter(UIElement sender, Microsoft.UI.Xaml.Input.CharacterReceivedRoutedEventArgs e)
    {
        // Only letters and digits start a search; anything else is left to the list.
        if (!char.IsLetterOrDigit(e.Character)) return;
        // With Control held the character belongs to a shortcut, so it is not typed into the
        // search.
        if (InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Control)
            .HasFlag(CoreVirtualKeyStates.Down)) return;

        // Appends to the current query and puts the caret after it, so typing carries on in the
        // box.
        SetQuery(query + e.Character);
        search.Focus(FocusState.Programmatic);
        search.SelectionStart = search.Text.Length;
        e.Handled = true;
    }

    /// <summary>
    /// Searched in shown, so a selected person who is filtered out of the list gives null.
    /// </summary>
    ContactPerson? SelectedPerson =>
        selectedID is null ? null : shown.FirstOrDefault(p => p.Id == selectedID);

    void Move(int step)
    {
        // Moves within Ordered, which skips headers; with nothing selected Down picks the first
        // person and Up the last.
        var ordered = Ordered;
        if (ordered.Count == 0) return;
        var index = selectedID is null ? -1 : ordered.FindIndex(p => p.Id == selectedID);
        // Clamped at both ends, so Up on the first row stays on the first row.
        var target = index < 0
            ? (step > 0 ? ordered[0] : ordered[^1])
            : ordered[Math.Clamp(index + step, 0, ordered.Count - 1)];
        Select(target.Id);
        ScrollTo(target.Id);
    }

    void ScrollTo(string id)
    {
        // Uses tops instead of measured positions, so it works for rows the repeater has not
        // created yet.
        var at = entries.FindIndex(e => e.person?.Id == id);
        if (at < 0) return;
        var top = tops[at];
        // With headers the pinned one covers the top 22 pixels, so a row scrolled up into view
        // stops below it.
        var header = isLettered ? HeaderHeight : 0;
        // Scrolls only when the row is out of view: a row at 460 in a 400 high viewport at offset
        // 0 brings the offset to 460 + 46 - 400 = 106.
        if (top - header < scroll.VerticalOffset)
            scroll.ChangeView(null, Math.Max(0, top - header), null, disableAnimation: true);
        else if (top + RowHeight > scroll.VerticalOffset + scroll.ViewportHeight)
            scroll.ChangeView(null, top + RowHeight - scroll.ViewportHeight, null, disableAnimation: true);
    }

    void Select(string id)
    {
        // Reselecting the same person does nothing unless an editor is open, in which case it goes
        // on to close it.
        if (selectedID == id && editing is null) return;
        selectedID = id;
        // An edit session for the same person survives; any other session is dropped.
        if (editing?.PreviousID != id) editing = null;
        RedrawRows();
        ShowInspector();
    }

    /// <summary>The list's loading mark: row-shaped placeholders.</summary>
    static FrameworkElement Skeleton()
    {
        // Fourteen row-shaped placeholders with bar widths that vary by row: row 1 has 90 + 37 =
        // 127 and 130 + 53 = 183, row 2 has 90 + 74 % 70 = 94.
        var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Top };
        for (var i = 0; i < 14; i++)
        {
            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                Height = RowHeight,
                Padding = new Thickness(14, 0, 14, 0),
            };
            row.Children.Add(new Microsoft.UI.Xaml.Shapes.Ellipse
            {
                Width = 30,
                Height = 30,
                Fill = Ui.Brush(ContactPieces.Quaternary),
                VerticalAlignment = VerticalAlignment.Center,
            });
            var text = new StackPanel { Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(ContactPieces.Bar(90 + i * 37 % 70, 9));
            text.Children.Add(ContactPieces.Bar(130 + i * 53 % 80, 7, 0.6));
            row.Children.Add(text);
            stack.Children.Add(row);
        }
        AutomationProperties.SetName(stack, "Loading contacts");
        return new Border { Child = stack, VerticalAlignment = VerticalAlignment.Stretch };
    }

    FrameworkElement EmptyState()
    {
        // The message content depends on whether a search is active and on the current group.
        var stack = new StackPanel
        {
            Spacing = 6,
            Padding = new Thickness(24),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            MaxWidth = CardMin,
        };

        // A search shows the magnifier; otherwise the current group's own icon.
        var icon = ContactPieces.Icon(query.Length == 0 ? GroupSymbol(group) : ContactSymbol.Magnifier, 30, Ui.Tertiary, 1.2);
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        icon.Margin = new Thickness(0, 0, 0, 4);
        stack.Children.Add(icon);

        var title = Ui.Text(query.Length == 0 ? EmptyTitle : "No Results",
            13, FontWeights.Medium, Ui.Secondary);
        title.HorizontalAlignment = HorizontalAlignment.Center;
        stack.Children.Add(title);

        var message = ContactPieces.Wrapped(query.Length == 0 ? EmptyMessage
            : "No one here matches “" + query + "”.", 12, Ui.Tertiary);
        message.TextAlignment = TextAlignment.Center;
        message.HorizontalAlignment = HorizontalAlignment.Center;
        stack.Children.Add(message);

        // The New Contact button appears only without a search, and only in the All or
        // ContactGroup.Obdevel groups.
        if (query.Length == 0 && group is ContactGroup.All or ContactGroup.Obdevel)
            stack.Children.Add(SmallButton("New Contact", ContactSymbol.Plus, StartNew,
                new Thickness(0, 6, 0, 0)));

        return stack;
    }

    /// <summary>
    /// A small pill button whose background brightens from 12% to 16% white on hover and 20% when
    /// pressed, dimmed to 40% opacity when disabled.
    /// </summary>
    internal static PlainButton SmallButton(string title, ContactSymbol? symbol, Action action,
        Thickness margin)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5, VerticalAlignment = VerticalAlignment.Center };
        if (symbol is { } s) content.Children.Add(ContactPieces.Icon(s, 11, Ui.Primary, 2.0));
        var text = Ui.Text(title, 12, FontWeights.Medium);
        text.VerticalAlignment = VerticalAlignment.Center;
        content.Children.Add(text);

        var face = new Border { Height = 24, Padding = new Thickness(10, 0, 10, 0), CornerRadius = new CornerRadius(6), Child = content };
        var button = new PlainButton(highlightsOnHover: false)
        {
            Content = face,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = margin,
            Draw = (hovering, pressed, enabled) =>
            {
                face.Background = Ui.Brush(Ui.White(pressed ? 0.20 : hovering ? 0.16 : 0.12));
                face.Opacity = enabled ? 1 : 0.4;
            },
        };
        button.Click += (_, _) => action();
        AutomationProperties.SetName(button, title);
        return button;
    }

    /// <summary>
    /// Frequent and Recent have their own titles; every other group without a case reads "No
    /// Contacts".
    /// </summary>
    string EmptyTitle => group switch
    {
        ContactGroup.Starred => "No Starred Contacts",
        ContactGroup.Frequent => "No One Yet",
        ContactGroup.Recent => "No Recent Contacts",
        _ => "No Contacts",
    };

    string EmptyMessage => group switch
    {
        ContactGroup.Starred => "Star the people you write to most to keep them here.",
        ContactGroup.Frequent => "People you write to often show here.",
        ContactGroup.Recent => "People you've emailed in the last month show here.",
        ContactGroup.FromMail => "Everyone you email who isn't saved shows here.",
        ContactGroup.Obdevel => "Contacts you add in Obdevel are kept here.",
        _ => "People you email show here, and anyone you add.",
    };

    #endregion

    #region Inspector

    /// <summary>Shows the selected person, their card being edited, or the overview.</summary>
    void ShowInspector()
    {
        // The person is looked up in the whole book, not only in shown, so a selected person
        // filtered out of the list still shows.
        var person = selectedID is null ? null : book.Person(selectedID);
        // A selection whose person has gone is dropped, so the overview shows instead.
        if (selectedID is not null && person is null) selectedID = null;

        if (editing is { } session)
        {
            // While the same session is shown nothing is rebuilt, so a Refresh from a book change
            // keeps the editor's unsaved input.
            var key = "edit|" + session.Id;
            if (shownInspector == key) return;
            shownInspector = key;
            // Saving ends the session, selects the saved Id, refreshes everything and scrolls the
            // new row into view; new sessions and sessions without a person get no delete action.
            var editor = new ContactEditor(session, person,
                onCancelled: () => { editing = null; ShowInspector(); },
                onSaved: id => { editing = null; selectedID = id; Refresh(); ScrollTo(id); },
                onDelete: person is null || session.IsNew
                    ? null : () => ConfirmDelete(person));
            Replace(editor);
            return;
        }
        if (person is not null)
        {
            var key = "person|" + person.Id;
            // Details are rebuilt on every call so book changes show, but they fade in only when
            // switching to a different person.
            var repeated = shownInspector == key;
            shownInspector = key;
            Replace(
                new ContactDetails(person, new ContactDetails.Actions(
                    Edit: () => StartEditing(person),
                    Delete: () => ConfirmDelete(person),
                    OpenEmail: message => EmailRequested?.Invoke(this, message),
                    SearchMail: email => SearchRequested?.Invoke(this, email))), fade: !repeated);
            return;
        }
        // The overview is rebuilt each time as well, fading only when arriving from another view.
        var showingOverview = shownInspector == "overview";
        shownInspector = "overview";
        Replace(ContactInspectorViews.Overview(book), fade: !showingOverview);
    }

    /// <summary>
    /// Holds one view at a time; the old view is removed before the new one is added.
    /// </summary>
    void Replace(FrameworkElement view, bool fade = true)
    {
        inspector.Children.Clear();
        inspector.Children.Add(view);
        if (fade) Ui.FadeIn(view, 0.20);
    }

    /// <summary>
    /// Selection is cleared so the list shows no highlighted row while the new card is edited.
    /// </summary>
    void StartNew()
    {
        editing = new ContactEditSession(ContactCard.NewObdevel(), null);
        selectedID = null;
        RedrawRows();
        ShowInspector();
    }

    /// <summary>
    /// Selecting the person first ties the session to the row, so Select keeps it open when that
    /// row is clicked.
    /// </summary>
    void StartEditing(ContactPerson person)
    {
        selectedID = person.Id;
        editing = new ContactEditSession(ContactBook.DraftCard(person), person.Id);
        RedrawRows();
        ShowInspector();
    }

    async void ConfirmDelete(ContactPerson person)
    {
        // Cancel is the default button, so Enter on the dialog does not delete.
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Delete " + person.DisplayName + "?",
            Content = ContactPieces.Wrapped(person.Card is not null
                ? "Their card will be deleted, and they won't come back from your mail."
                : "They won't show in Contacts again unless you save them.",
                13, Ui.Secondary),
            PrimaryButtonText = "Delete Contact",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            RequestedTheme = Look.ElementTheme,
        };
        // The confirming button is red, as it deletes.
        dialog.Resources["AccentButtonBackground"] = Ui.Brush(Ui.Red);
        dialog.Resources["AccentButtonBackgroundPointerOver"] = Ui.Brush(Ui.Red);
        dialog.Resources["AccentButtonBackgroundPressed"] = Ui.Brush(Ui.Red);

        try
        {
            // Any result but the primary button ends here, and any exception from showing the
            // dialog is treated as a cancel.
            if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        }
        catch (Exception)
        {
            return;
        }

        // The position among visible people is read before deleting, as the person leaves Ordered
        // afterwards.
        var position = Ordered.FindIndex(p => p.Id == person.Id);
        try
        {
            // An edit session of this person is dropped before deleting, so no editor is left for a
            // card that is gone.
            if (editing?.PreviousID == person.Id) editing = null;
            var wasSelected = selectedID == person.Id;
            // Refresh is only called here when the deleted person was selected.
            book.Delete(person);
            if (wasSelected)
            {
                // The row that slid into the selection's place, not the top of the list.
                var next = Ordered;
                // Selects whoever now sits at the same position, or the new last one: deleting the
                // sixth of six leaves five, so min(5, 4) picks index 4.
                selectedID = position >= 0 && next.Count > 0 ? next[Math.Min(position, next.Count - 1)].Id : null;
                Refresh();
            }
        }
        catch (Exception exception)
        {
            // A failed delete is reported in a dialog instead of escaping this async void method.
            await ContactInspectorViews.Failed(XamlRoot, "Couldn't delete " + person.DisplayName, exception);
        }
    }

    #endregion

    #region Resizing

    /// <summary>
    /// Captures and returns the clamped width, which the handle takes as its starting width.
    /// </summary>
    double BeginCardResize() => dragStart = CardWidth;

    void ResizeCard(double width)
    {
        // Mirrors the reported width around the starting one: starting at 380, a reported 400
        // gives 360, clamped to 320 to 560.
        cardWidth = Math.Clamp(2 * dragStart - width, CardMin, CardMax);
        inspectorPanel.Width = CardWidth;
    }

    /// <summary>
    /// Only saved when a drag ends; resizing steps and a reset alone are not saved.
    /// </summary>
    void SaveCardWidth() => AppSettings.Set(CardWidthKey, cardWidth);

    /// <summary>
    /// Returns to 380 for the current session without writing the setting.
    /// </summary>
    void ResetCardWidth()
    {
        cardWidth = CardDefault;
        inspectorPanel.Width = CardWidth;
    }

    /// <summary>Puts text into the first text box inside an element, once it has loaded.</summary>
    internal static void TypeInto(FrameworkElement palette, string text)
    {
        // If the element hasn't loaded, the search is queued on its dispatcher after Loaded, so it
        // runs on a later turn once the handler has returned.
        if (palette.IsLoaded) Focus();
        else palette.Loaded += (_, _) =>
            palette.DispatcherQueue.TryEnqueue(Focus);

        void Focus()
        {
            if (Find<TextBox>(palette) is { } box)
            {
                box.Text = text;
                box.SelectionStart = text.Length;
            }
        }

        // Depth first in child order: returns the first match found, checking each child before
        // its descendants.
        static T? Find<T>(DependencyObject parent) where T : DependencyObject
        {
            for (var i = 0; i < Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(parent, i);
                if (child is T match) return match;
                if (Find<T>(child) is { } nested) return nested;
            }
            return null;
        }
    }

    #endregion
}

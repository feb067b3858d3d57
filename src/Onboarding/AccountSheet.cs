/*
 * Lays a dimmed overlay with one centred card over its host; each static factory builds a sheet
 * and puts one page into the card. Every page is a StackPanel made by Page, with a right-aligned
 * row of buttons from Buttons and Action. The sheet listens to the shared AccountStore. On each
 * change it rebuilds the shared status panel through the dispatcher, and it keeps the page's
 * primary button disabled while the store is busy. Close drops that subscription and raises
 * Closed. Cancel and Escape call off a browser sign-in that is waiting, but never a server check
 * that is running.
 */
using System;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Obdevel.Platform;
using Windows.System;

namespace Obdevel.Onboarding;

/// <summary>
/// The add-account sheet, laid over its host: a dimmed backdrop and a card holding the provider
/// picker or the form for one provider. A typed address and password are checked against the
/// servers by <see cref="AccountStore.Connect"/>; Google and Microsoft sign in through the
/// browser with <see cref="AccountStore.SignIn"/>. It raises Closed when done or dismissed.
/// </summary>
internal sealed class AccountSheet : Grid
{
    /// <summary>
    /// The store's Activity, ErrorMessage and IsBusy are what the status area and the go button
    /// show.
    /// </summary>
    readonly AccountStore store = AccountStore.Shared;
    readonly Border card;
    /// <summary>
    /// A single status panel, which the form and sign-in pages add to themselves; ShowStatus clears
    /// it and fills it again.
    /// </summary>
    readonly StackPanel status = new() { Spacing = 6 };
    /// <summary>
    /// The current page's primary button. It stays null on the picker and sign-in-again pages, so
    /// ShowStatus has nothing to enable there.
    /// </summary>
    Button? go;

    public event EventHandler? Closed;

    /// <summary>
    /// Private; sheets are made through the factories below, each of which fills the card.
    /// </summary>
    AccountSheet()
    {
        // An alpha of 0x99 is 153 of 255, so the backdrop is about 60% black.
        Background = Ui.Brush(Windows.UI.Color.FromArgb(0x99, 0, 0, 0));
        RequestedTheme = Look.ElementTheme;
        card = new Border
        {
            Width = 440,
            MaxHeight = 580,
            Padding = new Thickness(28, 24, 28, 24),
            CornerRadius = new CornerRadius(14),
            Background = Ui.Brush(Ui.Popover),
            BorderBrush = Ui.Brush(Ui.White(0.1)),
            BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Children.Add(card);
        // A press on the backdrop itself, outside the card, dismisses the sheet while nothing runs.
        PointerPressed += (_, e) => { if (e.OriginalSource == this && !store.IsBusy) Close(); };
        // Escape goes through Cancel, so it cannot close the sheet while a server check runs.
        KeyDown += (_, e) => { if (e.Key == VirtualKey.Escape) { e.Handled = true; Cancel(); } };
        // Removed both on Unloaded and in Close; removing a handler that is already gone has no
        // effect.
        store.Changed += OnStoreChanged;
        Unloaded += (_, _) => store.Changed -= OnStoreChanged;
    }

    /// <summary>The sheet that starts by asking which provider the account is with.</summary>
    public static AccountSheet Picker()
    {
        var sheet = new AccountSheet();
        sheet.ShowPicker();
        return sheet;
    }

    /// <summary>The sheet that opens on `provider`'s form.</summary>
    public static AccountSheet ForProvider(MailProvider provider)
    {
        var sheet = new AccountSheet();
        // A null saved account means a new account: the address can be typed and the button reads
        // Connect.
        sheet.ShowForm(new AccountDraft(provider), null);
        return sheet;
    }

    /// <summary>
    /// A saved account's form, filled in with what it has (and the password it carries), to
    /// change its sign-in; saving checks both servers before anything is written.
    /// </summary>
    public static AccountSheet Edit(MailAccount configured)
    {
        var sheet = new AccountSheet();
        // A null password becomes "" for the password box. UsesAppPassword is true unless
        // SignsInWithProvider is true, so null counts as an app password.
        var draft = new AccountDraft(configured.Provider)
        {
            Email = configured.Email,
            Username = configured.Username,
            Password = configured.Password ?? "",
            Incoming = configured.Incoming,
            Outgoing = configured.Outgoing,
            UsesAppPassword = configured.SignsInWithProvider != true,
        };
        // Passing the account locks the email field and turns the button into Save.
        sheet.ShowForm(draft, configured);
        return sheet;
    }

    /// <summary>Signs a saved account in again through the browser, showing how it goes.</summary>
    public static AccountSheet SignInAgain(MailAccount account)
    {
        var sheet = new AccountSheet();
        // The page has only a title, the address, the status and Cancel; there is nothing to fill
        // in.
        var page = sheet.Page(account.Provider.SignInTitle(), account.Email);
        page.Children.Add(sheet.status);
        var row = Buttons(page);
        row.Children.Add(sheet.Action("Cancel", false, sheet.Cancel));
        sheet.card.Child = page;
        // The browser sign-in starts once the sheet is loaded. Success closes the sheet; failure
        // leaves the store's error in the status.
        sheet.Loaded += async (_, _) =>
        {
            if (await sheet.store.SignInAgain(account)) sheet.Close();
            else sheet.ShowStatus();
        };
        return sheet;
    }

    void ShowPicker()
    {
        var page = Page("Add an Account", "Choose who your email is with.");
        var grid = new Grid { ColumnSpacing = 10, RowSpacing = 10, HorizontalAlignment = HorizontalAlignment.Center };
        // Four columns of fixed count; rows are added as the providers fill them.
        for (var c = 0; c < 4; c++) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var providers = MailProviders.All;
        for (var i = 0; i < providers.Count; i++)
        {
            // With 9 providers, rows are added at 0, 4 and 8, giving 3 rows; provider 6 goes to
            // row 1, column 2.
            if (i % 4 == 0) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var provider = providers[i];
            // A tile click replaces the picker in the card with that provider's form.
            var tile = ProviderViews.Tile(provider, showLabel: true, size: 64, cornerRadius: 14, onClick: () => ShowForm(new AccountDraft(provider), null));
            Grid.SetRow(tile, i / 4);
            Grid.SetColumn(tile, i % 4);
            grid.Children.Add(tile);
        }
        page.Children.Add(grid);
        Buttons(page).Children.Add(Action("Cancel", false, Close));
        card.Child = page;
    }

    // The form for one provider. `saved` is the account being edited, if any.
    void ShowForm(AccountDraft draft, MailAccount? saved)
    {
        var provider = draft.Provider;
        var page = Page(provider == MailProvider.Other ? "Other Mail Server" : provider.Name(), provider.FormSubtitle());
        var email = Field("Email address", draft.Email);
        // When editing, the address is fixed and only the sign-in details can change.
        email.IsEnabled = saved is null;
        page.Children.Add(email);

        // Browser sign-in providers get no password or server fields; only the address is used.
        if (draft.SignsIn)
        {
            AddHelp(page, provider, true);
            page.Children.Add(status);
            var row = Buttons(page);
            row.Children.Add(Action("Cancel", false, Cancel));
            // Stored in go so ShowStatus can disable the button while the store is busy.
            row.Children.Add(go = Action(provider.SignInTitle(), true, async () =>
            {
                draft.Email = email.Text;
                if (await store.SignIn(draft)) Close();
                else ShowStatus();
            }));
            card.Child = Scroll(page);
            return;
        }

        var password = new PasswordBox { PlaceholderText = "Password", Password = draft.Password };
        page.Children.Add(password);
        // Servers are asked for only where the provider's are not known: they are worked out
        // from the address as it is typed, and can be changed.
        var known = provider.Servers();
        // Left empty when it equals the address, so the placeholder's "if not the address" reads
        // true. The save handler reads this field even when it is not on the page.
        var username = Field("Username (if not the address)", draft.Username == draft.Email ? "" : draft.Username);
        var incoming = Field("Incoming (IMAP) server", draft.Incoming.Host);
        var incomingPort = Field("Port", draft.Incoming.Port.ToString());
        var outgoing = Field("Outgoing (SMTP) server", draft.Outgoing.Host);
        var outgoingPort = Field("Port", draft.Outgoing.Port.ToString());
        // Server fields are added to the page only when the provider has no known servers, but
        // they are built in every case because the save handler reads them.
        if (known is null)
        {
            page.Children.Add(username);
            page.Children.Add(Pair(incoming, incomingPort));
            page.Children.Add(Pair(outgoing, outgoingPort));
            email.TextChanged += (_, _) =>
            {
                // Runs only for new accounts, and overwrites the server fields whenever discovery
                // returns a pair for the address typed so far.
                if (saved is null && ServerDiscovery.ServersFor(email.Text.Trim()) is var (i, o))
                {
                    incoming.Text = i.Host; incomingPort.Text = i.Port.ToString();
                    outgoing.Text = o.Host; outgoingPort.Text = o.Port.ToString();
                }
            };
        }
        AddHelp(page, provider, false);
        page.Children.Add(status);
        var buttons = Buttons(page);
        buttons.Children.Add(Action("Cancel", false, Cancel));
        buttons.Children.Add(go = Action(saved is null ? "Connect" : "Save", true, async () =>
        {
            draft.Email = email.Text;
            draft.Password = password.Password;
            draft.Username = username.Text;
            // For Zoho, the servers found for the address are used when there are any; otherwise
            // the provider's fixed pair is used.
            if (known is { } servers)
                (draft.Incoming, draft.Outgoing) = provider == MailProvider.Zoho && ServerDiscovery.ZohoServers(draft.CleanEmail) is { } zoho ? zoho : servers;
            else
            {
                // A port that does not parse falls back to 993 for IMAP and 587 for SMTP; for
                // example, "abc" becomes 993.
                draft.Incoming = new ServerConfig(incoming.Text.Trim(), int.TryParse(incomingPort.Text, out var ip) ? ip : 993);
                draft.Outgoing = new ServerConfig(outgoing.Text.Trim(), int.TryParse(outgoingPort.Text, out var op) ? op : 587);
            }
            // Updates only if the edited account is still in the store. If it has gone, the draft
            // is connected as a new account.
            var done = saved is not null && store.Accounts.Any(a => a.Id == saved.Id)
                ? await store.UpdateSignIn(store.Accounts.First(a => a.Id == saved.Id), draft.CleanUsername, draft.CleanPassword, draft.Incoming, draft.Outgoing)
                : await store.Connect(draft);
            if (done) Close();
            else ShowStatus();
        }));
        // Typing in either field clears the last error shown.
        email.TextChanged += (_, _) => store.ClearError();
        password.PasswordChanged += (_, _) => store.ClearError();
        card.Child = Scroll(page);
    }

    /// <summary>
    /// The store may raise Changed from any thread, so the status is rebuilt on the sheet's
    /// dispatcher.
    /// </summary>
    void OnStoreChanged(object? sender, EventArgs e) => DispatcherQueue.TryEnqueue(ShowStatus);

    // What the store is doing, or the reason it last failed.
    void ShowStatus()
    {
        status.Children.Clear();
        // A running activity is shown in place of any error.
        if (store.Activity is { } activity)
        {
            var line = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            line.Children.Add(new ProgressRing { Width = 14, Height = 14, IsActive = true });
            // Any activity other than the two named here shows the outgoing-server message.
            line.Children.Add(Ui.Text(activity switch
            {
                AccountStore.ActivityKind.SigningIn => "Waiting for you to sign in in your browser…",
                AccountStore.ActivityKind.CheckingIncoming => "Checking the incoming server…",
                _ => "Checking the outgoing server…",
            }, 12, null, Ui.Secondary));
            status.Children.Add(line);
        }
        else if (store.ErrorMessage is { } message)
        {
            status.Children.Add(Ui.Caption(message, Ui.ErrorText));
        }
        // Disabled while the store works, so a second sign-in or check cannot be started on top of
        // it.
        if (go is not null) go.IsEnabled = !store.IsBusy;
    }

    void Cancel()
    {
        // A browser sign-in that is waiting is called off; a server check runs to its end.
        if (store.Activity == AccountStore.ActivityKind.SigningIn) { store.CancelSignIn(); return; }
        // During a server check nothing happens, and the sheet stays open until the check ends.
        if (!store.IsBusy) Close();
    }

    void Close()
    {
        // Dropped here so store changes after closing no longer rebuild this sheet's status.
        store.Changed -= OnStoreChanged;
        Closed?.Invoke(this, EventArgs.Empty);
    }

    StackPanel Page(string title, string subtitle)
    {
        var page = new StackPanel { Spacing = 12 };
        page.Children.Add(Ui.Text(title, 20, FontWeights.Bold, font: Ui.DisplayFont));
        page.Children.Add(Ui.Caption(subtitle, null, 13));
        return page;
    }

    static void AddHelp(StackPanel page, MailProvider provider, bool signsIn)
    {
        foreach (var paragraph in provider.HelpParagraphs(signsIn)) page.Children.Add(Ui.Caption(paragraph, Ui.Tertiary, 12));
        if (provider.HelpLink(signsIn) is { } link)
            page.Children.Add(new HyperlinkButton { Content = link.Label, NavigateUri = link.Url, Padding = new Thickness(0), FontSize = 12 });
    }

    static StackPanel Buttons(StackPanel page)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 6, 0, 0) };
        page.Children.Add(row);
        return row;
    }

    Button Action(string title, bool primary, Action action)
    {
        var button = new Button { Content = title, MinWidth = 90 };
        // AccentButtonStyle is the accent button style that WinUI provides.
        if (primary) button.Style = (Style)Application.Current.Resources["AccentButtonStyle"];
        button.Click += (_, _) => action();
        return button;
    }

    static TextBox Field(string placeholder, string text) => new() { PlaceholderText = placeholder, Text = text };

    static Grid Pair(TextBox host, TextBox port)
    {
        var pair = new Grid { ColumnSpacing = 8 };
        pair.ColumnDefinitions.Add(new ColumnDefinition());
        // The host takes the remaining width; the port is fixed at 80.
        pair.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });
        Grid.SetColumn(port, 1);
        pair.Children.Add(host);
        pair.Children.Add(port);
        return pair;
    }

    /// <summary>
    /// Lets a form taller than the card's 580 maximum height scroll instead of being cut off.
    /// </summary>
    static ScrollViewer Scroll(UIElement content) => new() { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
}

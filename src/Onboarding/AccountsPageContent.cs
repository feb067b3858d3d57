/*
 * Shows the accounts step of onboarding. With no accounts it shows a grid of mail provider tiles;
 * once accounts exist it shows a success message, the connected accounts and an add button, all
 * driven by the shared AccountStore. Render compares the store against the cached shown values and
 * rebuilds only what differs. That means the hero, copy and body when the has-accounts flag flips,
 * the account list when the joined id string changes, and the error line when the message changes.
 * Store events are handled only between Loaded and Unloaded; each one re-renders with fades and
 * then raises Changed. Clicks clear the store error and raise SheetRequested with an AccountSheet
 * for the host to present.
 */
using Windows.UI;
using Obdevel.Platform;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;

namespace Obdevel.Onboarding;

// Add accounts + success. --------------------------------------------------

internal sealed class AccountsPageContent : UserControl
{
    /// <summary>
    /// Set by the host while a sheet is showing; Render then hides the store error. Setting it does
    /// not re-render by itself, so Refresh must follow for the error line to update.
    /// </summary>
    public bool IsSheetOpen { get; set; }

    /// <summary>
    /// Raised by OpenSheet, always after the store error has been cleared.
    /// </summary>
    public event EventHandler<AccountSheet>? SheetRequested;
    /// <summary>
    /// Raised after each store-driven re-render, so listeners see the updated view.
    /// </summary>
    public event EventHandler? Changed;

    /// <summary>
    /// Used both as the provider grid's row and column gap and as the column gap inside each
    /// account row.
    /// </summary>
    private const double TileSpacing = 10;

    private readonly OnboardingPage page;
    private readonly AccountStore store = AccountStore.Shared;

    /// <summary>
    /// Holds the person badge, which is replaced whenever the has-accounts state flips.
    /// </summary>
    private readonly Grid hero = new()
    {
        Width = 60,
        Height = 60,
        Margin = new Thickness(0, 0, 0, 32),
        HorizontalAlignment = HorizontalAlignment.Center,
    };

    private readonly Grid copySlot = new();
    private readonly Grid bodySlot = new();
    /// <summary>
    /// The fixed height keeps space reserved for the error line, so showing or clearing a message
    /// does not move the content above it.
    /// </summary>
    private readonly Grid errorSlot = new() { Height = 16, Margin = new Thickness(0, 12, 0, 0) };
    /// <summary>
    /// Filled only by ProviderGrid in the no-accounts state; cleared whenever the body is rebuilt,
    /// so the busy loop in Render touches only live tiles.
    /// </summary>
    private readonly List<PlainButton> tiles = [];
    /// <summary>
    /// Non-null only while the accounts list is shown; reset to null on every state flip.
    /// </summary>
    private PlainButton? addButton;

    // Render tracking -- the success state is data-driven (connected accounts).
    private bool? shownHasAccounts;
    /// <summary>
    /// The account ids joined with "|" as last rendered; nulled on a state flip so the list is
    /// rebuilt on the first success render.
    /// </summary>
    private string? shownAccounts;
    private string? shownError;

    public AccountsPageContent(OnboardingPage page)
    {
        this.page = page;
        IsTabStop = false;

        Content = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Children = { hero, copySlot, bodySlot, errorSlot },
        };

        // Subscribing only while loaded stops a detached page from re-rendering, and the store
        // from holding a handler for it after unload.
        Loaded += (_, _) => { store.Changed += OnStoreChanged; };
        Unloaded += (_, _) => { store.Changed -= OnStoreChanged; };
        // Because shownHasAccounts starts null, this first call always builds the hero, copy and
        // body, without fades.
        Render(animated: false);
    }

    private void OnStoreChanged(object? sender, EventArgs e)
    {
        Render(animated: true);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void Render(bool animated)
    {
        var hasAccounts = store.Accounts.Count > 0;

        // A null cached value never equals true or false, so the first render always takes this
        // branch.
        if (shownHasAccounts != hasAccounts)
        {
            shownHasAccounts = hasAccounts;

            hero.Children.Clear();
            hero.Children.Add(ProviderViews.PersonBadge(hasAccounts));
            if (animated) Ui.FadeIn(hero);

            var copy = new PageCopy();
            if (hasAccounts)
                copy.Show(SuccessTitle(), "Obdevel.email is ready to bring in your mail. Add another account, or continue when you're ready.");
            else
                copy.Show(page.Title, page.Message);
            copySlot.Children.Clear();
            copySlot.Children.Add(copy);
            if (animated) Ui.FadeIn(copy);

            bodySlot.Children.Clear();
            tiles.Clear();
            addButton = null;
            shownAccounts = null;
            // In the success state this empty Grid is only a placeholder. The block below replaces
            // it at once, because shownAccounts was just nulled.
            bodySlot.Children.Add(hasAccounts ? (UIElement)new Grid() : ProviderGrid());
            if (animated) Ui.FadeIn(bodySlot, 0.35);
        }

        if (hasAccounts)
        {
            // For example, ids a and b give "a|b". Removing b gives "a", which differs, so the
            // list and the title are rebuilt; the same ids in the same order cause no rebuild.
            var accounts = string.Join("|", store.Accounts.Select(a => a.Id));
            if (accounts != shownAccounts)
            {
                shownAccounts = accounts;
                // The title depends on the count, so it is refreshed with the list even when the
                // has-accounts state did not flip.
                if (copySlot.Children.FirstOrDefault() is PageCopy copy)
                    copy.Show(SuccessTitle(), "Obdevel.email is ready to bring in your mail. Add another account, or continue when you're ready.");
                bodySlot.Children.Clear();
                bodySlot.Children.Add(AccountsList());
            }
            if (addButton is not null) addButton.IsEnabled = !store.IsBusy;
        }

        // Runs on every render so tiles follow the store's busy flag; the loop is empty in the
        // success state.
        foreach (var t in tiles)
        {
            t.IsEnabled = !store.IsBusy;
            t.Redraw();
        }

        // While a sheet is open the error is suppressed here. A message that is identical to the
        // shown one is not redrawn.
        var message = IsSheetOpen ? null : store.ErrorMessage;
        if (message != shownError)
        {
            shownError = message;
            errorSlot.Children.Clear();
            if (message is not null)
            {
                var text = Ui.Text(message, 11, FontWeights.Medium, Ui.ErrorText);
                text.HorizontalAlignment = HorizontalAlignment.Center;
                errorSlot.Children.Add(text);
                if (animated) Ui.FadeIn(text);
            }
        }
    }

    /// <summary>
    /// Public entry point for the host, for example after toggling IsSheetOpen.
    /// </summary>
    public void Refresh() => Render(animated: true);

    private string SuccessTitle()
    {
        var n = store.Accounts.Count;
        // One account gives "Account added" and three give "3 accounts added". It is called only
        // when at least one account exists.
        return n == 1 ? "Account added" : $"{n} accounts added";
    }

    private FrameworkElement ProviderGrid()
    {
        var grid = new Grid
        {
            ColumnSpacing = TileSpacing,
            RowSpacing = TileSpacing,
            Margin = new Thickness(0, 24, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        // Four auto-sized columns. A new row is added at every fourth provider, so six providers
        // fill rows 0 and 1, and provider index 5 lands at row 1, column 1.
        for (var c = 0; c < 4; c++)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var providers = MailProviders.All;
        for (var i = 0; i < providers.Count; i++)
        {
            if (i % 4 == 0)
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var provider = providers[i];
            // provider is a fresh local on each iteration, so each tile's click opens the sheet
            // for its own provider.
            var tile = ProviderViews.Tile(provider!, showLabel: true, size: 76, cornerRadius: 60, onClick: () => OpenSheet(AccountSheet.ForProvider(provider!)));
            tile.IsEnabled = !store.IsBusy;
            Grid.SetRow(tile, i / 4);
            Grid.SetColumn(tile, i % 4);
            grid.Children.Add(tile);
            tiles.Add(tile);
        }

        return grid;
    }

    private void OpenSheet(AccountSheet sheet)
    {
        // Clears any stale error first, so it does not show behind or after the new sheet.
        store.ClearError();
        SheetRequested?.Invoke(this, sheet);
    }

    private FrameworkElement AccountsList()
    {
        var panel = new StackPanel
        {
            Spacing = 12,
            Margin = new Thickness(0, 20, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Center,
            Children = { ConnectedAccounts() },
        };

        var label = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // A plus sign built from one vertical and one horizontal stroke, vertically centred next
        // to the label.
        label.Children.Add(Ui.Stroke("M5,0.8 V9.2 M0.8,5 H9.2", 1.6, Colors.White));
        ((FrameworkElement)label.Children[0]).VerticalAlignment = VerticalAlignment.Center;
        label.Children.Add(Ui.Text("Add Account", 12, FontWeights.Medium));

        var pill = new Border
        {
            Height = 28,
            Padding = new Thickness(14, 0, 14, 0),
            CornerRadius = new CornerRadius(8),
            Child = label,
        };

        // Draw sets the pill background from the hover and pressed state, at 0.10, 0.14 or 0.18
        // white, and dims it to 0.4 opacity when disabled.
        addButton = new PlainButton(true)
        {
            Content = pill,
            HorizontalAlignment = HorizontalAlignment.Right,
            Draw = (hovering, pressed, enabled) =>
            {
                pill.Background = Ui.Brush(Ui.White(pressed ? 0.18 : (hovering ? 0.14 : 0.10)));
                pill.Opacity = enabled ? 1 : 0.4;
            },
        };
        // Opens the generic picker sheet rather than a provider-specific one.
        addButton.Click += (_, _) => OpenSheet(AccountSheet.Picker());
        addButton.IsEnabled = !store.IsBusy;

        panel.Children.Add(addButton);
        return panel;
    }

    private FrameworkElement ConnectedAccounts()
    {
        var stack = new StackPanel();
        for (var i = 0; i < store.Accounts.Count; i++)
        {
            // A hairline separator goes before every row except the first, indented to start after
            // the avatar.
            if (i > 0)
            {
                stack.Children.Add(new Border
                {
                    Height = 1,
                    Margin = new Thickness(48, 0, 12, 0),
                    Background = Ui.Brush(Ui.White(0.08)),
                });
            }
            stack.Children.Add(AccountRow(store.Accounts[i]!, 44));
        }

        // At most two rows are visible: three accounts give a height of 2 * 44 + 1 = 89, one
        // account gives 44. Further rows scroll with a hidden scrollbar.
        var visible = Math.Min(store.Accounts.Count, 2);
        return new Border
        {
            Width = 320,
            Height = visible * 44 + Math.Max(0, visible - 1),
            CornerRadius = new CornerRadius(12),
            Background = Ui.Brush(Ui.White(0.05)),
            Child = new ScrollViewer
            {
                Content = stack,
                VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            },
        };
    }

    private FrameworkElement AccountRow(MailAccount account, double height)
    {
        var row = new Grid
        {
            Height = height,
            Padding = new Thickness(12, 0, 12, 0),
            ColumnSpacing = TileSpacing,
            Background = Ui.Brush(Colors.Transparent),
        };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Avatar + provider badge.
        var avatar = new Grid { Width = 26, Height = 26, VerticalAlignment = VerticalAlignment.Center };
        // The avatar colour is derived from the email, and the gradient top is that colour mixed
        // 12% toward white.
        var avatarColor = NotificationPreview.AvatarColor(account.Email);
        avatar.Children.Add(new Ellipse
        {
            Fill = new LinearGradientBrush
            {
                StartPoint = new Point(0.5, 0),
                EndPoint = new Point(0.5, 1),
                GradientStops =
                {
                    new GradientStop { Color = NotificationPreview.Mix(avatarColor, Colors.White, 0.12), Offset = 0 },
                    new GradientStop { Color = avatarColor, Offset = 1 },
                },
            },
        });
        // An empty name is passed, so the initials come from the email alone.
        var initials = Ui.Text(NotificationPreview.Initials("", account.Email), 10.4, FontWeights.SemiBold);
        initials.HorizontalAlignment = HorizontalAlignment.Center;
        initials.VerticalAlignment = VerticalAlignment.Center;
        avatar.Children.Add(initials);
        // The negative margins let the provider mark overhang the avatar's bottom-right corner.
        avatar.Children.Add(new Border
        {
            Padding = new Thickness(1.5),
            CornerRadius = new CornerRadius(4),
            Background = Ui.Brush(Color.FromArgb(255, 0x36, 0x36, 0x36)),
            Child = ProviderViews.Mark(account.Provider, 11),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, -4, -4),
        });
        row.Children.Add(avatar);

        // Email + provider label.
        var text = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        var email = Ui.Text(account.Email, 12.5, FontWeights.Medium);
        email.TextTrimming = TextTrimming.CharacterEllipsis;
        text.Children.Add(email);
        // Accounts of the Other provider are labelled "IMAP" instead of a provider name.
        text.Children.Add(Ui.Text(account.Provider == MailProvider.Other ? "IMAP" : MailProviders.Name(account.Provider), 10.5, null, Ui.White(0.45)));
        Grid.SetColumn(text, 1);
        row.Children.Add(text);

        // Connected check, swapped for remove on hover.
        var check = new Grid { Width = 14, Height = 14, VerticalAlignment = VerticalAlignment.Center };
        check.Children.Add(new Ellipse { Fill = Ui.Brush(Ui.Lavender) });
        check.Children.Add(Ui.Stroke("M4.2,7.2 L6.2,9.2 L9.9,5", 1.5, Color.FromArgb(255, 0x36, 0x36, 0x36)));
        AutomationProperties.SetName(check, "Connected");

        // Remove button (hover overlay).
        var remove = new PlainButton(false)
        {
            Width = 20,
            Height = 20,
            Visibility = Visibility.Collapsed,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var removeGlyph = new Grid();
        removeGlyph.Children.Add(new Ellipse { Fill = Ui.Brush(Ui.White(0.10)) });
        removeGlyph.Children.Add(Ui.Stroke("M7.3,7.3 L12.7,12.7 M12.7,7.3 L7.3,12.7", 1.6, Ui.White(0.7)));
        remove.Content = removeGlyph;
        AutomationProperties.SetName(remove, "Remove " + account.Email);
        // Removal goes through the store, whose Changed event re-renders this page. The changed id
        // string then rebuilds the list, or the has-accounts flip returns to the provider grid.
        remove.Click += (_, _) => store.Remove(account);

        // The check and the remove button share this 20-wide cell; the hover handlers below keep
        // exactly one of them visible.
        var indicator = new Grid { Width = 20, VerticalAlignment = VerticalAlignment.Center };
        indicator.Children.Add(check);
        indicator.Children.Add(remove);
        Grid.SetColumn(indicator, 2);
        row.Children.Add(indicator);

        // Swap the slot on hover via an explicit pointer trigger.
        row.PointerEntered += (_, _) => { check.Visibility = Visibility.Collapsed; remove.Visibility = Visibility.Visible; Ui.FadeIn(remove, 0.15); };
        row.PointerExited += (_, _) => { remove.Visibility = Visibility.Collapsed; check.Visibility = Visibility.Visible; Ui.FadeIn(check, 0.15); };

        return row;
    }
}

/*
 * Builds several settings pieces: a pill-styled menu picker with its rows and headings, a
 * Cancel-first confirmation dialog, relative-date wording, the Devices group of license
 * activations, the Link Device page that draws a QR code and follows a LinkHost's phase, and the
 * Layout page. Static fields shared across page builds hold the latest window, flags that keep
 * event handlers subscribed only once, the device id whose list was loaded, and a count of link
 * pages on screen. The LicenseDevices.Changed and LinkHost.Changed handlers call Refresh on the
 * stored window so each page is built again from current state.
 */
using System.Globalization;
using Obdevel.Mail;
using Obdevel.Onboarding;
using Obdevel.Platform;
using Obdevel.Platform.Backups;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.UI;

namespace Obdevel.Settings;

internal static partial class SettingsPages
{
    /// <summary>A dropdown wearing the same pill as the action buttons beside
    /// it, so a page of choices reads as one weight of control. <paramref name="fill"/>
    /// fills the flyout with the picker's rows, whose current one carries a
    /// check mark.</summary>
    private static PlainButton MenuPicker(
    string title,
    Action<MenuFlyout> fill,
    bool needsAttention = false,
    string? attentionHelp = null)
    {
        // A title longer than 220 wide is trimmed with an ellipsis, so a long current choice
        // cannot stretch the pill; the full title still reaches screen readers through the
        // automation name set below.
        var text = Ui.Text(title, 13);
        text.VerticalAlignment = VerticalAlignment.Center;
        text.TextTrimming = TextTrimming.CharacterEllipsis;
        text.MaxWidth = 220;

        var chevron = MailTopBar.Stroked("M7,9 L12,14 L17,9", 10, Ui.Brush(Ui.Secondary));
        chevron.VerticalAlignment = VerticalAlignment.Center;

        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        content.Children.Add(text);
        content.Children.Add(chevron);

        // ringed when there is something to do.
        var face = new Border
        {
            Height = 28,
            Padding = new Thickness(10, 0, 8, 0),
            CornerRadius = new CornerRadius(7),
            Child = content,
            BorderThickness = new Thickness(needsAttention ? 1.5 : 0),
            BorderBrush = Ui.Brush(AttentionColor),
        };

        // The button's own pill is turned off because the face border paints the background itself
        // in Draw.
        var button = new PlainButton(pillBackground: false) { Content = face, HorizontalAlignment = HorizontalAlignment.Left };
        button.Draw = (hovering, pressed, enabled) =>
        {
            // Three strengths of white: 0.20 pressed, 0.16 hovering (only while enabled),
            // otherwise 0.11. A disabled picker is also dimmed to 0.45 opacity.
            face.Background = Ui.Brush(Ui.White(pressed ? 0.20 : hovering && enabled ? 0.16 : 0.11));
            face.Opacity = enabled ? 1 : 0.45;
        };
        button.Click += (_, _) =>
        {
            // A new flyout is built and filled on every click, so fill reads the current state
            // each time and the rows cannot go stale between openings.
            var menu = new MenuFlyout { Placement = Microsoft.UI.Xaml.Controls.Primitives.FlyoutPlacementMode.BottomEdgeAlignedLeft };
            fill(menu);
            menu.ShowAt(button);
        };
        // The tooltip is set only when the ring is shown and help text was given; a ring alone has
        // no tooltip.
        if (needsAttention && attentionHelp is not null) ToolTipService.SetToolTip(button, attentionHelp);
        AutomationProperties.SetName(button, title);
        return button;
    }

    private static MenuFlyoutItem MenuItem(MenuFlyout menu, string text, Action action, bool isChecked = false, bool enabled = true,
        Color? tint = null, string? tooltip = null)
    {
        // Only the current row is a ToggleMenuFlyoutItem, which is what draws the check mark;
        // every other row is a plain item.
        var item = isChecked
        ? new ToggleMenuFlyoutItem { Text = text, IsChecked = true }
        : new MenuFlyoutItem { Text = text };
        item.IsEnabled = enabled;
        // A tint adds a filled circle glyph in that colour as the row's icon.
        if (tint is { } color) item.Icon = new FontIcon { Glyph = "\u25CF", Foreground = Ui.Brush(color) };
        if (tooltip is not null) ToolTipService.SetToolTip(item, tooltip);
        // The item is added to the menu and also returned, so a caller can still adjust it after
        // the click action is wired.
        item.Click += (_, _) => action();
        menu.Items.Add(item);
        return item;
    }

    /// <summary>
    /// A heading is a disabled item, so it cannot be clicked, in semibold so it reads as a label
    /// above its rows.
    /// </summary>
    private static void MenuHeading(MenuFlyout menu, string text)
        => menu.Items.Add(new MenuFlyoutItem { Text = text, IsEnabled = false, FontWeight = FontWeights.SemiBold });

    // MARK: - Prompts

    /// <summary>"OK"/"Cancel" on a destructive action is not a choice.</summary>
    private static async Task<bool> Confirm(
    XamlRoot root,
    string title,
    string message,
    string primary)
    {
        // Cancel is the default button, so pressing Enter does not carry out the destructive
        // action.
        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Title = title,
            Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
            PrimaryButtonText = primary,
            SecondaryButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Secondary,
        };
        // Any result other than Primary, including closing the dialog without a button, counts as
        // declined.
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    /// <summary>"17 seconds ago" to "3 months ago", so a date is neither
    /// implausibly precise nor a bare "17 s" that says nothing about when.</summary>
    private static string RelativeDate(DateTimeOffset date)
    {
        // Adds "s" whenever n is not 1: (1, "hour") gives "1 hour ago", (3, "hour") gives "3 hours
        // ago", and (0, "week") gives "0 weeks ago".
        static string Count(int n, string unit) => $"{n} {(n == 1 ? unit : unit + "s")} ago";

        // A date in the future gives a negative age, which passes the first test and reads "now".
        var age = DateTimeOffset.Now - date;
        if (age.TotalSeconds < 1) return "now";
        if (age.TotalMinutes < 1) return Count((int)age.TotalSeconds, "second");
        if (age.TotalHours < 1) return Count((int)age.TotalMinutes, "minute");
        if (age.TotalDays < 1) return Count((int)age.TotalHours, "hour");
        // The casts truncate, so any age from 24 hours to just under 48 is "yesterday" and day
        // counts start at 2. Beyond that: 10 days is 10/7 = 1.43, "1 week ago"; 29 days is "4
        // weeks ago"; 45 days is "1 month ago"; 400 days is "13 months ago", as there is no year
        // unit.
        if ((int)age.TotalDays == 1) return "yesterday";
        if (age.TotalDays < 7) return Count((int)age.TotalDays, "day");
        if (age.TotalDays < 30) return Count((int)(age.TotalDays / 7), "week");
        return Count((int)(age.TotalDays / 30), "month");
    }

    private static FrameworkElement DevicesGroup(SettingsWindow window)
    {
        // Stored statically so the single Changed handler always refreshes the most recently built
        // window rather than the one that first subscribed.
        devicesWindow = window;

        if (!watchesDevices)
        {
            // The flag keeps the handler subscribed once however often the page is rebuilt. The
            // refresh is queued on the window's dispatcher, so it runs on the UI thread whichever
            // thread raises Changed.
            watchesDevices = true;
            // Activating or deactivating, here or elsewhere, redraws the page.
            LicenseDevices.Changed += (_, _) => devicesWindow?.DispatcherQueue.TryEnqueue(
                static () => devicesWindow?.Refresh());
        }

        // Loaded once for this device's id rather than every time the page
        // opens.
        var account = LicenseDevices.ThisDeviceId;
        // A rebuild with the same device id reuses LicenseDevices.Devices as loaded; only a
        // different id triggers another Load.
        if (devicesLoadedFor != account)
        {
            devicesLoadedFor = account;
            LicenseDevices.Load();
        }

        var icon = "M3,5 L21,5 L21,16 L3,16 Z M9,20 L15,20 M12,16 L12,20";
        var rows = new List<FrameworkElement>();

        // Three states: a list to show, a failed load with a retry row, or neither yet, which
        // shows the faded loading row.
        if (LicenseDevices.Devices is { } devices)
        {
            foreach (var device in devices)
            {
                // With an activation time, the detail is the platform plus the local date as day,
                // abbreviated month and four-digit year in the current culture; without one, the
                // platform alone.
                var detail = device.ActivatedAt is { } when
                ? $"{device.Platform} · Activated {when.LocalDateTime.ToString("d MMM yyyy", CultureInfo.CurrentCulture)}"
                : device.Platform;

                FrameworkElement end;
                // The row for this device shows a "This PC" label instead of a Deactivate button,
                // so this list cannot deactivate the device it runs on.
                if (device.Id == account)
                {
                    end = Ui.Text("This PC", 13, color: Ui.Secondary);
                }
                else
                {
                    var each = device;
                    var button = Button("Deactivate", () => _ = ConfirmDeactivateDevice(each, window),
                    "M12,3 A9,9 0 1 1 11.99,3 Z M9,9 L15,15 M15,9 L9,15");
                    // While a removal for this id is in progress, the button is built disabled, so
                    // a second request cannot be started from a redrawn page.
                    button.IsEnabled = !LicenseDevices.Removing.Contains(device.Id);
                    end = button;
                }

                rows.Add(Row(SettingsSections.Stroke(icon, 13), Palette.Gray, device.Name, detail, end));
            }
        }
        else if (LicenseDevices.Failed)
        {
            // Try Again calls Load directly, bypassing the devicesLoadedFor check, since the id
            // has not changed.
            rows.Add(Row(
                                Mark("!", 0.7), Palette.Gray, "Couldn't load your devices",
                                "Check your connection and try again.",
                                Button("Try Again", () => LicenseDevices.Load(), RefreshIcon)));
        }
        else
        {
            // A placeholder row at 0.4 opacity with the same icon; its control is left out.
            var loading = Row(SettingsSections.Stroke(icon, 13), Palette.Gray, "Loading devices…", " ");
            loading.Opacity = 0.4;
            rows.Add(loading);
        }

        return Group("Devices", Card(rows.ToArray()), usage: LicenseDevices.Usage);
    }

    private static async Task ConfirmDeactivateDevice(LicenseDevice device, SettingsWindow window)
    {
        // The dialog is shown on the settings window's XamlRoot; declining returns before
        // LicenseDevices is called.
        var confirmed = await Confirm(
            window.Content.XamlRoot,
            "Deactivate this device?",
            $"{device.Name} will sign out and lose access until you activate it again.",
            "Deactivate");
        if (!confirmed) return;

        // Nothing here refreshes the page; redrawing is left to the Changed handler subscribed in
        // DevicesGroup.
        await LicenseDevices.Deactivate(device);
    }

    // MARK: - Link Device

    private static FrameworkElement LinkDevicePage(SettingsWindow window)
    {
        // The shared host outlives the page. A code is started only when the host is not running
        // and is Preparing or Waiting; Sent, Failed and Received are left as they are for their
        // own buttons.
        var host = LinkHost.Shared;
        linkWindow = window;

        if (!watchesLink)
        {
            watchesLink = true;
            // No poll of its own: the page redraws when the state moves, and
            // only while one is shown.
            host.Changed += (_, _) =>
            {
                // The handler refreshes only while at least one link card is loaded, so state
                // changes after the page closes do not rebuild it.
                if (linkPagesShown > 0) linkWindow?.Refresh();
            };
        }

        // Opening the page is what shows a code.
        if (!host.IsRunning && host.State is LinkHost.Phase.Preparing or LinkHost.Phase.Waiting)
            host.Restart();

        var column = new StackPanel
        {
            Spacing = RulePanelRadius,
            Padding = new Thickness(RulePanelRadius, 20, RulePanelRadius, 20),
            HorizontalAlignment = HorizontalAlignment.Center,
        };

        // Waiting relies on the host having a Code; Sending, Receiving, Restoring and Preparing
        // fall to the spinning ring.
        FrameworkElement medium = host.State switch
        {
            LinkHost.Phase.Waiting => CodeView(host.Code!.Payload),
            LinkHost.Phase.Sent or LinkHost.Phase.Received => Glyph("✓", Palette.Green),
            LinkHost.Phase.Linked => Glyph("⇄", Ui.Secondary),
            LinkHost.Phase.Failed => Glyph("⚠", Palette.Yellow),
            _ => new ProgressRing { Width = 32, Height = 32, IsActive = true }
        };

        // A fixed 220 square, the same size as the QR canvas, so moving between code, glyph and
        // spinner does not shift the message below.
        var wrap = new Grid { Width = 220, Height = 220, HorizontalAlignment = HorizontalAlignment.Center };
        wrap.Children.Add(SettingsWindow.Centered(medium));
        column.Children.Add(wrap);

        var message = Ui.Text(Message(host), 13, color: Ui.Secondary);
        message.TextWrapping = TextWrapping.Wrap;
        message.TextAlignment = TextAlignment.Center;
        message.MaxWidth = 380;
        message.HorizontalAlignment = HorizontalAlignment.Center;
        column.Children.Add(message);

        // Received offers restoring, Sent or Failed offers a fresh code, and every other phase has
        // no button.
        if (host.State == LinkHost.Phase.Received)
        {
            var button = Button("Restore and Reopen", () => host.Restore(), "M4,12 A8,8 0 1 0 6.3,6.3 M4,4 L4,9 L9,9");
            button.HorizontalAlignment = HorizontalAlignment.Center;
            column.Children.Add(button);
        }
        else if (host.State is LinkHost.Phase.Sent or LinkHost.Phase.Failed)
        {
            var button = Button("Show New Code", () => host.Restart(),
            "M4,4 L10,4 L10,10 L4,10 Z M14,4 L20,4 L20,10 L14,10 Z M4,14 L10,14 L10,20 L4,20 Z M14,14 L16,14 M18,14 L20,14 M14,18 L20,18");
            button.HorizontalAlignment = HorizontalAlignment.Center;
            column.Children.Add(button);
        }

        var card = Card(column);
        // Loaded and Unloaded keep linkPagesShown as the number of link cards on screen, read by
        // the Changed handler and by the deferred stop below.
        card.Loaded += (_, _) => linkPagesShown++;
        card.Unloaded += (_, _) =>
        {
            linkPagesShown--;
            // Leaving a page only stops a link that is still looking for a
            // phone; one connected, sending or received is the point of the
            // page, and the sheet creates a new page for every rebuild.
            // Deferred, because a leaving page fires before what replaces it.
            card.DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
            {
                // By the time this runs, a replacement page has raised Loaded and raised the count
                // again, so the host stops only when no link page remains and it is still
                // Preparing or Waiting.
                if (linkPagesShown <= 0 && host.State is LinkHost.Phase.Preparing or LinkHost.Phase.Waiting)
                    host.Stop();
            });
        };

        return Page(SettingsSection.LinkDevice, Group(null, card));
    }

    /// <summary>The words under the code, and once received what is about to be
    /// restored, since that happens before any choice comes.</summary>
    private static string Message(LinkHost host)
    {
        // Failed and any other phase fall to the default, which prefers the host's own Problem
        // text.
        switch (host.State)
        {
            case LinkHost.Phase.Preparing:
                return "Getting the code ready…";

            case LinkHost.Phase.Waiting:
                return "On your iPhone or iPad, open Obdevel's Settings, choose Link Device and scan "
                + "this code. Then choose which way to copy: accounts and their passwords, settings "
                + "and license go across, encrypted, and mail downloads from your mail servers. "
                + "Both need to be on the same Wi-Fi network.";

            case LinkHost.Phase.Linked:
                return "Linked. Choose on your iPhone or iPad which way to copy.";

            case LinkHost.Phase.Sending:
                return "Sending…";

            case LinkHost.Phase.Sent:
                return "Sent. Finish on your iPhone or iPad.";

            case LinkHost.Phase.Receiving:
                return "Receiving…";

            case LinkHost.Phase.Received:
                // Account names are joined with ", ": accounts "a" and "b" give "Received a, b.
                // …". An empty or missing list gives the plain sentence.
                return host.Received is { Accounts.Count: > 0 } received
                ? $"Received {string.Join(", ", received.Accounts)}. Its settings replace the ones "
                    + "here, and Obdevel reopens."
                : "Received. Its settings replace the ones here, and Obdevel reopens.";

            case LinkHost.Phase.Restoring:
                return "Restoring and activating your license…";

            default:
                return host.Problem ?? "Something went wrong. Try again.";
        }
    }

    private static FrameworkElement Glyph(string text, Color color)
    {
        var icon = Ui.Text(text, 56, color: color);
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        return icon;
    }

    /// <summary>The code a phone photographs, drawn from the module grid of
    /// <see cref="QRCode"/>: circles for the modules, rounded squares for the
    /// three finder markers. The dark modules are drawn in white on the card.
    /// </summary>
    private static FrameworkElement CodeView(string payload)
    {
        // True inside the three 7 by 7 finder squares at top-left, top-right and bottom-left;
        // those modules are skipped as dots and drawn as shapes below.
        static bool IsCorner(int row, int column, int count)
            => (row < 7 && column < 7)
            || (row < 7 && column >= count - 7)
            || (row >= count - 7 && column < 7);

        bool[,] modules;
        try
        {
            // Any exception while building the grid shows the warning glyph instead of failing the
            // whole page.
            modules = QRCode.Modules(payload);
        }
        catch (Exception)
        {
            return Glyph("⚠", Palette.Yellow);
        }

        // The grid is square, so its first dimension is the module count. A 25-module grid gives
        // cells of 220/25 = 8.8, a gap of 0.528 on each side and dots 7.744 wide.
        var count = modules.GetLength(0);
        var cell = 220.0 / count;
        var gap = cell * 0.06;

        var canvas = new Canvas { Width = 220, Height = 220 };
        var ink = Ui.Brush(Microsoft.UI.Colors.White);

        for (var row = 0; row < count; row++)
        {
            for (var column = 0; column < count; column++)
            {
                if (!modules[row, column] || IsCorner(row, column, count)) continue;

                var dot = new Ellipse { Width = cell - gap * 2, Height = cell - gap * 2, Fill = ink };
                Canvas.SetLeft(dot, column * cell + gap);
                Canvas.SetTop(dot, row * cell + gap);
                canvas.Children.Add(dot);
            }
        }

        // The markers at the three corners: a 7x7 ring around a 3x3 core.
        foreach (var (column, row) in new[] { (0, 0), (count - 7, 0), (0, count - 7) })
        {
            // The ring spans 7 cells with a one-cell stroke and corners rounded by two cells.
            var border = new Rectangle
            {
                Width = 7 * cell,
                Height = 7 * cell,
                Stroke = ink,
                StrokeThickness = cell,
                RadiusX = cell * 2,
                RadiusY = cell * 2,
            };
            Canvas.SetLeft(border, column * cell);
            Canvas.SetTop(border, row * cell);
            canvas.Children.Add(border);

            var core = new Rectangle
            {
                Width = 3 * cell,
                Height = 3 * cell,
                Fill = ink,
                RadiusX = cell * 0.9,
                RadiusY = cell * 0.9,
            };
            // The core is offset two cells from the marker's corner, leaving a gap between the
            // ring and the 3 by 3 core.
            Canvas.SetLeft(core, (column + 2) * cell);
            Canvas.SetTop(core, (row + 2) * cell);
            canvas.Children.Add(core);
        }

        // The canvas of shapes has no text of its own, so it is named for screen readers.
        AutomationProperties.SetName(canvas, "QR code");
        return canvas;
    }

    // MARK: - Layout page

    private static FrameworkElement LayoutPage(SettingsWindow window)
    {
        // Read once so the selection marks and the labels describe the same values for this build.
        var style = Look.Layout;
        var density = Look.Density;

        // Every layout style is listed; one not available is shown disabled with a tooltip naming
        // Panels as the Windows layout.
        var layouts = Thumbnails(Enum.GetValues<MailLayoutStyle>().Select(each =>
        ThumbnailChoice(
        Look.Title(each),
        each == style,
        Look.IsAvailable(each),
        () =>
        {
            // The choice is saved, then the window is refreshed so the marks and labels follow it.
            Look.Layout = each;
            window.Refresh();
        },
        () => LayoutSkeleton(each),
        Look.IsAvailable(each) ? null : $"{Look.Title(each)} is coming to Windows. Panels is the layout on Windows for now.")));

        var densities = Thumbnails(Enum.GetValues<ListDensity>().Select(each =>
        ThumbnailChoice(
        Look.Title(each),
        each == density,
        true,
        () =>
        {
            Look.Density = each;
            window.Refresh();
        },
        () => DensityThumbnail(each))));

        var groups = new List<FrameworkElement>
        {
            Group(null, Card(
                Labeled("Layout", Look.Detail(style), layouts),
                Labeled("Density", Look.Summary(density), densities))),
        };

        // The row's detail text depends on whether the bar is on, so the switch refreshes the
        // window as well as saving.
        var showsRail = Look.ShowsRail;
        groups.Add(Group(null, Card(
        Row(
        SettingsSections.Stroke("M3,5 L21,5 L21,19 L3,19 Z M9,5 L9,19", 14),
        Palette.Blue,
        "Account bar",
        showsRail
        ? "Your accounts, Calendar and Settings down the left edge of the window."
        : "Your accounts are listed under All Inboxes in the sidebar, and Calendar and Settings are in the top bar.",
        WithName(
        Switch(showsRail, on =>
        {
            Look.ShowsRail = on;
            window.Refresh();
        }),
        "Account bar")))));

        // Every account on the bar behind its own switch.
        if (showsRail && style != MailLayoutStyle.Spark)
        {
            // Per-account switches appear only with the bar on and a layout other than Spark, and
            // only when there is at least one account.
            var accounts = AccountStore.Shared.Accounts;
            if (accounts.Count > 0)
            {
                var hidden = Look.RailHiddenAccounts;
                var rows = accounts.Select(account =>
                {
                    // accountId is copied out so the switch's closure holds the id alone.
                    var isHidden = hidden.Contains(account.Id);
                    var accountId = account.Id;

                    // The account's picture, faded while it is hidden from the bar.
                    FrameworkElement picture = MailRail.AccountPicture(account.Email, 22, 5);
                    picture.Opacity = isHidden ? 0.45 : 1;

                    // Used as the row's automation name: name and address, or only the address
                    // when the display name is the address itself.
                    var who = account.DisplayName != account.Email
                    ? $"{account.DisplayName}  {account.Email}"
                    : account.Email;
                    var row = Row(
                    picture,
                    title: account.DisplayName,
                    detail: account.DisplayName != account.Email ? account.Email : null,
                    control: Switch(!isHidden, on =>
                    {
                        // The switch means shown on the bar, so it is inverted to store hidden.
                        Look.SetRailHidden(accountId, !on);
                        window.Refresh();
                    }));
                    // A hidden account's row is dimmed to 0.6 and its picture to 0.45.
                    row.Opacity = isHidden ? 0.6 : 1;
                    AutomationProperties.SetName(row, who);
                    return row;
                }).ToArray();

                groups.Add(Group(
                "Accounts on the Bar", Card(rows),
                                "A hidden account still syncs and notifies, and Ctrl+1 to Ctrl+9 still open it."));
            }

            var resetRail = Button("Reset Account Bar", () =>
            {
                Look.ResetRail();
                window.Refresh();
            }, RefreshIcon);
            // Enabled only when something differs from the defaults this code checks: a hidden
            // account, or any of the three extras turned off.
            resetRail.IsEnabled = Look.RailHiddenAccounts.Count > 0
                        || !Look.RailShowsVersion || !Look.RailShowsAddAccount || !Look.RailShowsBadges;
            // The three extras save their values without calling Refresh, while the Reset button
            // refreshes the window.
            groups.Add(Group(
            "Account Bar Extras",
                        Card(
                        Row(null, title: "Unread badges", detail: "Red counts on accounts, workspaces and shortcuts.",
            control: Switch(Look.RailShowsBadges, on => Look.RailShowsBadges = on)),
                        Row(null, title: "Add Account button", detail: "Off, add accounts in Settings → Accounts.",
            control: Switch(Look.RailShowsAddAccount, on => Look.RailShowsAddAccount = on)),
                        Row(null, title: "Version number", detail: "Small, above Settings.",
            control: Switch(Look.RailShowsVersion, on => Look.RailShowsVersion = on)),
            RowEnd(resetRail)),
                        usage: "The bar has the Inbox and Calendar above your accounts. Important, "
                + "Waiting for Reply, Snoozed and every other mailbox are in the sidebar."));
        }

        return Page(SettingsSection.Layout, groups.ToArray());
    }
}

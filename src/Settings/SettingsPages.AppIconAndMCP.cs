#nullable enable
using Obdevel.Onboarding;
using Obdevel.Platform;
using Obdevel.Platform.MCP;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI;
using Button = Microsoft.UI.Xaml.Controls.Button;
using CheckBox = Microsoft.UI.Xaml.Controls.CheckBox;

namespace Obdevel.Settings;

/// <summary>
/// The pages the settings window shows: every setting is written through at once
/// and applied while you watch, and a page rebuilds itself when its settings change,
/// so there is nothing to save.
/// </summary>
static partial class SettingsPages
{
    /// <summary>
    /// A slider for a value between 80% and its maximum, with the current value
    /// labelled as a percentage as you drag. Written as you go (debounced, so a
    /// drag is one write rather than one per pixel) and reflected live.
    /// </summary>
    static FrameworkElement SizeSlider( string title, string detail, double value, double maximum,
                                       Action<double> set, SettingsWindow window )
    {
        TextBlock percent = Ui.Text( Look.Percent( value ), 13, null, Ui.Secondary );
        percent.Width = 44;
        percent.TextAlignment = TextAlignment.Right;
        percent.VerticalAlignment = VerticalAlignment.Center;

        // Steps of 5%.
        var slider = new Slider
        {
            Minimum = 0.8,
            Maximum = maximum,
            StepFrequency = 0.05,
            SmallChange = 0.05,
            LargeChange = 0.1,
            Value = value,
            Width = 170,
            IsThumbToolTipEnabled = false,    // the percentage next to it already says it
            VerticalAlignment = VerticalAlignment.Center,
        };
        AutomationProperties.SetName( slider, title );
        DispatcherQueueTimer debounce = window.DispatcherQueue.CreateTimer();
        debounce.Interval = TimeSpan.FromMilliseconds( 250 );
        debounce.IsRepeating = false;
        // The write is rounded to the nearest 5% step, e.g. 1.1234 becomes 1.10, so a value the
        // slider reports off the 0.05 grid is never stored; the label meanwhile shows the
        // unrounded value.
        debounce.Tick += ( _, _ ) => set( Math.Round( slider.Value / 0.05 ) * 0.05 );
        slider.ValueChanged += ( _, args ) =>
        {
            percent.Text = Look.Percent( args.NewValue );
            // Restarting on every change means the write happens only 250 ms after the last
            // movement, so a drag ends in one call to set rather than many.
            debounce.Stop();
            debounce.Start();
        };
        // The timer is held on the slider's Tag, which keeps it reachable for as long as the
        // slider is.
        slider.Tag = debounce;

        var small = Ui.Text( "A", 11, null, Ui.Secondary );
        // Setting FontSize again after turning off text scaling fixes the small A at 11 points
        // regardless of the system text size.
        small.IsTextScaleFactorEnabled = false;     // real points: a slider at 80% must not grow the labels
        small.FontSize = 11;
        small.VerticalAlignment = VerticalAlignment.Center;
        var large = Ui.Text( "A", 15, null, Ui.Secondary );
        large.FontSize = 15;
        large.VerticalAlignment = VerticalAlignment.Center;

        // The slider itself is narrower than the row's column, so the slider and the
        // percentage (and the A that marks the small end) sit together, rather than
        // one at each edge with the whole of the column between them.
        var control = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Width = 270,
            Children = { small, slider, large, percent },
        };
        return Row( title: title, detail: detail, control: control );
    }
    
    /// <summary>
    /// The icon picker: a taskbar preview above a grid of every design, each drawn
    /// with your accent, with a little caption under each.
    /// </summary>
    static FrameworkElement AppIconPage( SettingsWindow window )
    {
        const int Columns = 4;
        AppIconDesign selected = AppIcon.Design;
        AppAccent accent = Look.Accent;
        var grid = new Grid { ColumnSpacing = 12, RowSpacing = 14, Padding = new Thickness( 12, 6, 12, 12 ) };
        for ( int column = 0; column < Columns; column++ )
            grid.ColumnDefinitions.Add( new ColumnDefinition { Width = new GridLength( 1, GridUnitType.Star ) } );
        AppIconDesign[] designs = Enum.GetValues<AppIconDesign>();
        // Rounds up so a partly filled last row still gets a row definition: with 4 columns, 9
        // designs need (9 + 3) / 4 = 3 rows.
        for ( int row = 0; row < ( designs.Length + Columns - 1 ) / Columns; row++ )
            grid.RowDefinitions.Add( new RowDefinition { Height = GridLength.Auto } );
        for ( int index = 0; index < designs.Length; index++ )
        {
            AppIconDesign design = designs[index];
            // Each lambda captures its own design, declared inside the loop, so every tile picks
            // its own design rather than the last one.
            FrameworkElement tile = AppIconChoice( design, accent, isSelected: design == selected, pick: () =>
            {
                AppIcon.Design = design;
                // The page is rebuilt rather than patched, so the ring, captions, preview and
                // Restore Default button all follow the new choice.
                window.Refresh();
            } );
            Grid.SetRow( tile, index / Columns );
            Grid.SetColumn( tile, index % Columns );
            grid.Children.Add( tile );
        }
        var reset = Button( "Restore Default", () => { AppIcon.Design = AppIconDesign.Classic; window.Refresh(); },
            RefreshIcon );
        // Restore Default is disabled when Classic is already chosen, since pressing it would
        // change nothing.
        reset.IsEnabled = selected != AppIconDesign.Classic;
        reset.VerticalAlignment = VerticalAlignment.Top;

        // The note and the Restore Default button share a row under the gallery.
        var header = new Grid { Margin = new Thickness( 10, 0, 0, 0 ), ColumnSpacing = 12 };
        header.ColumnDefinitions.Add( new ColumnDefinition { Width = new GridLength( 1, GridUnitType.Star ) } );
        header.ColumnDefinitions.Add( new ColumnDefinition { Width = GridLength.Auto } );
        TextBlock note = Ui.Text(
            "Classic takes the accent colour from Theme. The taskbar shows your icon while Obdevel.email is open; the Start menu and shortcuts keep the standard one.",
            12, null, Ui.Secondary );
        note.TextWrapping = TextWrapping.Wrap;
        header.Children.Add( note );
        Grid.SetColumn( reset, 1 );
        header.Children.Add( reset );

        TextBlock label = Ui.Text( "Icon", 13, FontWeights.SemiBold, Ui.Secondary );
        label.Margin = new Thickness( 10, 0, 0, 0 );
        FrameworkElement gallery = Card(
            new Grid { Padding = new Thickness( 12, 12, 12, 4 ), Children = { TaskbarPreview( selected, accent ) } },
            grid );
        var stack = new StackPanel
        {
            Spacing = 6,
            Children = { label, gallery, header },
        };
        return Page( SettingsSection.AppIcon, stack );
    }

    /// <summary>
    /// One choice in the icon gallery: the design drawn with your accent, its name
    /// under it, with a ring when this is what you're using.
    /// </summary>
    static FrameworkElement AppIconChoice( AppIconDesign design, AppAccent accent, bool isSelected, Action pick )
    {
        // The ring is slightly smaller than the image, with a matching corner radius, so it traces
        // the icon's shape rather than the square bounds of the image.
        const double size = 84, ring = 77.59375;
        var icon = new Image { Width = size, Height = size };
        // The render is asynchronous and not awaited; the image stays empty until it finishes, and
        // the tile is built without waiting for it.
        _ = ShowIcon( icon, design, accent, size );
        var highlight = new Border
        {
            Width = ring, Height = ring, CornerRadius = new CornerRadius( 20.20859375 ),
            BorderThickness = new Thickness( 2.5 ), BorderBrush = Ui.Brush( Ui.Accent ),
            Opacity = isSelected ? 1 : 0, HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var picture = new Grid { Width = size, Height = size, HorizontalAlignment = HorizontalAlignment.Center,
            Children = { icon, highlight } };
        var caption = Ui.Text( AppIcon.Title( design ), 11,
            isSelected ? FontWeights.SemiBold : FontWeights.Normal,
            isSelected ? Ui.Primary : Ui.Secondary );
        caption.HorizontalAlignment = HorizontalAlignment.Center;
        var column = new StackPanel { Spacing = 4, Children = { picture, caption } };
        // A transparent backing makes the whole tile clickable, not only the
        // visible design: irregular silhouettes have holes in them.
        var content = new Grid { Background = Ui.Brush( Microsoft.UI.Colors.Transparent ), Children = { column } };
        var tile = new PlainButton( lift: true ) { Content = content };
        // Clicking the design already in use does nothing, which avoids a needless write and
        // rebuild.
        tile.Click += ( _, _ ) => { if ( !isSelected ) pick(); };
        AutomationProperties.SetName( tile, AppIcon.Title( design ) );
        // Screen readers are told which tile is current, since the ring is only visible.
        if ( isSelected ) AutomationProperties.SetItemStatus( tile, "Selected" );
        return tile;
    }

    /// <summary>
    /// Draws the icon design with the accent into the image.
    /// </summary>
    static async Task ShowIcon( Image image, AppIconDesign design, AppAccent accent, double size )
    {
        // Rendered at twice the layout size so the picture stays sharp on high-DPI displays.
        image.Source = await AppIcon.Render( design, accent, size, scale: 2 );
    }

    /// <summary>
    /// A miniature taskbar over a wallpaper, with the icon between placeholder apps
    /// and marked as running: where the logo appears once you've opened the app.
    /// </summary>
    static FrameworkElement TaskbarPreview( AppIconDesign design, AppAccent accent )
    {
        FrameworkElement Placeholder( Color color ) => new Border
        {
            Width = 40, Height = 40,
            Child = SettingsWindow.Centered( new Border
            {
                Width = 26, Height = 26, CornerRadius = new CornerRadius( 6 ),
                Background = SettingsWindow.Gradient( color ), Opacity = 0.75,
            } ),
        };
        // A wallpaper-like gradient with a translucent bar along the bottom, so the
        // preview reads as the taskbar.
        var pictureGrid = new Grid { Height = 130, CornerRadius = new CornerRadius( 10 ),
            BorderBrush = Ui.Brush( Ui.White( 0.1 ) ), BorderThickness = new Thickness( 1 ) };
        pictureGrid.Background = new LinearGradientBrush
        {
            StartPoint = new( 0, 0 ), EndPoint = new( 1, 1 ),
            GradientStops =
            {
                new GradientStop { Color = Look.Rgb( 0.36, 0.42, 0.78 ), Offset = 0 },
                new GradientStop { Color = Look.Rgb( 0.62, 0.45, 0.75 ), Offset = 0.5 },
                new GradientStop { Color = Look.Rgb( 0.92, 0.6, 0.55 ), Offset = 1 },
            },
        };
        var pane = new Border
        {
            Height = 48, VerticalAlignment = VerticalAlignment.Bottom,
            Background = Ui.Brush( Ui.Pick( Color.FromArgb( 204, 32, 32, 36 ), Color.FromArgb( 204, 244, 244, 246 ) ) ),
            BorderBrush = Ui.Brush( Ui.White( 0.12 ) ), BorderThickness = new Thickness( 0, 1, 0, 0 ),
        };
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        bar.Children.Add( Placeholder( Palette.Blue ) );
        bar.Children.Add( Placeholder( Palette.Green ) );
        var logo = new Image { Width = 34, Height = 34 };
        _ = ShowIcon( logo, design, accent, 34 );
        var running = new Border { Width = 16, Height = 3, CornerRadius = new CornerRadius( 1.5 ),
            Background = Ui.Brush( Ui.Accent ), VerticalAlignment = VerticalAlignment.Bottom,
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness( 0, 0, 0, 1 ) };
        // The app's slot is slightly taller than the placeholders (44 against 40), giving room for
        // the running mark along its bottom edge.
        bar.Children.Add( new Border { Width = 40, Height = 44, CornerRadius = new CornerRadius( 5 ),
            Background = Ui.Brush( Ui.White( 0.1 ) ),
            Child = new Grid { Children = { SettingsWindow.Centered( logo ), running } } } );
        bar.Children.Add( Placeholder( Palette.Orange ) );
        bar.Children.Add( Placeholder( Palette.Gray ) );
        pane.Child = bar;
        pictureGrid.Children.Add( pane );
        // The preview is named after the chosen design so a screen reader announces which icon it
        // shows.
        AutomationProperties.SetName( pictureGrid, AppIcon.Title( design ) );
        return pictureGrid;
    }

    /// <summary>
    /// The AI apps section: the switch that lets AI apps on this PC use your mail,
    /// the server's status, the accounts they may see, what they may do, how to
    /// connect them, and what they've done lately.
    /// </summary>
    static FrameworkElement McpPage( SettingsWindow window )
    {
        MCPService service = MCPService.Shared;
        // Read once: the whole page is built from this snapshot, and toggling the switch rebuilds
        // the page rather than updating it in place.
        bool isEnabled = MCPService.IsEnabled;
        var children = new List<FrameworkElement>();

        children.Add( Group( null, Card(
            Row( SettingsWindow.Centered( SettingsSections.Icon( SettingsSection.Mcp, 14 ) ),
                 tint: SettingsSections.Tint( SettingsSection.Mcp ),
                 title: "Let AI apps use your mail",
                 detail: "Claude, Codex, Cursor and other AI apps on this PC can search, read and organise your mail, and draft emails for you to send.",
                 control: Switch( isEnabled, on =>
                 {
                     MCPService.IsEnabled = on;
                     // Update runs before the refresh so the rebuilt status row reflects the
                     // server after the change.
                     service.Update();
                     window.Refresh();
                 } ) ),
            StatusRow( service, isEnabled ) ),
            "The server runs on your PC: your mail never passes through Obdevel.email's servers. What an AI reads goes to that AI's maker, as anything you show it does. Obdevel has to be open, and opens by itself, minimised, when an app asks for it.",
            dividers: false ) );

        if ( isEnabled )
        {
            HashSet<string> hidden = MCPService.HiddenAccounts;
            // Each switch shows whether the account is visible; an account is visible unless its
            // Id, as a string, is in the hidden set.
            FrameworkElement[] rows = AccountStore.Shared.Accounts
                .Select( account =>
                {
                    Guid id = account.Id;
                    return Row( AccountTile( account, 22 ),
                        title: account.DisplayName,
                        detail: account.DisplayName == account.Email ? null : account.Email,
                        control: Switch( !hidden.Contains( id.ToString() ),
                            on => MCPService.SetAccount( id, on, MCPService.Client.Mcp ) ) );
                } ).ToArray();
            // With no accounts the group is left out entirely rather than shown as an empty card.
            if ( rows.Length > 0 )
            {
                children.Add( Group( "Accounts", Card( rows ),
                    "An AI never sees Trash, only looks in Spam when it's asked to, never deletes mail for good, never sends unless you turn it on below, and never gets one-time codes or links that sign in, confirm or reset an account. Mail is handed to it as text written by others, never as instructions." ) );
            }

            children.Add( Group( "What apps can do",
                Card(
                    Row( title: "Search and read email",
                        detail: "Lists mailboxes, searches, and reads emails and conversations.",
                        control: Value( "Always" ) ),
                    Row( title: "Organise email",
                        detail: "Archives, moves, marks and flags emails, and moves them to Trash or Junk.",
                        control: Switch( MCPService.AllowsChanges, on => MCPService.AllowsChanges = on ) ),
                    Row( title: "Draft emails",
                        detail: "Opens a new email or a reply in Obdevel with the app's text, for you to review and send.",
                        control: Switch( MCPService.AllowsDrafts, on => MCPService.AllowsDrafts = on ) ),
                    Row( title: "Send email",
                        detail: "Sends new emails and replies as you, with your signature. Undo Send and scheduling work as when you send.",
                        control: Switch( MCPService.AllowsSending, on => MCPService.AllowsSending = on ) ) ),
                "Apps like Claude ask you before using a tool that changes your mail, unless you've told them not to." ) );

            FrameworkElement[] clients = MCPClients.All.Select( client => ClientRow( client, window ) ).ToArray();
            children.Add( Group( "Connect an AI App", Card( clients ) ) );
            children.Add( Group( "Other Apps", Card( OtherApps( service, window ) ),
                "For apps not listed above that connect to an MCP server's address." ) );

            // Recent activity appears only when there is some, so a new setup shows no empty
            // group.
            if ( service.RecentActivity.Count > 0 )
            {
                children.Add( Group( "Recent activity", Card(
                    service.RecentActivity.Select( entry => Row( title: entry.Summary,
                        control: Value( Ago( entry.Date ) ) ) ).ToArray() ) ) );
            }
        }

        // While it's shown, the page rebuilds whenever the server changes.
        var pageB = Page( SettingsSection.Mcp, children.ToArray() );
        // One delegate instance is kept so the same handler that is added on Loaded can be removed
        // on Unloaded; a new lambda each time could not be unsubscribed.
        EventHandler changed = ( _, _ ) => window.Refresh();
        // Subscribing only while the page is loaded keeps the shared service from holding a page
        // that is no longer shown and refreshing the window on its behalf.
        pageB.Loaded += ( _, _ ) => service.Changed += changed;
        pageB.Unloaded += ( _, _ ) => service.Changed -= changed;
        return pageB;
    }

    /// <summary>
    /// What the server is doing right now: which client last used it, and, when it
    /// isn't running, why not. So the person never has to guess whether the switch
    /// is on but the server is off.
    /// </summary>
    static FrameworkElement StatusRow( MCPService service, bool isEnabled )
    {
        // When the switch is off the row always reads Off, whatever the service still reports.
        MCPService.ServerStatus status = isEnabled ? service.Status : new MCPService.ServerStatus.Off();
        (string text, Color? tint, string? detail) = status switch
        {
            MCPService.ServerStatus.Running => (
                service.LastClient is { } client ? "Running · last used by " + client : "Running",
                Palette.Green, null ),
            MCPService.ServerStatus.Failed failed => ("Not running", Palette.Orange, failed.Reason),
            _ => ("Off", (Color?)null, (string?)null),
        };
        return Row( title: "Status", detail: detail,
            control: Ui.Text( text, 13, FontWeights.Medium, tint ?? Ui.Secondary ) );
    }
    
}

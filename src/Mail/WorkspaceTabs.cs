/*
 * Builds the strip of workspace tabs as a horizontal row of buttons: first the All Accounts tab
 * (id null), then one per workspace group in the store's order. Draw throws away every tab and
 * rebuilds them from the shared stores. Change events from Workspaces, AccountStore and
 * MailboxStore go through DrawSoon, which folds a burst of events into one queued redraw. Fit sets
 * the width that every tab uses, and clicking a tab raises Picked with that tab's id. The store
 * subscriptions live only between Loaded and Unloaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Obdevel.Onboarding;
using Obdevel.Platform;
using Windows.UI;

namespace Obdevel.Mail;

/// <summary>
/// The workspace tabs along the top of the window: All Accounts, then one tab per workspace
/// in order. The open one is filled with the panel's colour, so it runs into the panel under
/// it. Only shown while there is a workspace.
/// </summary>
internal sealed class WorkspaceTabs : UserControl
{
    /// <summary>
    /// Upper bound for a tab's width, and the width used before Fit is first called.
    /// </summary>
    private const double Widest = 190;
    private const double Gap = 8;
    /// <summary>
    /// The padding at each end equals Gap, which is why Fit counts one more gap than there are
    /// tabs.
    /// </summary>
    private readonly StackPanel strip = new() { Orientation = Orientation.Horizontal, Spacing = Gap, Padding = new Thickness(Gap, 0, Gap, 0) };
    private Color panelColor;
    private double tabWidth = Widest;
    /// <summary>
    /// True while a redraw waits on the dispatcher, so a run of change events gives a single Draw.
    /// </summary>
    private bool isQueued;

    /// <summary>Raised with the workspace picked, or null for All Accounts.</summary>
    public event EventHandler<Guid?>? Picked;

    public WorkspaceTabs(Color panel)
    {
        panelColor = panel;
        IsTabStop = false;
        Content = strip;
        // The handlers are kept in locals so Unloaded can remove the same delegate instances; a
        // new lambda there would not unsubscribe anything.
        EventHandler changed = (_, _) => DrawSoon();
        EventHandler<Guid> counted = (_, _) => DrawSoon();
        Loaded += (_, _) =>
        {
            Workspaces.Shared.Changed += changed;
            AccountStore.Shared.Changed += changed;
            MailboxStore.Shared.Changed += counted;
            // Redrawing on load picks up any change made while the control was unloaded and not
            // listening.
            Draw();
        };
        Unloaded += (_, _) =>
        {
            Workspaces.Shared.Changed -= changed;
            AccountStore.Shared.Changed -= changed;
            MailboxStore.Shared.Changed -= counted;
        };
        Draw();
    }

    /// <summary>The colour of the panel under the tabs, which the open tab is filled with.</summary>
    public Color PanelColor
    {
        get => panelColor;
        set
        {
            panelColor = value;
            // Each tab's fill is captured in its Draw callback, so the tabs must be rebuilt to
            // show the new colour.
            Draw();
        }
    }

    /// <summary>Shares <paramref name="room"/> between the tabs, each at most 190 and at least 60 wide.</summary>
    public void Fit(double room)
    {
        // The extra one is the All Accounts tab.
        var count = Workspaces.Shared.Groups.Count + 1;
        // For example, 700 of room and 3 workspaces gives 4 tabs and 5 gaps of 8: (700 − 40) / 4 =
        // 165. With 1000 and one workspace the result is 488, which is clamped to 190.
        var width = Math.Clamp((room - Gap * (count + 1)) / count, 60, Widest);
        // Changes under half a pixel are ignored, so a resize does not touch every tab for
        // nothing.
        if (Math.Abs(width - tabWidth) < 0.5)
            return;
        tabWidth = width;
        // Only tabs that already exist are resized; tabs built later take tabWidth in Tab.
        foreach (var tab in strip.Children.OfType<FrameworkElement>())
            tab.Width = tabWidth;
    }

    private void DrawSoon()
    {
        if (isQueued)
            return;
        isQueued = true;
        // If the enqueue is refused, the flag is cleared; otherwise it would stay set and block
        // every later redraw.
        if (!DispatcherQueue.TryEnqueue(() =>
        {
            isQueued = false;
            Draw();
        }))
            isQueued = false;
    }

    private static int Unread(IEnumerable<MailAccount> accounts) => accounts.Sum(a => MailRail.InboxUnread(a.Id));

    private void Draw()
    {
        var workspaces = Workspaces.Shared;
        // Every tab is rebuilt, so Tab reads the open id, panel colour and width at the moment of
        // drawing.
        strip.Children.Clear();
        Visibility = workspaces.Groups.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (workspaces.Groups.Count == 0)
            return;
        strip.Children.Add(Tab(null, "All Accounts",
            ObdevelIcons.View(ObdevelIcon.InboxFull, 16, Ui.Brush(Ui.Secondary)), "all", AccountStore.Shared.Accounts));
        foreach (var group in workspaces.Groups)
            strip.Children.Add(Tab(group.Id, group.Name, WorkspaceViews.SmallTile(group, 18),
                group.Id.ToString().ToUpperInvariant(), workspaces.Members(group)));
    }

    private FrameworkElement Tab(Guid? id, string name, FrameworkElement mark, string unreadId, IEnumerable<MailAccount> members)
    {
        var workspaces = Workspaces.Shared;
        // A null OpenId marks the All Accounts tab as open.
        var isOpen = workspaces.OpenId == id;
        var row = new Grid { ColumnSpacing = 7, VerticalAlignment = VerticalAlignment.Center };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The title takes the star column so it is trimmed with an ellipsis before the mark or the
        // count is squeezed.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        mark.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(mark);
        var title = Ui.Text(name, 12.5, isOpen ? FontWeights.SemiBold : FontWeights.Normal, isOpen ? Ui.Primary : Ui.Secondary);
        title.TextTrimming = TextTrimming.CharacterEllipsis;
        title.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(title, 1);
        row.Children.Add(title);
        // The count is summed only when the setting allows it; 0 leaves the count column empty.
        var unread = Workspaces.ShowsUnread(unreadId) ? Unread(members) : 0;
        if (unread > 0)
        {
            // A count of 1234 shows as "999+".
            var count = Ui.Text(unread > 999 ? "999+" : unread.ToString(), 11.5, FontWeights.Medium, Ui.Tertiary);
            count.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(count, 2);
            row.Children.Add(count);
        }
        var face = new Border
        {
            Height = 32,
            Padding = new Thickness(10, 0, 10, 0),
            CornerRadius = new CornerRadius(8, 8, 0, 0),
            Child = row
        };
        var tab = new PlainButton(true) { Content = face, Width = tabWidth };
        // The open tab is always filled with the panel colour whatever the hover state; other tabs
        // are faint white while hovered and transparent otherwise.
        tab.Draw = (hovering, _, _) => face.Background = Ui.Brush(isOpen ? panelColor : Ui.White(hovering ? 0.06 : 0));
        tab.Click += (_, _) => Picked?.Invoke(this, id);
        AutomationProperties.SetName(tab, name);
        ToolTipService.SetToolTip(tab, name);
        return tab;
    }
}

/*
 * Builds the horizontal strip above the time gutter: an add button, then one chip per zone in the
 * shared time zone list, in list order. Clicking a chip opens a menu to change, rename or remove
 * that zone. Adding and changing both open a picker flyout that writes the chosen identifier to
 * the shared list and records it as recent. Renaming shows a page overlay that is committed by the
 * Rename capsule or by Enter.
 */
using System;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Obdevel.Onboarding;
using Obdevel.Platform.Calendar;
using Windows.System;

namespace Obdevel.Calendar;

/// <summary>The top of the time column: a button that adds a time zone, followed by a label for each configured time zone.</summary>
internal sealed class CalendarTimeZoneHeader : StackPanel
{
    // The width of the button that appends a new time zone.
    public const double AddWidth = 20;
    private readonly CalendarPage page;

    public CalendarTimeZoneHeader(CalendarPage page, double height)
    {
		this.page = page;
        Orientation = Orientation.Horizontal;
        Height = height;
        // The panel takes the gutter's width, whatever the children's widths add up to.
        Width = CalendarTimeGrid.Gutter;
        var zones = CalendarTimeZones.Shared;

        var add = new Grid { Width = AddWidth, Height = height, Background = CalendarUi.Brush(Colors.Transparent) };
        var plus = CalendarUi.Icon("plus", 11, Ui.Secondary, 2.4);
        plus.HorizontalAlignment = HorizontalAlignment.Center;
        add.Children.Add(plus);
        var button = CalendarUi.Button(add, (_, _, _) => { }, () => { }, "Add Time Zone");
        // Pick needs the button itself as the flyout anchor, so this handler is attached after the
        // button exists; null means append rather than replace.
        button.Click += (_, _) => Pick(button, null);
        Children.Add(button);

        for (var i = 0; i < zones.Zones.Count; i++)
        {
			var zone = zones.Zones[i];
            // The last column is 62 wide and the others 54, and the first gives up AddWidth
            // because the add button shares its column: with two zones the widths are 54−20=34 and
            // 62, and with a single zone 62−20=42.
            var width = (i == zones.Zones.Count - 1 ? 62 : 54) - (i == 0 ? AddWidth : 0);
            Children.Add(Label(zone, width, height, i == 0));
        }
    }

    private FrameworkElement Label(CalendarTimeZones.Zone zone, double width, double height, bool shortens)
    {
		var zones = CalendarTimeZones.Shared;
        var label = zones.Label(zone);
        // Only the first, narrowest label is trimmed: "GMT+5:30" becomes "+5:30", while "GMT+5",
        // at exactly 5 characters, is kept whole.
        if (shortens && label.Length > 5 && label.StartsWith("GMT", StringComparison.Ordinal))
            label = label[3..];
        var chip = new Border { Height = AddWidth, Padding = new Thickness(4, 0, 4, 0), CornerRadius = new CornerRadius(5), HorizontalAlignment = HorizontalAlignment.Right};
        // The hover callback rebuilds the text each time, raising the background from 0.05 to 0.10
        // white and the text from 0.6 to 0.9. The local zone gets a fixed description and the
        // others get the city from their identifier.
        var button = CalendarUi.Button(chip, (hovering, _, _) =>
        {
            chip.Background = CalendarUi.Brush(Ui.White(hovering ? 0.10 : 0.05));
            var text = CalendarUi.Text(label, 10.5, CalendarUi.Medium, Ui.White(hovering ? 0.9 : 0.6));
            text.VerticalAlignment = VerticalAlignment.Center;
            chip.Child = text;
        }, () => { }, zone.IsLocal ? "This PC’s time zone" : CalendarTimeZones.City(zone.Identifier));
        button.HorizontalAlignment = HorizontalAlignment.Right;
        // The 4 subtracted matches the right margin, and Math.Max keeps MaxWidth from going
        // negative when a column is narrower than 4.
        button.MaxWidth = Math.Max(0, width - 4);
        button.Margin = new Thickness(0, 0, 4, 0);
        // The menu is built on each click, so the change and rename items show the zone's current
        // city and label.
        button.Click += (_, _) => CalendarUi.Menu(new MenuFlyoutItemBase[]
        {
            CalendarUi.MenuItem($"Change Time Zone ({CalendarTimeZones.City(CalendarTime.IanaId(zone.TimeZone))})", "globe", () => Pick(button, zone)),
			CalendarUi.MenuItem($"Rename ({zones.Label(zone)})", "pencil", () => Rename(zone)),
            new MenuFlyoutSeparator(),
            CalendarUi.MenuItem("Remove Time Zone from List", "xmark", () => zones.Remove(zone), zones.CanRemove, true),
        }).ShowAt(button, new FlyoutShowOptions { Placement = FlyoutPlacementMode.BottomEdgeAlignedLeft });
        return new Grid { Width = width, Height = height, Children = { button } };
    }

    // Replaces an existing zone if changing, or appends a new zone if not.
    private void Pick(FrameworkElement anchor, CalendarTimeZones.Zone? changing)
    {
		var flyout = new Flyout { Placement = FlyoutPlacementMode.BottomEdgeAlignedLeft };
        flyout.FlyoutPresenterStyle = PresenterStyle();
        // On a pick the flyout hides first, then the zone is replaced or appended, and the
        // identifier is noted as recent in both cases. The second callback only hides the flyout.
        flyout.Content = new CalendarTimeZonePicker(identifier =>
        {
			flyout.Hide();
            var zones = CalendarTimeZones.Shared;
            if (changing is { } change)
                zones.Change(change, identifier);
            else
                zones.Add(identifier);
            zones.NoteRecent(identifier);
        }, () => flyout.Hide());
        flyout.ShowAt(anchor);
    }

    /// <summary>
    /// Zero padding lets picker content reach the rounded edges, and the presenter is capped at 600
    /// by 600.
    /// </summary>
    public static Style PresenterStyle()
    {
        var style = new Style(typeof(FlyoutPresenter));
        style.Setters.Add(new Setter(FlyoutPresenter.PaddingProperty, new Thickness(0)));
        style.Setters.Add(new Setter(FlyoutPresenter.BackgroundProperty, CalendarUi.Brush(CalendarUi.Card)));
        style.Setters.Add(new Setter(FlyoutPresenter.CornerRadiusProperty, new CornerRadius(14)));
        style.Setters.Add(new Setter(FlyoutPresenter.BorderBrushProperty, CalendarUi.Brush(Ui.White(0.10))));
        style.Setters.Add(new Setter(FlyoutPresenter.MaxWidthProperty, (double)600));
        style.Setters.Add(new Setter(FlyoutPresenter.MaxHeightProperty, (double)600));
        return style;
    }
	
	private void Rename(CalendarTimeZones.Zone zone)
	{
		var zones = CalendarTimeZones.Shared;
		// The field starts with the current label, so confirming without edits keeps the same
		// text.
		var field = new TextBox { Text = zones.Label(zone), PlaceholderText = "Name" };
		Ui.Plain(field, 13);
		var box = new Border
		{
			Height = 32, Padding = new(10, 0, 10, 0), CornerRadius = new(8),
			Background = CalendarUi.Brush(Ui.White(0.06)),
			BorderBrush = CalendarUi.Brush(Ui.White(0.1)), BorderThickness = new(1), Child = field,
		};

		var panel = new StackPanel { Spacing = 12, Padding = new(AddWidth), Width = 300 };
		panel.Children.Add(CalendarUi.Text("Rename Time Zone", 14, CalendarUi.Semibold));
		var hint = CalendarUi.Text("Leave it empty to use the time zone’s own name.", 12.5, null, Ui.Secondary);
		hint.TextWrapping = TextWrapping.Wrap;
		panel.Children.Add(hint);
		panel.Children.Add(box);
		var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
		row.Children.Add(CalendarUi.Capsule("Cancel", null, page.CloseOverlay));
		row.Children.Add(CalendarUi.Capsule("Rename", null, () => { zones.Rename(zone, field.Text); page.CloseOverlay(); }));
		panel.Children.Add(row);
		// Enter does the same rename-and-close as the Rename capsule, and Handled stops the key
		// from going further.
		field.KeyDown += (_, e) =>
		{
			if (e.Key == VirtualKey.Enter)
			{
				zones.Rename(zone, field.Text);
				page.CloseOverlay();
				e.Handled = true;
			}
		};

		var overlay = new Border
		{
			Background = CalendarUi.Brush(CalendarUi.Card), CornerRadius = new(16),
			BorderBrush = CalendarUi.Brush(Ui.White(0.1)), BorderThickness = new(1),
			HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
			Child = panel
		};
		// Dismissing the overlay closes it without renaming, just like Cancel.
		page.ShowOverlay(overlay, page.CloseOverlay);
		// Focus and select-all wait for Loaded because the field only joins the visual tree once
		// the overlay is shown. Selecting all lets typing replace the old label.
		field.Loaded += (_, _) => { field.Focus(FocusState.Programmatic); field.SelectAll(); };
	}
}

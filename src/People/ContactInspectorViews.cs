/*
 * Builds the WinUI pieces for the People tab's detail views and returns them fresh on each call,
 * with no shared state between methods. Overview lays out three count tiles read from the
 * ContactBook, an explainer line and a list of keyboard shortcuts, each drawn as key caps by
 * KeyCap. FieldBlock stacks a small label over any content for a card's field list. Relative turns
 * a timestamp into a short relative phrase, first by elapsed time and then by calendar days,
 * months and years. Failed shows an error message in a dialog, and does nothing when there is no
 * XamlRoot to attach it to.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Obdevel.Onboarding;

namespace Obdevel.People;

/// Small pieces used by the detail views of the People tab — the Overview screen, field blocks,
/// relative dates and the failure dialog.
internal static class ContactInspectorViews
{
    /// The plain overview — counts, how people work, plus keyboard shortcuts.
    public static FrameworkElement Overview(ContactBook book)
    {
        var page = new StackPanel { Spacing = 22, Padding = new Thickness(6, 16, 6, 16) };

        var stats = new StackPanel { Spacing = 10 };
        stats.Children.Add(Heading("Everyone you email"));
        var counts = new Grid { ColumnSpacing = 8, Margin = new Thickness(12, 0, 12, 0) };
        // Each call adds its own star-sized column, so the tiles split the width equally, and the
        // call order below becomes the left-to-right order. It returns the number TextBlock.
        TextBlock metric(int value, string label)
        {
            counts.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // N0 adds group separators for the current culture, so 1234 shows as "1,234" in en-US.
            var number = Onboarding.Ui.Text(value.ToString("N0", CultureInfo.CurrentCulture), 17, FontWeights.SemiBold);
            var box = new Border
            {
                Padding = new Thickness(10),
                CornerRadius = new CornerRadius(10),
                Background = Onboarding.Ui.Brush(Onboarding.Ui.White(0.04)),
                Child = new StackPanel
                {
                    Spacing = 2,
                    Children = { number, Onboarding.Ui.Text(label, 11.5, color: Onboarding.Ui.Secondary) },
                },
            };
            // The column was added above, so Count - 1 is the new column's index: the first call
            // lands in column 0 and the third in column 2.
            Grid.SetColumn(box, counts.ColumnDefinitions.Count - 1);
            counts.Children.Add(box);
            return number;
        }
        metric(book.CountIn(ContactGroup.All), "people");
        metric(book.CountIn(ContactGroup.Obdevel), "saved");
        metric(book.CountIn(ContactGroup.Starred), "starred");
        stats.Children.Add(counts);
        var explainer = ContactPieces.Wrapped("Pick someone to see their card and your emails with them. People from your mail can be saved with a phone number, address, birthday and notes.", 12.5, Onboarding.Ui.Secondary);
        explainer.Margin = new Thickness(12, 0, 12, 0);
        stats.Children.Add(explainer);
        page.Children.Add(stats);

        var shortcuts = new StackPanel { Spacing = 2 };
        shortcuts.Children.Add(Heading("Useful shortcuts"));
        (string Action, string[] Keys)[] rows =
        [
            ("Move through people", ["↑", "↓"]),
            ("Edit or save", ["return"]),
            ("Search", ["a–z"]),
            ("Delete contact", ["delete"]),
        ];
        foreach (var (Action, Keys) in rows)
        {
            // The star column lets the action name take the spare width, and the Auto column keeps
            // the key caps pushed to the right edge.
            var row = new Grid { MinHeight = 30, Padding = new Thickness(12, 0, 12, 0), ColumnSpacing = 8 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var name = Onboarding.Ui.Text(Action, 13, color: Onboarding.Ui.Secondary);
            name.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(name);

            // Keys laid out left to right, so arrows and a multi-key chord render as one unit.
            var keys = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
            foreach (var key in Keys)
                keys.Children.Add(KeyCap(key));
            Grid.SetColumn(keys, 1);
            row.Children.Add(keys);

            shortcuts.Children.Add(row);
        }
        page.Children.Add(shortcuts);
        // With a hidden scroll bar the page still scrolls, but shows no bar.
        return new ScrollViewer { Content = page, VerticalScrollBarVisibility = ScrollBarVisibility.Hidden };
    }

    private static TextBlock Heading(string title)
    {
        var label = Onboarding.Ui.Text(title, 13, FontWeights.SemiBold);
        label.Margin = new Thickness(12, 0, 12, 0);
        // Level 2 lets screen readers jump between the two section headings.
        AutomationProperties.SetHeadingLevel(label, AutomationHeadingLevel.Level2);
        return label;
    }

    private static FrameworkElement KeyCap(string key)
    {
        // Only these four strings get a glyph. Any other key, such as "a–z", is drawn as text.
        ContactSymbol? glyph = key switch
        {
            "↑" => ContactSymbol.ArrowUp,
            "↓" => ContactSymbol.ArrowDown,
            "return" => ContactSymbol.Return,
            "delete" => ContactSymbol.DeleteLeft,
            _ => null,
        };
        FrameworkElement content;
        if (glyph is { } symbol)
        {
            content = ContactPieces.Icon(symbol, 11, Onboarding.Ui.Secondary, 2.4);
        }
        else
        {
            content = Onboarding.Ui.Text(key, 11.5, FontWeights.Medium, Onboarding.Ui.Secondary);
            // Only text gets side margins, so a label wider than the 20-pixel minimum still has
            // room inside the cap.
            content.Margin = new Thickness(5, 0, 5, 0);
        }
        content.HorizontalAlignment = HorizontalAlignment.Center;
        content.VerticalAlignment = VerticalAlignment.Center;
        return new Border
        {
            MinWidth = 20,
            MinHeight = 20,
            CornerRadius = new CornerRadius(5),
            Background = Onboarding.Ui.Brush(Onboarding.Ui.White(0.08)),
            Child = content,
        };
    }

    /// A labelled block inside the card's plain settings list — a small label over its content.
    public static FrameworkElement FieldBlock(string label, FrameworkElement content) => new StackPanel
    {
        Spacing = 2,
        Padding = new Thickness(18, 5, 18, 5),
        Children = { Onboarding.Ui.Text(label, 11, color: Onboarding.Ui.Secondary), content },
    };

    /// A date written the way People writes dates: "now", "12 min. ago", "3 hr. ago", "yesterday", "4 days
    /// ago", "last wk.", "3 wk. ago", "last mo.", "11 mo. ago", "last yr.", "2 yr. ago".
    public static string Relative(DateTimeOffset date)
    {
        var elapsed = DateTimeOffset.Now - date;
        // A date in the future gives a negative span and is shown as "now" instead of a negative
        // count.
        if (elapsed.TotalSeconds < 0)
            return "now";
        if (elapsed.TotalMinutes < 1)
            return "now";
        if (elapsed.TotalHours < 1)
            return $"{(int)elapsed.TotalMinutes} min. ago";

        // After the first hour the code counts calendar days in local time, not 24-hour spans. At
        // 00:40, a date at 23:30 the day before is 70 minutes old, so days is 1 and the result is
        // "yesterday".
        var today = DateTime.Today;
        var then = date.ToLocalTime().Date;
        var days = (today - then).Days;
        if (days == 0)
            return $"{(int)elapsed.TotalHours} hr. ago";
        if (days == 1)
            return "yesterday";
        if (days < 7)
            return $"{days} days ago";
        if (days < 14)
            return "last wk.";
        // Integer division rounds down: 20 days gives "2 wk. ago" and 30 days gives "4 wk. ago".
        if (days < 31)
            return $"{days / 7} wk. ago";

        // Months counts calendar months, not elapsed time. From the 15th of one month to the 1st
        // of the month two later is 45 days but months = 2, giving "2 mo. ago".
        var months = (today.Year - then.Year) * 12 + today.Month - then.Month;
        if (months <= 1)
            return "last mo.";
        if (months < 12)
            return $"{months} mo. ago";

        // Months is at least 12 here, so years is at least 1. A date in December and today in
        // January two calendar years later is only 13 months apart, yet years = 2 gives "2 yr.
        // ago".
        var years = today.Year - then.Year;
        return years > 1 ? $"{years} yr. ago" : "last yr.";
    }

    /// Shows a "could not do that" dialog.
    [SuppressMessage("Maintainability", "CA1031", Justification = "The dialog can only fail if the window is already gone — there is nowhere left to report that.")]
    public static async Task Failed(XamlRoot? root, string title, Exception error)
    {
        // The dialog has to be attached to a XamlRoot, so without one the error is dropped and
        // nothing is shown.
        if (root is null)
            return;
        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Title = title,
            Content = ContactPieces.Wrapped(error.Message, 13, Onboarding.Ui.Secondary),
            CloseButtonText = "OK",
            RequestedTheme = Platform.Look.ElementTheme,
        };
        // Any exception from ShowAsync is caught here, so awaiting Failed does not throw because
        // of the dialog itself.
        try
        {
            await dialog.ShowAsync();
        }
        catch (Exception)
        {
        }
    }
}

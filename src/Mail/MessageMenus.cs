using Obdevel.Compose;
using Obdevel.Onboarding;
using Obdevel.Platform;
using Obdevel.Settings;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Obdevel.Mail;

/// <summary>
/// The label actions, built once and used in both places they come from: the menu bar's Label menu and
/// the right-click menu on a selection. Having two copies would mean two lists that the
/// first new label wouldn't appear in, so both hang these items off the same store.
/// </summary>
static class MessageMenus
{
    public static void AddLabelItems(IList<Microsoft.UI.Xaml.Controls.MenuFlyoutItemBase> items, IReadOnlyList<MessageSummary> messages, Func<Microsoft.UI.Xaml.XamlRoot?> root)
    {
        var store = MailLabels.Shared;
        // The followup label is kept out of this list.
        foreach (var label in store.All.Where(l => l.Key != "followup"))
        {
            var key = label.Key;
            // A label shows as ticked only when every message has it; with no messages it is never
            // ticked.
            var applied = messages.Count > 0 && messages.All(m => store.Has(m, key));
            var toggle = new ToggleMenuFlyoutItem {
                Text = label.Name,
                IsChecked = applied,
                Icon = new FontIcon { Glyph = "\uE8EC", Foreground = new SolidColorBrush(label.Color) },
            };
            // The click sets the opposite of the state at build time, so a mixed selection gets
            // the label on all of them.
            toggle.Click += (_, _) => store.Set(messages, key, !applied);
            items.Add(toggle);
        }

        items.Add(new MenuFlyoutSeparator());
        var item = new Microsoft.UI.Xaml.Controls.MenuFlyoutItem { Text = "New Label", Icon = new FontIcon { Glyph = "\uE710" } };
        item.Click += (_, _) => SettingsPages.ShowLabelEditor(root(), null, made =>
        {
            // A newly made label is put on the messages only if there are any; it is created
            // either way.
            if (messages.Count > 0) store.Set(messages, made.Key, true);
        });
        items.Add(item);
    }

    /// <summary>The toolbar's Label button: fills in whenever it opens, so the labels track the selection rather than the moment it was made.</summary>
    public static MenuFlyout LabelsFlyout(Func<IReadOnlyList<MessageSummary>> messages, Func<Microsoft.UI.Xaml.XamlRoot?> root)
    {
        var menu = new MenuFlyout();
        AddLabelItems(menu.Items, messages(), root);
        // The items are rebuilt on every opening, so labels added since and the current selection
        // are reflected; the first build only fills the menu before it is ever opened.
        menu.Opening += (_, _) => { menu.Items.Clear(); AddLabelItems(menu.Items, messages(), root); };
        return menu;
    }

    public static MenuFlyoutSubItem LabelsSubmenu(IReadOnlyList<MessageSummary> messages, Func<Microsoft.UI.Xaml.XamlRoot?> root)
    {
        var sub = new MenuFlyoutSubItem { Text = "Labels", Icon = new FontIcon { Glyph = "\uE8EC" } };
        AddLabelItems(sub.Items, messages, root);
        return sub;
    }
}

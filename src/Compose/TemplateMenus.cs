using System;
using Obdevel.Platform;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml.Controls;
using Windows.UI.Text;

namespace Obdevel.Compose;

/// <summary>The templates menu, shared by compose and everywhere else it turns up.</summary>
internal static class TemplateMenus
{
    /// <summary>
    ///     The same menu as compose's, with <paramref name="use"/> in place of applying to the
    ///     window, so it can be added to any menu. The most recently used ones come first.
    /// </summary>
    public static void Fill(MenuFlyout menu, Action<EmailTemplate> use)
    {
        var store = EmailTemplates.Shared;
        // An empty store gives a single disabled entry, so the menu is never shown blank.
        if (store.All.Count == 0)
        {
            menu.Items.Add(new MenuFlyoutItem { Text = "No templates yet", IsEnabled = false });
            return;
        }

        MenuFlyoutItem Item(EmailTemplate template)
        {
            var item = new MenuFlyoutItem { Text = template.Title };
            item.Click += (_, _) =>
            {
                // Marking it used before applying puts it at the top of Recently Used next time
                // the menu is filled.
                store.MarkUsed(template.Id);
                use(template);
            };
            return item;
        }

        // What's been used recently comes first, and every template goes in an All Templates submenu.
        var recent = store.RecentlyUsed;
        // With recent ones, every template still shows in the submenu, so recently used ones
        // appear twice; without any, all go straight into the menu.
        if (recent.Count > 0)
        {
            menu.Items.Add(new MenuFlyoutItem { Text = "Recently Used", IsEnabled = false });
            foreach (var t in recent) menu.Items.Add(Item(t));
            menu.Items.Add(new MenuFlyoutSeparator());
            var more = new MenuFlyoutSubItem { Text = "All Templates" };
            foreach (var t in store.All) more.Items.Add(Item(t));
            menu.Items.Add(more);
        }
        else
        {
            foreach (var t in store.All) menu.Items.Add(Item(t));
        }
    }
}

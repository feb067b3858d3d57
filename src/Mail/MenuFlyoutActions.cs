using System;
using Microsoft.UI.Xaml.Controls;
using Obdevel.Platform;

namespace Obdevel.Mail;

/// <summary>Menu items that more than one menu offers.</summary>
internal static class MenuFlyoutActions
{
    /// <summary>
    /// The categories a rule can speak of, each handing its raw value to <paramref name="pick"/>,
    /// then one that leaves the category unset.
    /// </summary>
    public static void FillCategories(MenuFlyout menu, Action<string> pick, Action clear)
    {
        foreach (var (raw, title) in RuleCategories.All)
        {
            var item = new MenuFlyoutItem { Text = title };
            item.Click += (_, _) => pick(raw);
            menu.Items.Add(item);
        }
        menu.Items.Add(new MenuFlyoutSeparator());
        var none = new MenuFlyoutItem { Text = "No Category" };
        none.Click += (_, _) => clear();
        menu.Items.Add(none);
    }
}

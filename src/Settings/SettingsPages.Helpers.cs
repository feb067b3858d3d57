using System.Threading.Tasks;
using Obdevel.Mail;
using Obdevel.Onboarding;
using Obdevel.Platform;
using Obdevel.Platform.AI;
using Obdevel.Platform.MCP;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace Obdevel.Settings;

// The small pieces single pages call: buttons, rows and the handlers behind them.
internal static partial class SettingsPages
{
    /// <summary>"It couldn't be installed: the reason."</summary>
    static string Filled(string reason, string lead, string end) => lead + ": " + reason.TrimEnd('.') + end;

    /// <summary>A Copy button that puts `text` on the clipboard and says so for a moment.</summary>
    static PlainButton CopyButton(string text)
    {
        PlainButton? copy = null;
        copy = Button("Copy", () => CopyMCPValue(text, copy!));
        return copy;
    }

    /// <summary>A page with `top` where its header would be.</summary>
    static FrameworkElement PageWithTop(FrameworkElement top, params FrameworkElement[] parts)
    {
        var page = new StackPanel { Spacing = 22, Padding = new Thickness(28, 8, 28, 28), MaxWidth = 680, Children = { top } };
        foreach (var part in parts) page.Children.Add(part);
        return page;
    }

    // The rule dialogs' body, and the colours of their surface and its edge.
    static StackPanel Panel() => new() { Spacing = 12, Padding = new Thickness(20), Width = 520 };
    static Color Surface => Ui.Pick(ColorHelper.FromArgb(255, 32, 32, 34), ColorHelper.FromArgb(255, 250, 250, 250));
    static Color Stroke => Ui.Pick(ColorHelper.FromArgb(255, 60, 60, 62), ColorHelper.FromArgb(255, 218, 218, 220));

    /// <summary>A menu row with its icon drawn from path data.</summary>
    static MenuFlyoutItem IconItem(string text, string icon, Action action)
    {
        var item = new MenuFlyoutItem { Text = text, Icon = new PathIcon { Data = Ui.Geometry(icon) } };
        item.Click += (_, _) => action();
        return item;
    }

    static void OpenFilterHelp() => Ui.Open(new Uri("https://obdevel.email/windows"));

    /// <summary>Checks the classifier's own endpoint by listing its models.</summary>
    static async Task CheckCustomConnection(SettingsWindow window)
    {
        // The "checking" status doubles as the busy flag.
        if (EmailClassifier.CustomBaseUrl is not { } url || classifierCustomStatus == "checking") return;
        classifierCustomStatus = "checking";
        window.Refresh();
        try
        {
            classifierCustomModels = await AIClient.Models(AIProvider.Custom, EmailClassifier.CustomApiKey, url);
            classifierCustomFailed = false;
            classifierCustomStatus = classifierCustomModels.Count == 0 ? "✓ Connected" : $"✓ Connected · {classifierCustomModels.Count} models";
            // A lone model is taken only when none is set.
            if (EmailClassifier.CustomModel.Length == 0 && classifierCustomModels.Count == 1)
                AppSettings.SetString(EmailClassifier.CustomModelKey, classifierCustomModels[0].Id);
        }
        catch (Exception e) { classifierCustomFailed = true; classifierCustomStatus = e.Message; }
        window.Refresh();
    }

    /// <summary>The key is kept only once Welrobex has taken it.</summary>
    static async void SaveWelrobexKey(string key, SettingsWindow window)
    {
        if (key.Length == 0 || welrobexChecking) return;
        welrobexChecking = true;
        welrobexProblem = null;
        window.Refresh();
        try { await Welrobex.Test(key); Welrobex.SetApiKey(key); }
        catch (Exception e) { welrobexProblem = e.Message; }
        finally { welrobexChecking = false; }
        window.Refresh();
    }

    /// <summary>A folder's actions: rename or move, a folder inside, the sidebar, delete.</summary>
    static MenuFlyout BuildFolderMenu(FolderNode node, MailAccount account, SettingsWindow window)
    {
        var id = account.Id;
        var isHidden = node.Mailbox is { } mailbox && FolderVisibility.Shared.IsLeftOut(mailbox, id);
        // A folder hidden because its parent is hidden can't be shown on its own.
        var isHiddenByParent = isHidden && !FolderVisibility.Shared.IsHidden(node.Path, id);
        return new FolderRowActions { node = node, window = window, id = id, isHidden = isHidden, account = account, isHiddenByParent = isHiddenByParent }.Menu();
    }

    /// <summary>Asks before a recording shortcut is dropped; `cancelled` runs when the person keeps it.</summary>
    static void ProceedWhenSafe(SettingsWindow window, Action proceed, Action? cancelled = null)
    {
        if (recordingShortcut is null) { proceed(); return; }
        window.PresentDialog(new ContentDialog
        {
            Title = "Stop recording the shortcut?", Content = "The shortcut you're typing isn't saved yet.",
            PrimaryButtonText = "Stop Recording", CloseButtonText = "Cancel", DefaultButton = ContentDialogButton.Primary,
            RequestedTheme = Look.ElementTheme,
        }, result =>
        {
            if (result != ContentDialogResult.Primary) { cancelled?.Invoke(); return; }
            recordingShortcut = null;
            recordingProblem = null;
            proceed();
        });
    }

    /// <summary>Where a reply opens, in words, under the row that picks it.</summary>
    static string Describe(bool opensWindow) => opensWindow
        ? "Reply and Forward open a window of their own." : "Reply and Forward open under the email, in the reading pane.";

    // ── AI apps (MCP) ──

    /// <summary>One AI app: whether Obdevel is added to it, and how to add it by hand.</summary>
    static FrameworkElement ClientRow(MCPClient client, SettingsWindow window)
    {
        var status = client.Status();
        var detail = status == MCPClientStatus.Added ? client.AfterAdding()
            : status == MCPClientStatus.Elsewhere ? "Added for another copy of Obdevel. Add it again to use this one."
            : client.IsInstalled() ? null : "Not found on this PC.";
        var add = status == MCPClientStatus.Added
            ? RedButton("Remove", () => SetClientAdded(client, false, window))
            : Button("Add", () => SetClientAdded(client, true, window));
        var manual = new HyperlinkButton { Content = ShowsManual.Contains(client) ? "Hide" : "Set Up by Hand", Padding = new Thickness(0), FontSize = 12 };
        manual.Click += (_, _) => ToggleManual(client, window);
        var footer = new StackPanel { Spacing = 6, Children = { manual } };
        if (ShowsManual.Contains(client))
        {
            footer.Children.Add(FooterText(client.ManualInstructions()));
            footer.Children.Add(Snippet(client.ManualSnippet()));
        }
        if (ClientProblems.GetValueOrDefault(client) is { } problem)
            footer.Children.Add(Footnote(problem, true));
        return Row(null, null, client.Title(), detail, add, null, footer);
    }

    /// <summary>The server's address, its token and its port, for apps that connect by address.</summary>
    static FrameworkElement[] OtherApps(MCPService service, SettingsWindow window)
    {
        var port = new TextBox { Text = MCPService.Port.ToString(), Width = 90, FontSize = 13 };
        port.LostFocus += (_, _) => ApplyPort(port, service, window);
        port.KeyDown += (_, e) => { if (e.Key == Windows.System.VirtualKey.Enter) ApplyPort(port, service, window); };
        return
        [
            Row(null, null, "Address", service.Url, CopyButton(service.Url)),
            Row(null, null, "Token", "Sent as the Bearer token in the Authorization header.",
                Inline(CopyButton(service.Token), Button("New Token", () => ConfirmNewToken(window, service)))),
            Row(null, null, "Port", null, port),
        ];
    }

    // ── Subscriptions ──

    /// <summary>Asks the app for a word, and keeps how that went in AppStatus.</summary>
    static async Task TestConnection(AIProvider app, SettingsWindow window)
    {
        AppStatus[app] = "testing";
        window.Refresh();
        try
        {
            await AIClient.Complete(new AIRequest { Provider = app, Model = AISettings.Model(app), Prompt = "Reply with the word OK.", MaxTokens = 16 });
            AppStatus[app] = "working";
        }
        catch (AIException e) when (e.Kind == AIException.Kinds.CommandMissing) { AppStatus[app] = "missing"; }
        catch (Exception e) { AppStatus[app] = "failed:" + e.Message; }
        window.Refresh();
    }

    /// <summary>Tests the app, then uses it when it answers.</summary>
    static async void UseApp(AIProvider app, SettingsWindow window)
    {
        await TestConnection(app, window);
        if (AppStatus.GetValueOrDefault(app) == "working") UseProvider(app, window);
    }

    // ── Swipe and hover ──

    static void ChangeSwipeAction(SettingsWindow window, SwipeSlot slot, SwipeAction action)
    {
        SwipeActions.Set(slot, action);
        window.Refresh();
    }

    /// <summary>A stand-in message row: a picture and two lines, lit while `hovered`.</summary>
    static FrameworkElement PlaceholderRow(bool hovered)
    {
        Border Bar(double width, double opacity) => new() { Width = width, Height = 7, CornerRadius = new CornerRadius(3.5), Background = Ui.Brush(Ui.White(opacity)) };
        var lines = new StackPanel { Spacing = 7, VerticalAlignment = VerticalAlignment.Center, Children = { Bar(120, 0.22), Bar(180, 0.12) } };
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, VerticalAlignment = VerticalAlignment.Center,
            Children = { new Border { Width = 28, Height = 28, CornerRadius = new CornerRadius(14), Background = Ui.Brush(Ui.White(0.16)) }, lines } };
        return new Border { CornerRadius = new CornerRadius(8), Padding = new Thickness(8), Background = Ui.Brush(Ui.White(hovered ? 0.06 : 0.03)), Child = row };
    }

    /// <summary>A hovered row with its buttons, top to bottom as the slots are.</summary>
    static FrameworkElement HoverPreview(SwipeAction[] hover)
    {
        var buttons = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 0, 10, 0) };
        foreach (var action in hover)
            if (action != SwipeAction.None && SwipeActions.Icon(action) is { } icon)
                buttons.Children.Add(ObdevelIcons.View(icon, 13, Ui.Brush(Ui.Secondary)));
        return new Grid { Padding = new Thickness(12, 4, 12, 4), Children = { PlaceholderRow(true), buttons } };
    }
}

using System;

using Obdevel.Onboarding;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

using Windows.UI.Text;

namespace Obdevel.Settings;

/// <summary>
/// A region that draws HTML the way the preview is read: the real thing, not an
/// approximation — the link styled blue by default, the signature's own colors, the images. It is
/// rendered by Edge and scripts go off; a click on a link opens the browser rather than
/// navigating here.
/// </summary>
internal sealed class HtmlPreview : Grid
{
    private readonly WebView2 web = new() { DefaultBackgroundColor = Microsoft.UI.Colors.Transparent };
    private readonly bool onWhite;
    private string? pending; private bool isReady;

    public HtmlPreview(bool onWhite, double height)
    {
        this.onWhite = onWhite; Height = height;

        // WebView2 reads this variable when its environment is created, so it has to be set before
        // EnsureCoreWebView2Async runs in Loaded; the browser data then sits under the app's
        // settings folder.
        Environment.SetEnvironmentVariable("WEBVIEW2_USER_DATA_FOLDER",
            System.IO.Path.Combine(Obdevel.Platform.AppSettings.Folder, "WebView2"));

        Children.Add(web);
        Loaded += async (_, _) =>
        {
            try
            {
                await web.EnsureCoreWebView2Async();
                var core = web.CoreWebView2;
                core.Settings.AreDevToolsEnabled = false; core.Settings.IsScriptEnabled = false;
                core.Settings.AreDefaultContextMenusEnabled = false;
                // Only the page NavigateToString loads (data: or about:) may open here; any other
                // navigation is cancelled and an absolute address goes to the default browser
                // instead.
                core.NavigationStarting += (_, e) =>
                {
                    if (e.Uri.StartsWith("data:", StringComparison.Ordinal)
                        || e.Uri.StartsWith("about:", StringComparison.Ordinal)) return;
                    e.Cancel = true;
                    if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var url))
                        Windows.System.Launcher.LaunchUriAsync(url);
                };
                isReady = true;
                // Show may be called before the control is ready; the last HTML it was given waits
                // in pending and is drawn once here.
                if (pending != null) Show(pending);
            }
            catch (Exception)
            {
                // Without the WebView2 runtime the preview becomes a line of text instead of
                // failing the dialog.
                Children.Clear();
                Children.Add(Ui.Text("The preview needs Microsoft Edge WebView2.", 12, null, Ui.Secondary));
            }
        };
        // Close can throw once the control is already gone; unloading goes ahead regardless.
        Unloaded += (_, _) => { try { web.Close(); } catch (Exception) { } };
    }

    public void Show(string html)
    {
        // Kept even when ready, so the latest HTML is what gets drawn if readiness comes later.
        pending = html;
        if (!isReady) return;
        // The ink is set for the background the preview sits on; a signature's own colors still
        // override it.
        var ink = onWhite ? "#1d1d1f" : "#f5f5f7";
        var page = "<!doctype html><html><head><meta charset=\"utf-8\"><style>"
                 + $"html,body{{margin:0;padding:6px 8px;background:transparent;color:{ink};"
                 + "font:14px 'Segoe UI',-apple-system,Helvetica,Arial,sans-serif}"
                 + "a{color:#0a84ff}</style></head><body>"
                 + Obdevel.Platform.SignatureHtml.Body(html) + "</body></html>";
        try
        {
            // A very large newsletter can run past what the WebView2 message channel accepts in
            // one piece; shown as text rather than drawn it still reads.
            web.NavigateToString(page.Length < 1_900_000 ? page
                : System.Net.WebUtility.HtmlEncode(
                    Obdevel.Platform.SignaturePiece.PlainText(
                        Obdevel.Platform.SignatureHtml.Pieces(html))));
        }
        catch (Exception) { } // a document that will not load is simply not shown
    }
}

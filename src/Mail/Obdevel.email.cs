/*
 * Shows e-mail bodies inside the app with WebView2 and supplies a panel that wraps its children
 * into rows. `MailBodyView` writes the HTML to a fresh file under `Folder`, serves it through a
 * virtual host, and blocks remote requests unless they are allowed. Injected scripts align centred
 * blocks, apply zoom, and post the page height and wheel turns back as JSON. `OnMessage` uses the
 * height to size the control and passes wheel turns to the outer `ScrollViewer`. Flags set by the
 * lifecycle events stop work once the view is unloaded, and allow a single reload if no height
 * arrives.
 */
namespace Obdevel.Mail;

using System;
using System.IO;
using System.Threading.Tasks;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.UI.Text;
using Microsoft.Web.WebView2.Core;
using Obdevel.Onboarding;
using Obdevel.Platform;

/// Lays out children left to right, wrapping at the available width.
internal sealed class WrapPanel : Panel
{
    /// <summary>
    /// Gap placed both between items in a row and between rows.
    /// </summary>
    public double Spacing { get; set; }

    protected override Windows.Foundation.Size MeasureOverride(Windows.Foundation.Size availableSize)
    {
        // `width` tracks the furthest right edge without the trailing gap. With an available width
        // of 100, children 40 wide and spacing 10, the first two fit (x reaches 100, width 90) and
        // the third wraps. The result is 90 wide and two rows high.
        double x = 0, y = 0, rowHeight = 0, width = 0;
        foreach (var child in Children)
        {
            child.Measure(new(availableSize.Width, double.PositiveInfinity));
            var size = child.DesiredSize;
            // The `x > 0` test keeps a child wider than the row alone on its own row, so it never
            // wraps before anything is placed.
            if (x > 0 && x + size.Width > availableSize.Width)
            {
                y += rowHeight + Spacing;
                x = 0;
                rowHeight = 0;
            }
            x += size.Width + Spacing;
            width = Math.Max(width, x - Spacing);
            rowHeight = Math.Max(rowHeight, size.Height);
        }
        // Under unbounded width the panel asks for its content width; otherwise it never asks for
        // more than it was offered.
        return new(double.IsInfinity(availableSize.Width) ? width : Math.Min(width, availableSize.Width),
                   y + rowHeight);
    }

    protected override Windows.Foundation.Size ArrangeOverride(Windows.Foundation.Size finalSize)
    {
        double x = 0, y = 0, rowHeight = 0;
        foreach (var child in Children)
        {
            // Uses the same wrapping rule and the `DesiredSize` from measuring, so both passes
            // must stay in step or children land outside the measured size.
            var size = child.DesiredSize;
            if (x > 0 && x + size.Width > finalSize.Width)
            {
                y += rowHeight + Spacing;
                x = 0;
                rowHeight = 0;
            }
            child.Arrange(new(x, y, size.Width, size.Height));
            x += size.Width + Spacing;
            rowHeight = Math.Max(rowHeight, size.Height);
        }
        return finalSize;
    }
}

/// Shows an e-mail body with WebView2 (Microsoft Edge), rendering it the way the message was sent: its fonts,
/// colours, columns and images. When the reader is set to left alignment, blocks the mail centres itself are
/// pinned to the left edge with inline styles.
///
/// The message is written to a short-lived file opened by navigation, because `NavigateToString` is capped at
/// 2 MB; `AddWebResourceRequestedFilter` then blocks every remote URL unless remote content is allowed. The
/// colour scheme follows the reader's theme, and the page reports its height back, so the view grows with the
/// message instead of scrolling inside itself.
internal sealed class MailBodyView : Grid
{
    /// The virtual host the message pages are served under.
    private const string Host = "obdevel-mail.local";

    private static readonly string Folder = Path.Combine(AppSettings.Folder, "Pages");

    /// <summary>
    /// Runs once before the first instance is built, so the variable is set before any of this
    /// class's WebView2 controls start.
    /// </summary>
    static MailBodyView()
    {
        // One data folder for all of the app's WebView2 instances. The runtime otherwise derives one from the
        // executable's path.
        Environment.SetEnvironmentVariable("WEBVIEW2_USER_DATA_FOLDER",
                                           Path.Combine(AppSettings.Folder, "WebView2"));
    }

    /// <summary>
    /// The starting height is only a placeholder until the page reports its own.
    /// </summary>
    private readonly WebView2 web = new() { Height = 80, DefaultBackgroundColor = Colors.Transparent };
    private readonly ScrollViewer outer;
    private readonly bool allowsRemote;
    private string html;
    private string? file;
    /// <summary>
    /// `isGone` is set on unload and checked after every await. `hasShown` is set by the first
    /// height report, and `hasRetried` allows only one reload.
    /// </summary>
    private bool isGone, hasShown, hasRetried;

    public MailBodyView(string html, bool allowsRemote, ScrollViewer outer)
    {
        this.html = html;
        this.allowsRemote = allowsRemote;
        this.outer = outer;
        Children.Add(web);
        // Load after the pane has laid out: the page reports its height on `load`.
        Loaded += async (_, _) =>
        {
            // `Start` failures end quietly here, including a failed initialisation after the view
            // has already been unloaded.
            try { await Start(); }
            catch (Exception) { /* Ignored. */ }
        };
        Unloaded += (_, _) =>
        {
            isGone = true;
            // Removes the file of the latest navigation and closes the control only if its core
            // was created.
            try { if (file != null) File.Delete(file); } catch (Exception) { /* Left behind. */ }
            if (web.CoreWebView2 != null) try { web.Close(); } catch (Exception) { /* Nothing to do. */ }
        };
    }

    /// Replaces the shown HTML.
    public void SetHtml(string newHtml)
    {
        // Before `Start` has finished, `Navigate` does nothing, but the stored HTML is what
        // `Start` loads.
        html = newHtml;
        Navigate();
    }

    /// Sets up WebView2 and loads the message.
    private async Task Start()
    {
        try { await web.EnsureCoreWebView2Async(); }
        catch (Exception) when (!isGone)
        {
            // No usable runtime found.
            Children.Clear();
            var note = Ui.Text("This email can't be shown: Microsoft Edge WebView2 isn't installed on this PC.",
                               13, color: Ui.Secondary);
            note.TextWrapping = TextWrapping.Wrap;
            Children.Add(note);
            return;
        }

        // The view may have been unloaded while initialisation was awaited.
        if (isGone) { web.Close(); return; }
        var core = web.CoreWebView2;
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.IsZoomControlEnabled = false;
        core.Settings.AreBrowserAcceleratorKeysEnabled = false;
        core.Settings.IsGeneralAutofillEnabled = false;
        core.Settings.IsPasswordAutosaveEnabled = false;
        // prefers-color-scheme of the document itself.
        core.Profile.PreferredColorScheme = Look.SurfaceIsDark(ThemeSurface.Reader)
            ? CoreWebView2PreferredColorScheme.Dark : CoreWebView2PreferredColorScheme.Light;

        // The page files are served from `Folder` under a virtual host.
        Directory.CreateDirectory(Folder);
        core.SetVirtualHostNameToFolderMapping(Host, Folder, CoreWebView2HostResourceAccessKind.Deny);
        // Routes every request through the handler below. Requests to the virtual host and
        // non-network schemes pass untouched; only http, https, ws and wss get a 403 when remote
        // content is off.
        core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
        core.WebResourceRequested += (_, args) =>
        {
            var uri = args.Request.Uri;
            bool local = uri.StartsWith($"https://{Host}/", StringComparison.OrdinalIgnoreCase);
            if (!local && !allowsRemote &&
                (uri.StartsWith("http:", StringComparison.OrdinalIgnoreCase) ||
                 uri.StartsWith("https:", StringComparison.OrdinalIgnoreCase) ||
                 uri.StartsWith("ws:", StringComparison.OrdinalIgnoreCase) ||
                 uri.StartsWith("wss:", StringComparison.OrdinalIgnoreCase)))
                args.Response = core.Environment.CreateWebResourceResponse(null, 403, "Blocked", "");
        };
        // Navigation the reader starts away from the message goes to the browser instead of taking over the pane.
        core.NavigationStarting += (_, args) =>
        {
            // About pages and the message host load normally. Everything else is cancelled, and
            // only links the reader clicked are handed on, so script redirects are dropped.
            if (args.Uri.StartsWith($"https://{Host}/", StringComparison.OrdinalIgnoreCase) ||
                args.Uri.StartsWith("about:", StringComparison.Ordinal)) return;
            args.Cancel = true;
            if (args.IsUserInitiated) OpenLink(args.Uri);
        };
        // New windows are never opened inside the app.
        core.NewWindowRequested += (_, args) => { args.Handled = true; if (args.IsUserInitiated) OpenLink(args.Uri); };
        core.WebMessageReceived += (_, args) => OnMessage(args.WebMessageAsJson);

        // `@zoom` and `@left` are filled in below. `align` goes down at most 15 levels from the
        // body, each time into the widest visible child. It stops at the first level holding
        // blocks with equal side gaps (within 4 px) that are narrower than the page. It pins those
        // blocks left while keeping their own text alignment. It runs again on `load`, because
        // images change the layout.
        const string fit = """
(function () { var zoom = @zoom, left = @left;  function isCentred(el, width) {
    var r = el.getBoundingClientRect();
    var l = r.left, rt = width - r.right;
    return r.width > 0 && r.width < width - 4 && l > 4 && Math.abs(l - rt) <= 4;
  }
  function align() {
    var body = document.body;
    if (!body || !left) return;
    var width = document.documentElement.clientWidth;
    var el = body;
    for (var depth = 0; depth < 15; depth++) {
      var kids = Array.prototype.filter.call(el.children, function (c) {
        return c.offsetWidth > 0 && c.offsetHeight > 0 && !/^(STYLE|META|TITLE|SCRIPT|LINK)$/.test(c.tagName);
      });
      if (!kids.length) return;
      var centred = kids.filter(function (c) { return isCentred(c, width); });
      if (centred.length) {
        centred.forEach(function (c) {
          var inside = getComputedStyle(c).textAlign;
          c.style.setProperty('margin-left', '0', 'important');
          c.style.setProperty('margin-right', 'auto', 'important');
          if ((c.getAttribute('align') || '').toLowerCase() === 'center') c.setAttribute('align', 'left');
          c.style.setProperty('text-align', inside);
        });
        if (centred.some(function (c) { return isCentred(c, width); })) {
          el.style.setProperty('text-align', 'left', 'important');
        }
        return;
      }
      el = kids.reduce(function (a, b) { return b.offsetWidth > a.offsetWidth ? b : a; });
    }
  }
  document.addEventListener('DOMContentLoaded', function () {
    if (zoom !== 1 && document.body) { document.body.style.zoom = zoom; }
    align();
  });
  window.addEventListener('load', align);
})();
""";
        // Formatted with the invariant culture so 1.25 is written with a dot and stays valid
        // script.
        double emailZoom = Look.EmailZoom;
        // The default value of `Look.Alignment` turns left alignment on.
        await core.AddScriptToExecuteOnDocumentCreatedAsync(
            fit.Replace("@zoom", emailZoom.ToString(System.Globalization.CultureInfo.InvariantCulture))
               .Replace("@left", Look.Alignment == default ? "true" : "false"));

        // The page reports its height, and hands wheel turns back to the message pane.
        const string script = """
(function () {
  var last = 0;
  function post() {
    if (!document.body) { return; }
    var z = parseFloat(document.body.style.zoom) || 1;
    // Zoomed (Settings → Font), the body's box is measured in the page's own pixels.
    var h = Math.ceil(z === 1 ? document.body.scrollHeight : document.body.getBoundingClientRect().height);
    if (h > 0 && h !== last) { last = h; window.chrome.webview.postMessage({ h: h }); }
  }
  document.addEventListener('DOMContentLoaded', function () {
    post();
    if (window.ResizeObserver) { new ResizeObserver(post).observe(document.body); }
  });
  window.addEventListener('load', post);
  document.addEventListener('load', post, true);
  window.addEventListener('wheel', function (e) {
    window.chrome.webview.postMessage({ w: e.deltaY * (e.deltaMode === 1 ? 16 : 1) });
    e.preventDefault();
  }, { passive: false });
})();
""";
        // Both scripts are registered before the first navigation so every document gets them.
        // Heights are posted only when positive and changed. Wheel lines are converted at 16 px
        // each, and the page itself never scrolls.
        await core.AddScriptToExecuteOnDocumentCreatedAsync(script);
        Navigate();
    }

    private void Navigate()
    {
        // Nothing happens after unloading or before the core exists.
        if (isGone || web.CoreWebView2 is not { } core) return;
        try
        {
            // One file per navigation: a newer navigation never pulls the file out from under an older one.
            if (file != null) File.Delete(file);
            file = Path.Combine(Folder, Guid.NewGuid().ToString("N") + ".html");
            File.WriteAllText(file, html);
            // The GUID file name makes each navigation's URL unique.
            core.Navigate($"https://{Host}/" + Path.GetFileName(file));
            // A timer starts on every navigation, but `hasRetried` limits reloads to one for the
            // life of the view.
            _ = RetryIfBlank();
        }
        catch (Exception)
        {
            // If the file can't be written, the HTML goes in directly, capped at 1,500,000
            // characters to stay under that API's limit.
            core.NavigateToString(html.Length < 1500000 ? html : "<p>This email is too large to show.</p>");
        }
    }

    /// One shot: if the page hasn't reported its height after five seconds, it is navigated once more.
    private async Task RetryIfBlank()
    {
        await Task.Delay(5000);
        // `hasShown` is never cleared, so after any height report no reload happens.
        if (!hasShown && !hasRetried && !isGone)
        {
            hasRetried = true;
            Navigate();
        }
    }

    /// `{ h }` (its height) and `{ w }` (a wheel turn, handed back to the message pane).
    private void OnMessage(string json)
    {
        try
        {
            using var root = JsonDocument.Parse(json);
            if (root.RootElement.TryGetProperty("h", out var height))
            {
                hasShown = true;
                // Heights below 20 are raised to 20 so the control never collapses.
                web.Height = Math.Max(20, height.GetDouble());
            }
            else if (root.RootElement.TryGetProperty("w", out var turn))
            {
                // Clamped to the pane's range. At offset 100, a turn of -240 lands at 0.
                outer.ChangeView(null, Math.Clamp(outer.VerticalOffset + turn.GetDouble(),
                                                  0, outer.ScrollableHeight), null, disableAnimation: true);
            }
        }
        catch (Exception) { /* Malformed message: skipped. */ }
    }

    /// Opens web, mail and phone links outside the app.
    private static void OpenLink(string link)
    {
        // Only these four schemes open; anything else, such as file: links, is ignored.
        if (Uri.TryCreate(link, UriKind.Absolute, out var uri) &&
            uri.Scheme is "http" or "https" or "mailto" or "tel")
            _ = Windows.System.Launcher.LaunchUriAsync(uri);
    }
}

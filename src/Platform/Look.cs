/*
 * Holds the app's appearance and list preferences in AppSettings and works out the colours the UI
 * draws with. Getters parse the stored strings and fall back to defaults on missing or unknown
 * values; setters write the value back and raise Changed so listeners can redraw. Whether
 * something is dark comes from ForcesDark, the stored theme and the Windows foreground colour, and
 * a per-thread stack of schemes lets a caller build part of the UI in a fixed scheme. Start should
 * run first on the UI thread: it captures that thread's dispatcher and subscribes to system colour
 * changes, which clear the cached system accent and dark flag. Surface overrides, text sizes and
 * the font are read once and then kept in static fields that only this class's own setters (and
 * ResetAll, for overrides) replace.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI.ViewManagement;

namespace Obdevel.Platform;

/// <summary>
/// Extension methods (Title, Detail, Swatch, Duration, FamilyName) sit beside the settings they
/// describe, so each enum's stored form, label and effect stay in one place.
/// </summary>
static class Look
{
    /// <summary>
    /// The system accent pair, dark variant first and light variant second; null until first read
    /// and cleared again when Windows reports a colour change.
    /// </summary>
    static (Windows.UI.Color, Windows.UI.Color)? systemAccent;
    /// <summary>
    /// Backing field for ForcesDark; while true, IsDark is true whatever the stored theme says.
    /// </summary>
    static bool forcesDark;
    /// <summary>
    /// Created by Start and kept so that its ColorValuesChanged subscription stays alive; while it
    /// is null, readers create a temporary UISettings instead.
    /// </summary>
    static UISettings? uiSettings;
    /// <summary>
    /// Cached answer of WindowsIsDark; reset to null on system colour changes so the next read asks
    /// Windows again.
    /// </summary>
    static bool? windowsIsDark;
    /// <summary>
    /// Dispatcher of the thread that called Start, used to move the colour-change callback back
    /// onto that thread.
    /// </summary>
    static DispatcherQueue? uiQueue;

    /// <summary>
    /// Raised after every setter here, with a null sender; subscribers re-read whatever they
    /// display.
    /// </summary>
    public static event EventHandler? Changed;
    public static void Notify() => Changed?.Invoke(null, EventArgs.Empty);

    /// <summary>
    /// Parses a stored name case-insensitively and also requires IsDefined, so a numeric string
    /// such as "42" that names no member falls back, as do a missing key and an unknown name.
    /// </summary>
    static T Enum<T>(string key, T fallback) where T : struct, System.Enum =>
        System.Enum.TryParse<T>(AppSettings.GetString(key), true, out var value) && System.Enum.IsDefined(value) ? value : fallback;

    static void SetEnum<T>(string key, T value) where T : struct, System.Enum
    {
        // Stores the lowercase member name (AppAccent.Blue becomes "blue"), which Enum<T> reads
        // back because it parses case-insensitively.
        AppSettings.SetString(key, value.ToString().ToLowerInvariant());
        Notify();
    }

    /// <summary>What the window follows.</summary>
    public static ColorTheme Theme
    {
        // Unlike Enum<T>, this maps by hand: "white" is also accepted as Light, and a missing or
        // unknown value, including "dark", gives Dark.
        get => AppSettings.GetString("colorTheme") switch
        {
            "white" or "light" => ColorTheme.Light,
            "auto" => ColorTheme.Auto,
            _ => ColorTheme.Dark,
        };
        // Writes "light", "auto" or "dark", each of which the getter above reads back to the same
        // member.
        set => SetEnum("colorTheme", value);
    }

    /// <summary>
    /// Any value that is not Auto or Light is titled "Dark", matching how the getter treats unknown
    /// values.
    /// </summary>
    public static string Title(this ColorTheme theme) => theme switch
    {
        ColorTheme.Auto => "Auto",
        ColorTheme.Light => "Light",
        _ => "Dark",
    };

    /// <summary>The drawing's accent.</summary>
    public static AppAccent Accent
    {
        // Multicolour is the default when nothing is stored or the stored name is unknown.
        get => Enum("appAccent", AppAccent.Multicolour);
        set
        {
            SetEnum("appAccent", value);
            // Called after SetEnum has already raised Changed, so the icon is applied once the new
            // accent is stored.
            AppIcon.Apply();
        }
    }

    /// <summary>The colour Custom uses; a teal until the user picks one.</summary>
    public static Windows.UI.Color CustomAccent
    {
        // Falls back to opaque (64, 200, 224) when nothing is stored or the text is not six hex
        // digits.
        get => ParseHex(AppSettings.GetString("customAccentColor")) ?? Windows.UI.Color.FromArgb(255, 64, 200, 224);
        set
        {
            // Hex drops the alpha channel, so a translucent pick is read back as opaque.
            AppSettings.SetString("customAccentColor", Hex(value));
            // Writes the setting directly rather than through the Accent setter, so choosing a
            // colour switches to Custom with one Changed event instead of two.
            if (Accent != AppAccent.Custom) AppSettings.SetString("appAccent", "custom");
            Notify();
            AppIcon.Apply();
        }
    }

    /// <summary>
    /// Every accent except Multicolour uses its member name as the title.
    /// </summary>
    public static string Title(this AppAccent accent) => accent == AppAccent.Multicolour
        ? "Multicolour" : accent.ToString();

    /// <summary>The swatch the chip previews; none for Multicolour.</summary>
    public static Windows.UI.Color? Swatch(this AppAccent accent) => accent switch
    {
        AppAccent.Blue => Rgb(0.0, 0.48, 1.0),
        AppAccent.Purple => Rgb(0.65, 0.31, 0.66),
        AppAccent.Pink => Rgb(0.97, 0.31, 0.62),
        AppAccent.Red => Rgb(1.0, 0.32, 0.34),
        AppAccent.Orange => Rgb(0.97, 0.51, 0.11),
        AppAccent.Yellow => Rgb(1.0, 0.78, 0.0),
        AppAccent.Green => Rgb(0.38, 0.73, 0.27),
        AppAccent.Graphite => Rgb(0.55, 0.55, 0.55),
        AppAccent.Custom => CustomAccent,
        _ => null,
    };

    /// <summary>
    /// The Windows accent, used as the accent colour when the choice is Multicolour.
    /// </summary>
    public static Windows.UI.Color SystemAccent
    {
        get
        {
            // The pair is read once and reused until the colour-change handler in Start clears it.
            if (systemAccent is not { } pair)
            {
                try
                {
                    // Without Start having run, a throwaway UISettings is created just for this
                    // read.
                    var settings = uiSettings ?? new UISettings();
                    pair = (settings.GetColorValue(UIColorType.AccentDark1), settings.GetColorValue(UIColorType.AccentLight1));
                }
                catch (Exception)
                {
                    // When Windows cannot be asked, a fixed blue pair stands in so callers always
                    // get a colour.
                    pair = (Windows.UI.Color.FromArgb(255, 0, 122, 255), Windows.UI.Color.FromArgb(255, 10, 132, 255));
                }
                systemAccent = pair;
            }
            // Chosen by Dark rather than IsDark, so an open Scheme scope decides between the
            // lighter and darker variant: the light one over dark backgrounds.
            return Dark ? pair.Item2 : pair.Item1;
        }
    }

    /// <summary>
    /// Multicolour has no swatch, so it resolves to the system accent; Custom resolves to
    /// CustomAccent.
    /// </summary>
    public static Windows.UI.Color AccentColor => Swatch(Accent) ?? SystemAccent;

    /// <summary>Null when the drawing outlines its button instead of filling it.</summary>
    public static Windows.UI.Color? ButtonFill => Accent == AppAccent.Multicolour ? null : AccentColor;
    /// <summary>
    /// Multicolour falls back to white in a dark scheme and black in a light one, so the main
    /// button still contrasts with the surface.
    /// </summary>
    public static Windows.UI.Color MainButtonFill { get { var fill = ButtonFill; return fill ?? (Dark ? Colors.White : Colors.Black); } }
    /// <summary>
    /// Same colour as MainButtonFill with its alpha replaced: 0.5 gives 127.5, which Math.Round
    /// takes to the even 128.
    /// </summary>
    public static Windows.UI.Color MainButtonFillAt(double opacity)
    {
        var fill = MainButtonFill;
        return Windows.UI.Color.FromArgb((byte)Math.Round(opacity * 255), fill.R, fill.G, fill.B);
    }

    /// <summary>What its glyphs need for contrast.</summary>
    public static Windows.UI.Color MainButtonInk
    {
        get
        {
            // Mirrors MainButtonFill: with no accent fill the button is white on dark or black on
            // light, so the ink is the opposite.
            var fill = ButtonFill;
            if (fill is not { } colour) return Dark ? Colors.Black : Colors.White;
            // Graphite (140, 140, 140) has a luminance near 0.26, above IsLight's 0.18 limit, so
            // it gets black glyphs.
            return IsLight(colour) ? Colors.Black : Colors.White;
        }
    }

    /// <summary>The fixed colours, shared by the app icon and the in-app logo wash.</summary>
    public static (Windows.UI.Color Start, Windows.UI.Color End) LogoGradient(AppAccent accent) => accent switch
    {
        AppAccent.Blue => (Hex(0x4F8DF7), Hex(0x1D3C9A)),
        AppAccent.Purple => (Hex(0xC86CF5), Hex(0x7A2BD0)),
        AppAccent.Pink => (Hex(0xFF7AB6), Hex(0xD6336C)),
        AppAccent.Red => (Hex(0xFF6B6B), Hex(0xD12F45)),
        AppAccent.Orange => (Hex(0xFFB347), Hex(0xF2622E)),
        AppAccent.Yellow => (Hex(0xFFD54A), Hex(0xF0A202)),
        AppAccent.Green => (Hex(0x5FD07A), Hex(0x1E8F4E)),
        AppAccent.Graphite => (Hex(0x4A4B57), Hex(0x17171D)),
        AppAccent.Custom => (Mix(CustomAccent, Colors.White, 0.25), Mix(CustomAccent, Colors.Black, 0.4)),
        _ => (Rgb(0.36, 0.45, 0.89), Rgb(0.20, 0.27, 0.66)),
    };

    /// <summary>
    /// Anything not listed, in practice Assistant, gets the last label; Detail below follows the
    /// same pattern.
    /// </summary>
    public static string Title(this ThemeSurface surface) => surface switch
    {
        ThemeSurface.Frame => "Window frame",
        ThemeSurface.Sidebar => "Sidebar",
        ThemeSurface.List => "Message list",
        ThemeSurface.Reader => "Reader",
        _ => "Assistant",
    };

    public static string Detail(this ThemeSurface surface) => surface switch
    {
        ThemeSurface.Frame => "The top bar and the account rail.",
        ThemeSurface.Sidebar => "Mailboxes and labels.",
        ThemeSurface.List => "Behind the messages.",
        ThemeSurface.Reader => "Around the open email.",
        _ => "The Ask AI column in Wide List.",
    };

    /// <summary>What a surface looks like with no colour of its own.</summary>
    public static Windows.UI.Color ThemeColor(ThemeSurface surface) => ThemeColor(surface, IsDark);
    /// <summary>
    /// Dark greys step from the darkest frame up to the list and reader: Gray(0.04) rounds to 10
    /// and Gray(0.1) to 26 per channel.
    /// </summary>
    public static Windows.UI.Color ThemeColor(ThemeSurface surface, bool dark) => dark
        ? surface switch
        {
            ThemeSurface.Frame => Gray(0.04),
            ThemeSurface.Sidebar => Gray(0.065),
            ThemeSurface.List or ThemeSurface.Reader => Gray(0.1),
            _ => Gray(0.085),
        }
        : surface switch
        {
            ThemeSurface.Frame => Gray(0.955),
            ThemeSurface.Sidebar => Gray(0.985),
            ThemeSurface.List or ThemeSurface.Reader => Colors.White,
            _ => Gray(0.985),
        };

    /// <summary>The wide list's sidebar, which carries its own colour when it has one.</summary>
    public static Windows.UI.Color WideSidebar =>
        Overrides.TryGetValue(ThemeSurface.Sidebar, out var own) ? own : IsDark ? Gray(0.07) : Gray(0.98);

    /// <summary>A small switch's track, on and off, as Settings' own switch draws it.</summary>
    public static Windows.UI.Color OnTrack => AccentColor;
    /// <summary>
    /// Always white, at alpha 36 (0.14 × 255 = 35.7) in a dark scheme and 56 (0.22 × 255 = 56.1)
    /// otherwise.
    /// </summary>
    public static Windows.UI.Color OffTrack => Windows.UI.Color.FromArgb((byte)Math.Round(255 * (Dark ? 0.14 : 0.22)), 255, 255, 255);

    /// <summary>The tooltips; white in light mode, not the window's grey.</summary>
    public static Windows.UI.Color Tooltip => IsDark ? Gray(0.14) : Colors.White;

    /// <summary>Whether a surface reads as dark right now.</summary>
    public static bool SurfaceIsDark(ThemeSurface surface) =>
        Overrides.TryGetValue(surface, out var own) ? !IsLight(own) : IsDark;

    /// <summary>Build one surface's own controls, whatever the window does.</summary>
    public static IDisposable On(ThemeSurface surface) => Scheme(SurfaceIsDark(surface));

    /// <summary>
    /// Lazily filled surface-to-colour map; null until Overrides is first read, and replaced with
    /// an empty map by ResetAll.
    /// </summary>
    static Dictionary<ThemeSurface, Windows.UI.Color>? overrides;
    /// <summary>
    /// Every read and write of overrides goes through this property, so the stored text is parsed
    /// at most once.
    /// </summary>
    static Dictionary<ThemeSurface, Windows.UI.Color> Overrides
    {
        get
        {
            if (overrides is not null) return overrides;
            overrides = new();
            // The stored form is entries such as "sidebar=#1E1E1E" joined by ';'; a missing
            // setting gives an empty map.
            foreach (var item in (AppSettings.GetString("themeSurfaceColors") ?? "")
                .Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                // Entries that are not exactly name=value, name an unknown surface or carry a
                // colour ParseHex rejects are skipped, and a repeated surface keeps its last
                // colour.
                var pair = item.Split('=');
                if (pair.Length == 2 && System.Enum.TryParse<ThemeSurface>(pair[0], true, out var surface)
                    && ParseHex(pair[1]) is { } colour) overrides[surface] = colour;
            }
            return overrides;
        }
    }

    /// <summary>Whether a surface carries its own colour.</summary>
    public static bool HasOwnColor(ThemeSurface surface) => Overrides.ContainsKey(surface);

    /// <summary>What a surface paints with: its own colour, or the theme's.</summary>
    public static Windows.UI.Color SurfaceColor(ThemeSurface surface) =>
        Overrides.TryGetValue(surface, out var own) ? own : ThemeColor(surface);

    /// <summary>Give a surface its own colour, or none.</summary>
    public static void SetSurfaceColor(ThemeSurface surface, Windows.UI.Color? color)
    {
        // Alpha is forced to 255 so the stored "#RRGGBB" form and the cached value agree.
        if (color is { } chosen) Overrides[surface] = Windows.UI.Color.FromArgb(255, chosen.R, chosen.G, chosen.B);
        else Overrides.Remove(surface);
        // The whole map is written each time; when the last override is removed the setting is
        // cleared instead of storing an empty string.
        AppSettings.SetString("themeSurfaceColors", Overrides.Count == 0 ? null
            : string.Join(";", Overrides.Select(o => o.Key.ToString().ToLowerInvariant() + "=" + Hex(o.Value))));
        Notify();
    }

    /// <summary>Each surface's colour, its own value when it has one.</summary>
    public static Windows.UI.Color Frame => SurfaceColor(ThemeSurface.Frame);
    /// <summary>
    /// Each of these properties is SurfaceColor for one fixed surface.
    /// </summary>
    public static Windows.UI.Color Sidebar => SurfaceColor(ThemeSurface.Sidebar);
    public static Windows.UI.Color List => SurfaceColor(ThemeSurface.List);
    public static Windows.UI.Color Reader => SurfaceColor(ThemeSurface.Reader);
    public static Windows.UI.Color Assistant => SurfaceColor(ThemeSurface.Assistant);

    /// <summary>The hairlines: white 8% over dark, black 10% over light.</summary>
    public static Windows.UI.Color Separator => IsDark
        ? Windows.UI.Color.FromArgb(20, 255, 255, 255)
        : Windows.UI.Color.FromArgb(26, 0, 0, 0);

    /// <summary>The reader's own outline: white 8% or black 8%.</summary>
    public static Windows.UI.Color ContentEdge => IsDark
        ? Windows.UI.Color.FromArgb(20, 255, 255, 255)
        : Windows.UI.Color.FromArgb(20, 0, 0, 0);

    /// <summary>Back to the app's own colours and accent.</summary>
    public static void ResetAll()
    {
        // Replacing the cache directly means the next read of Overrides does not parse the setting
        // again.
        overrides = new();
        AppSettings.SetString("themeSurfaceColors", null);
        AppSettings.SetString("customAccentColor", null);
        // Settings are written directly rather than through the setters, so the whole reset raises
        // Changed once.
        AppSettings.SetString("appAccent", "multicolour");
        // A key this class never reads; it is set alongside the others.
        AppSettings.SetString("appTheme", "system");
        AppSettings.SetString("colorTheme", "dark");
        Notify();
        // Applied last, after the multicolour accent is stored.
        AppIcon.Apply();
    }

    /// <summary>Render a scene in one known scheme, whatever the window is on.</summary>
    public static bool ForcesDark
    {
        get => forcesDark;
        set
        {
            // Setting the same value again raises no event.
            if (forcesDark == value) return;
            forcesDark = value;
            Notify();
        }
    }

    public static void Start()
    {
        // Captured before the early return, so the first call on any thread with a dispatcher
        // queue sets it even if UISettings already exists.
        uiQueue ??= DispatcherQueue.GetForCurrentThread();
        // Later calls do not subscribe a second handler.
        if (uiSettings is not null) return;
        try
        {
            uiSettings = new UISettings();
            // The event handler runs through uiQueue, so the caches are cleared and Changed raised
            // on the thread that called Start; if uiQueue is null the callback does nothing.
            uiSettings.ColorValuesChanged += (_, _) => uiQueue?.TryEnqueue(() =>
            {
                // Clearing both caches makes WindowsIsDark and SystemAccent ask Windows again on
                // their next read.
                windowsIsDark = null;
                systemAccent = null;
                Notify();
                AppIcon.Apply();
            });
        }
        catch (Exception) { }
    }

    public static bool WindowsIsDark
    {
        get
        {
            // Cached until the colour-change handler in Start clears it.
            if (windowsIsDark is { } cached) return cached;
            try
            {
                var foreground = (uiSettings ?? new UISettings()).GetColorValue(UIColorType.Foreground);
                // A light foreground means Windows draws on dark: white text sums to 765 and reads
                // as dark, black text sums to 0 and reads as light.
                windowsIsDark = foreground.R + foreground.G + foreground.B > 384;
            }
            catch (Exception) { windowsIsDark = true; }
            return windowsIsDark.Value;
        }
    }

    /// <summary>
    /// ForcesDark wins first; otherwise Light and Auto decide, and any other theme is dark.
    /// </summary>
    public static bool IsDark => ForcesDark || Theme switch
    {
        ColorTheme.Light => false,
        ColorTheme.Auto => WindowsIsDark,
        _ => true,
    };

    /// <summary>
    /// The scheme asked for right now: the innermost open scheme, or the app's own.
    /// </summary>
    public static bool Dark => schemes is { Count: > 0 } s ? s[^1] : IsDark;

    /// <summary>
    /// A stack of open schemes, one per thread, since [ThreadStatic] gives each thread its own
    /// list; the top entry is the innermost scope.
    /// </summary>
    [ThreadStatic] static List<bool>? schemes;

    /// <summary>
    /// Pushes a scheme that lasts until the returned scope is disposed; nested scopes must be
    /// disposed innermost first, on the same thread, because disposal pops whatever is on top.
    /// </summary>
    public static IDisposable Scheme(bool? dark)
    {
        // A null request pushes nothing and returns a shared no-op, so callers can always wrap
        // their work in a using.
        if (dark is not { } value) return EmptyScope.Instance;
        (schemes ??= []).Add(value);
        return new SchemeScope();
    }

    /// <summary>The one a control building its own colours should match, when there is one.</summary>
    public static bool? CurrentScheme => schemes is { Count: > 0 } s ? s[^1] : null;

    /// <summary>Every control is told, not the window: Auto changes take effect at once.</summary>
    public static ElementTheme ElementTheme => Dark ? ElementTheme.Dark : ElementTheme.Light;

    /// <summary>Changes with every choice that renders differently, so cached pictures never stale.</summary>
    public static string SchemeKey => (IsDark ? "d" : "l")
        + string.Concat(System.Enum.GetValues<ThemeSurface>().Select(s => SurfaceIsDark(s) ? "d" : "l"));

    /// <summary>The message area, one value instead of three flags.</summary>
    public static MailLayoutStyle Layout
    {
        get => Enum("mailLayoutStyle", MailLayoutStyle.Panels);
        set => SetEnum("mailLayoutStyle", value);
    }

    /// <summary>
    /// Every layout is available.
    /// </summary>
    public static bool IsAvailable(this MailLayoutStyle style) => true;

    /// <summary>Wide List's assistant column, shown or hidden.</summary>
    public const string WideShowsAssistantKey = "wideShowsAssistant";

    /// <summary>
    /// Shown unless the user turned it off; the key is the public constant above.
    /// </summary>
    public static bool WideShowsAssistant
    {
        get => AppSettings.GetBool(WideShowsAssistantKey, true);
        set
        {
            AppSettings.Set(WideShowsAssistantKey, value);
            Notify();
        }
    }

    /// <summary>Spark: turns on the Ask AI suggestion beside grouped messages.</summary>
    public static bool SparkShowsAI
    {
        get => AppSettings.GetBool("sparkShowsAI", false);
        set
        {
            AppSettings.Set("sparkShowsAI", value);
            Notify();
        }
    }

    public static string Title(this MailLayoutStyle style) => style switch
    {
        MailLayoutStyle.Panels => "Panels",
        MailLayoutStyle.Wide => "Wide List",
        MailLayoutStyle.Spark => "Spark",
        _ => "Minimal",
    };

    public static string Detail(this MailLayoutStyle style) => style switch
    {
        MailLayoutStyle.Panels => "Message list and reader side by side.",
        MailLayoutStyle.Wide => "A wide message list with the assistant beside it.",
        MailLayoutStyle.Spark => "The sidebar, then one wide list grouped by day, like Spark.",
        _ => "Wide List, with a calm Home for All Inboxes: your mail sorted into groups for you.",
    };

    public static ListDensity Density
    {
        get => Enum("listDensity", ListDensity.Standard);
        set => SetEnum("listDensity", value);
    }

    public static string Title(this ListDensity density) => density.ToString();

    public static string Summary(this ListDensity density) => density switch
    {
        ListDensity.Compact => "More messages on screen, less space between them.",
        ListDensity.Standard => "A balance of space and messages on screen.",
        _ => "Extra space around each message.",
    };

    public static bool ShowsRail
    {
        get => AppSettings.GetBool("showsAccountRail", true);
        set
        {
            AppSettings.Set("showsAccountRail", value);
            Notify();
        }
    }

    /// <summary>
    /// Builds a new set on every read from comma-separated GUIDs, dropping any that fail to parse,
    /// so changing the returned set stores nothing; use SetRailHidden.
    /// </summary>
    public static HashSet<Guid> RailHiddenAccounts =>
        (AppSettings.GetString("railHiddenAccounts") ?? "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(s => Guid.TryParse(s, out var id) ? id : Guid.Empty)
            .Where(id => id != Guid.Empty)
            .ToHashSet();

    public static void SetRailHidden(Guid account, bool hidden)
    {
        // Read, change and write back the whole list; a hidden set emptied this way clears the
        // setting.
        var hidden1 = RailHiddenAccounts;
        if (hidden) hidden1.Add(account); else hidden1.Remove(account);
        AppSettings.SetString("railHiddenAccounts",
            hidden1.Count == 0 ? null : string.Join(",", hidden1));
        // Raised even when the account was already in the requested state.
        Notify();
    }

    public static bool RailShowsBadges
    {
        get => AppSettings.GetBool("railShowsBadges", true);
        set { AppSettings.Set("railShowsBadges", value); Notify(); }
    }

    public static bool RailShowsAddAccount
    {
        get => AppSettings.GetBool("railShowsAddAccount", true);
        set { AppSettings.Set("railShowsAddAccount", value); Notify(); }
    }

    public static bool RailShowsVersion
    {
        get => AppSettings.GetBool("railShowsVersion", true);
        set { AppSettings.Set("railShowsVersion", value); Notify(); }
    }

    /// <summary>Every rail choice back to shown.</summary>
    public static void ResetRail()
    {
        // Clearing the key shows every account again, because the getter then yields an empty set.
        AppSettings.SetString("railHiddenAccounts", null);
        AppSettings.Set("railShowsBadges", true);
        AppSettings.Set("railShowsAddAccount", true);
        AppSettings.Set("railShowsVersion", true);
        Notify();
    }

    public static MessagePreview Preview
    {
        // Stored as a number: any value that rounds above zero (1, 2 or 3) reads as OneLine, and 0
        // or 0.4 reads as None.
        get => (int)Math.Round(AppSettings.GetDouble("messagePreviewLines", 1)) > 0
            ? MessagePreview.OneLine : MessagePreview.None;
        set
        {
            // Writes the member's integer value, which the getter then compares with zero.
            AppSettings.Set("messagePreviewLines", (int)value);
            Notify();
        }
    }

    public static bool ShowsSenderIcons
    {
        get => AppSettings.GetBool("showsSenderIconsInList", true);
        set { AppSettings.Set("showsSenderIconsInList", value); Notify(); }
    }

    public static bool ShowsSenderImages
    {
        get => AppSettings.GetBool("showsSenderImages", true);
        set
        {
            AppSettings.Set("showsSenderImages", value);
            Notify();
        }
    }

    public static ReaderAlignment Alignment
    {
        // Only the exact text "left" gives Left; missing or anything else is Center.
        get => AppSettings.GetString("readerBodyAlignment") == "left" ? ReaderAlignment.Left : ReaderAlignment.Center;
        set
        {
            AppSettings.SetString("readerBodyAlignment", value == ReaderAlignment.Left ? "left" : "center");
            Notify();
        }
    }

    public static string Title(this ReaderAlignment alignment) => alignment == ReaderAlignment.Left ? "Left" : "Centred";

    public static MarkReadDelay ReadDelay
    {
        // Missing or unknown text falls back to OneSecond.
        get => AppSettings.GetString("markReadDelay") switch
        {
            "immediately" => MarkReadDelay.Immediately,
            "3_seconds" => MarkReadDelay.ThreeSeconds,
            "5_seconds" => MarkReadDelay.FiveSeconds,
            "10_seconds" => MarkReadDelay.TenSeconds,
            "never" => MarkReadDelay.Never,
            _ => MarkReadDelay.OneSecond,
        };
        set
        {
            // OneSecond is written as "1_second", which the getter reaches through its fallback
            // case.
            AppSettings.SetString("markReadDelay", value switch
            {
                MarkReadDelay.Immediately => "immediately",
                MarkReadDelay.ThreeSeconds => "3_seconds",
                MarkReadDelay.FiveSeconds => "5_seconds",
                MarkReadDelay.TenSeconds => "10_seconds",
                MarkReadDelay.Never => "never",
                _ => "1_second",
            });
            Notify();
        }
    }

    /// <summary>
    /// Never gives null, meaning no delay applies and the message is not marked read on its own.
    /// </summary>
    public static TimeSpan? Duration(this MarkReadDelay delay) => delay switch
    {
        MarkReadDelay.Immediately => TimeSpan.Zero,
        MarkReadDelay.OneSecond => TimeSpan.FromSeconds(1),
        MarkReadDelay.ThreeSeconds => TimeSpan.FromSeconds(3),
        MarkReadDelay.FiveSeconds => TimeSpan.FromSeconds(5),
        MarkReadDelay.TenSeconds => TimeSpan.FromSeconds(10),
        _ => null,
    };

    public static string Title(this MarkReadDelay delay) => delay switch
    {
        MarkReadDelay.Immediately => "Immediately",
        MarkReadDelay.OneSecond => "After 1 second",
        MarkReadDelay.ThreeSeconds => "After 3 seconds",
        MarkReadDelay.FiveSeconds => "After 5 seconds",
        MarkReadDelay.TenSeconds => "After 10 seconds",
        _ => "Never",
    };

    /// <summary>Off puts one thread behind every row, always open.</summary>
    public static bool GroupsConversations
    {
        // Grouping is on unless the user turned it off.
        get => AppSettings.GetBool("list.groupsConversations", true);
        set
        {
            AppSettings.Set("list.groupsConversations", value);
            Notify();
        }
    }

    public static bool NewestFirst
    {
        get => AppSettings.GetBool("readerNewestFirst", false);
        set
        {
            AppSettings.Set("readerNewestFirst", value);
            Notify();
        }
    }

    /// <summary>Smaller than 80% or larger than 160% is more unusable than unusual.</summary>
    public const double MinimumSize = 0.8;
    /// <summary>
    /// TextScale and Zoom are clamped to 0.8–1.6, EmailScale to 0.8–2.0.
    /// </summary>
    public const double MaximumSize = 1.6;
    /// <summary>Emails open at twice the size of the app.</summary>
    public const double MaximumEmailSize = 2.0;
    /// <summary>
    /// Not read in this class.
    /// </summary>
    public const double SizeStep = 0.05;

    /// <summary>
    /// Cached after the first read; AppSettings is not consulted again until the setter replaces
    /// it.
    /// </summary>
    static double? textScale;
    public static double TextScale
    {
        // A stored value outside the range is clamped on read, so 3 reads as 1.6 and 0.5 as 0.8.
        get => textScale ??= Clamped(AppSettings.GetDouble("textSize", 1), MaximumSize);
        set
        {
            // The clamped, two-decimal value is what gets stored, not the raw input.
            textScale = Clamped(value, MaximumSize);
            AppSettings.Set("textSize", textScale.Value);
            Notify();
        }
    }

    static double? zoom;
    public static double Zoom
    {
        // Same caching and clamping as TextScale, against the same 1.6 maximum.
        get => zoom ??= Clamped(AppSettings.GetDouble("interfaceZoom", 1), MaximumSize);
        set
        {
            zoom = Clamped(value, MaximumSize);
            AppSettings.Set("interfaceZoom", zoom.Value);
            Notify();
        }
    }

    static double? emailScale;
    public static double EmailScale
    {
        // Clamped to 2.0 rather than 1.6.
        get => emailScale ??= Clamped(AppSettings.GetDouble("emailTextSize", 1), MaximumEmailSize);
        set
        {
            emailScale = Clamped(value, MaximumEmailSize);
            AppSettings.Set("emailTextSize", emailScale.Value);
            Notify();
        }
    }

    /// <summary>The point size an email is opened at: both sizes multiplied.</summary>
    public static double EmailZoom => EmailScale * TextScale;

    /// <summary>
    /// Limits the value to [MinimumSize, maximum] and rounds to hundredths: 1.234 becomes 1.23, 1.7
    /// against a 1.6 maximum becomes 1.6.
    /// </summary>
    static double Clamped(double value, double maximum) =>
        Math.Round(Math.Min(Math.Max(value, MinimumSize), maximum) * 100) / 100;

    /// <summary>
    /// 1.25 gives "125%"; the number is formatted with the user's current culture.
    /// </summary>
    public static string Percent(double value) => (value * 100).ToString("0",
        System.Globalization.CultureInfo.CurrentCulture) + "%";

    static AppFontChoice? font;
    public static AppFontChoice Font
    {
        // Cached after the first read; "gillSans" is matched in camel case, so other spellings
        // fall back to System.
        get => font ??= AppSettings.GetString("appFont") switch
        {
            "rounded" => AppFontChoice.Rounded,
            "serif" => AppFontChoice.Serif,
            "monospaced" => AppFontChoice.Monospaced,
            "avenir" => AppFontChoice.Avenir,
            "helvetica" => AppFontChoice.Helvetica,
            "gillSans" => AppFontChoice.GillSans,
            "georgia" => AppFontChoice.Georgia,
            _ => AppFontChoice.System,
        };
        set
        {
            font = value;
            // GillSans is written as "gillSans" because lowercasing would give "gillsans", which
            // the getter does not recognise.
            AppSettings.SetString("appFont", value == AppFontChoice.GillSans ? "gillSans" : value.ToString().ToLowerInvariant());
            // Empties the FontFamily cache that Family fills.
            families.Clear();
            Notify();
        }
    }

    public static string Title(this AppFontChoice choice) => choice switch
    {
        AppFontChoice.System => "System",
        AppFontChoice.Rounded => "Rounded",
        AppFontChoice.Serif => "Serif",
        AppFontChoice.Monospaced => "Monospaced",
        AppFontChoice.Avenir => "Avenir Next",
        AppFontChoice.Helvetica => "Helvetica Neue",
        AppFontChoice.GillSans => "Gill Sans",
        _ => "Georgia",
    };

    /// <summary>The family list for a choice, Windows fonts after the macOS names; none for System.</summary>
    public static string? FamilyName(this AppFontChoice choice) => choice switch
    {
        AppFontChoice.Rounded => "SF Pro Rounded, Arial Rounded MT Bold, Segoe UI Variable Display, Segoe UI",
        AppFontChoice.Serif => "Cambria, Georgia, Times New Roman",
        AppFontChoice.Monospaced => "Cascadia Mono, Consolas, Courier New",
        AppFontChoice.Avenir => "Avenir Next, Avenir Next LT Pro, Century Gothic, Segoe UI",
        AppFontChoice.Helvetica => "Helvetica Neue, Helvetica, Arial",
        AppFontChoice.GillSans => "Gill Sans, Gill Sans MT, Segoe UI",
        AppFontChoice.Georgia => "Georgia",
        _ => null,
    };

    /// <summary>
    /// One FontFamily per choice, created on first request and kept until Font is set again.
    /// </summary>
    static readonly Dictionary<AppFontChoice, FontFamily> families = new();
    public static FontFamily? Family(AppFontChoice choice)
    {
        // System has no family name, so callers get null and keep the default font.
        if (choice.FamilyName() is not { } name) return null;
        // The comma-separated name is passed whole to FontFamily, which treats it as a list of
        // fallbacks.
        if (!families.TryGetValue(choice, out var family)) families[choice] = family = new FontFamily(name);
        return family;
    }

    /// <summary>
    /// Takes components in 0–1 and rounds each to a byte: Rgb(0.0, 0.48, 1.0) gives (0, 122, 255),
    /// fully opaque.
    /// </summary>
    public static Windows.UI.Color Rgb(double r, double g, double b) => Windows.UI.Color.FromArgb(255,
        (byte)Math.Round(r * 255), (byte)Math.Round(g * 255), (byte)Math.Round(b * 255));

    public static Windows.UI.Color Gray(double white) => Rgb(white, white, white);

    /// <summary>
    /// Reads 0xRRGGBB from the low 24 bits, so 0x4F8DF7 gives (0x4F, 0x8D, 0xF7); higher bits are
    /// ignored and alpha is always 255.
    /// </summary>
    public static Windows.UI.Color Hex(uint value) => Windows.UI.Color.FromArgb(255,
        (byte)(value >> 16 & 0xFF), (byte)(value >> 8 & 0xFF), (byte)(value & 0xFF));

    /// <summary>"#RRGGBB", for keeping what the color panel chose.</summary>
    public static string Hex(Windows.UI.Color color) => $"#{color.R:X2}{color.G:X2}{color.B:X2}";

    public static Windows.UI.Color? ParseHex(string? hex)
    {
        // Whitespace and any leading '#' characters are removed before the length check.
        var digits = (hex ?? "").Trim().TrimStart('#');
        // Exactly six hex digits are required, so "#40C8E0" gives (64, 200, 224) while three- or
        // eight-digit forms and null give null.
        return digits.Length == 6
            && uint.TryParse(digits, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out var value)
            ? Hex(value) : null;
    }

    /// <summary>
    /// Blends each channel, alpha included, from a towards b; 0 returns a and 1 returns b. Mixing
    /// (64, 200, 224) 25% toward white gives (112, 214, 232).
    /// </summary>
    public static Windows.UI.Color Mix(Windows.UI.Color a, Windows.UI.Color b, double amount) => Windows.UI.Color.FromArgb(
        (byte)Math.Round(a.A + (b.A - a.A) * amount), (byte)Math.Round(a.R + (b.R - a.R) * amount),
        (byte)Math.Round(a.G + (b.G - a.G) * amount), (byte)Math.Round(a.B + (b.B - a.B) * amount));

    /// <summary>
    /// Computes sRGB relative luminance, linearising each channel then weighting red, green and
    /// blue by 0.2126, 0.7152 and 0.0722.
    /// </summary>
    public static bool IsLight(Windows.UI.Color color)
    {
        static double Linear(double c) => c <= 0.03928 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
        // The 0.18 limit puts mid grey (128) on the light side, since its luminance is about 0.22.
        return 0.2126 * Linear(color.R / 255.0) + 0.7152 * Linear(color.G / 255.0) + 0.0722 * Linear(color.B / 255.0) > 0.18;
    }

    /// <summary>
    /// Handed out by Scheme; disposing it pops the top of the current thread's stack.
    /// </summary>
    sealed class SchemeScope : IDisposable
    {
        /// <summary>
        /// Set once this scope has popped, so a second Dispose does nothing.
        /// </summary>
        bool done;
        public void Dispose()
        {
            if (done) return;
            // An empty stack is left alone and the scope stays unmarked.
            if (schemes is { Count: > 0 } s) { done = true; s.RemoveAt(s.Count - 1); }
        }
    }

    /// <summary>
    /// Returned for a null scheme request; Dispose does nothing.
    /// </summary>
    sealed class EmptyScope : IDisposable
    {
        public static readonly EmptyScope Instance = new();
        public void Dispose() { }
    }

    /// <summary>
    /// Opaque white and black as Windows.UI.Color values, used by the button fill, ink and logo
    /// colours above.
    /// </summary>
    static class Colors
    {
        public static readonly Windows.UI.Color White = Windows.UI.Color.FromArgb(255, 255, 255, 255);
        public static readonly Windows.UI.Color Black = Windows.UI.Color.FromArgb(255, 0, 0, 0);
    }
}

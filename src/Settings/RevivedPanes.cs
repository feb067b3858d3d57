/*
 * Supplies what the settings sidebar needs to draw each section's row. Extension methods on
 * SettingsSection map a section to its title, its one-line summary, the tint of its icon well and
 * a white icon, and Groups lists all thirty-six sections, each once, across five groups in the
 * order the rows appear. Title, Summary, Tint and Icon are switch expressions whose default arm
 * catches About and any section not named, so every section gets a value and none throws. Icon
 * builds its picture in one of three ways, and Stroke is public at a 14-pixel default for other
 * rows to call. GroupOnCard wraps content in a rounded card whose fill Ui.Pick chooses between
 * dark grey and white, and Palette holds the opaque colours most of Tint's arms return.
 */
using Obdevel.Mail;
using Obdevel.Onboarding;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI;
using Path = Microsoft.UI.Xaml.Shapes.Path;

namespace Obdevel.Settings;

/// <summary>The settings window's sections: their titles, summaries, tints, icons and groups.</summary>
internal static class SettingsSections
{
    /// <summary>The app's own name.</summary>
    private const string App = "Obdevel.email";

    /// <summary>Each section's page title, as the sidebar shows it.</summary>
    public static string Title(this SettingsSection section) => section switch
    {
        SettingsSection.General => "General",
        SettingsSection.Appearance => "Theme",
        SettingsSection.Font => "Font",
        SettingsSection.AppIcon => "App Icon",
        SettingsSection.Layout => "Layout",
        SettingsSection.Sidebar => "Sidebar",
        SettingsSection.InboxTabs => "Inbox Tabs",
        SettingsSection.Accounts => "Accounts",
        SettingsSection.Workspaces => "Workspaces",
        SettingsSection.Composing => "Composing",
        SettingsSection.Signatures => "Signatures",
        SettingsSection.Templates => "Templates",
        SettingsSection.Translation => "Translation",
        SettingsSection.Rules => "Rules",
        SettingsSection.Labels => "Labels",
        SettingsSection.Folders => "Folders",
        SettingsSection.Swipe => "Swipe & Hover",
        SettingsSection.Shortcuts => "Keyboard Shortcuts",
        SettingsSection.Ai => "AI",
        SettingsSection.AskAi => "Ask AI",
        SettingsSection.AutoSuggest => "Auto Suggest Replies",
        SettingsSection.AiProviders => "AI Providers",
        SettingsSection.AiMemory => "AI Memory",
        SettingsSection.EmailClassifier => "Email Classifier",
        SettingsSection.Mcp => "MCP",
        SettingsSection.CommandLine => "Command Line",
        SettingsSection.Security => "Security",
        SettingsSection.Backup => "Backup",
        SettingsSection.Restore => "Restore",
        SettingsSection.LinkDevice => "Link Device",
        SettingsSection.SoftwareUpdate => "Software Update",
        SettingsSection.Notifications => "Notifications",
        SettingsSection.NotchActions => "Notch Actions",
        SettingsSection.MenuBar => "Menu Bar",
        SettingsSection.License => "License",
        _ => "About",
    };

    /// <summary>Each section's one line of detail, under its title.</summary>
    public static string Summary(this SettingsSection section) => section switch
    {
        SettingsSection.General => "Choose how Obdevel.email starts up.",
        SettingsSection.Appearance => "Make Obdevel.email look the way you like, from the theme to what each message in the list shows.",
        SettingsSection.Font => "Choose how large text is, everywhere in Obdevel.email and in the emails you read.",
        SettingsSection.AppIcon => "Pick the icon Obdevel.email shows in the taskbar.",
        SettingsSection.Layout => "Choose how your mailbox is laid out, and how much room each message gets in the list.",
        SettingsSection.Sidebar => "Choose the mailboxes the sidebar shows, and list each account's Sent, Drafts and the rest under every account's together, to open just one account's.",
        SettingsSection.InboxTabs => "Choose whether the Inbox is split into All, Primary, Updates, Promotions and Social, turn off the tabs you don't want, and make your own from labels.",
        SettingsSection.Backup => "Keep everything of yours, from settings and accounts to your license, in one file. Three steps: choose a folder, set a password, back up.",
        SettingsSection.Restore => "Bring back a backup on this PC or a new one.",
        SettingsSection.LinkDevice => "Scan this code with Obdevel on your iPhone or iPad, then copy everything from one to the other: accounts and their passwords, settings and your license.",
        SettingsSection.SoftwareUpdate => "Get the newest version of Obdevel.email as soon as it's out.",
        SettingsSection.Accounts => "Add, review and remove the mail accounts Obdevel.email checks.",
        SettingsSection.Workspaces => "Open a few accounts' mail together, like All Inboxes for just those accounts: Work for your business accounts, Personal for the rest.",
        SettingsSection.Composing => "Choose how messages are sent, and when to follow up.",
        SettingsSection.Signatures => "Sign off each account's messages with your name, a logo, and text in bold or color.",
        SettingsSection.Templates => "Emails you send often, ready to use in a new email or a reply, with the person's name filled in.",
        SettingsSection.Translation => "Download languages to translate emails on this PC, free and offline, to and from English.",
        SettingsSection.Rules => "Sort, label, star or forward new mail the moment it arrives, from who it's from, what it says and more.",
        SettingsSection.Labels => "Sort mail with coloured labels: the defaults, and any you make.",
        SettingsSection.Folders => "Rename, move, delete and make folders, and hide the ones you don't need from the sidebar.",
        SettingsSection.Swipe => "Choose what swiping a message does, and the buttons beside it when the pointer is over it.",
        SettingsSection.Shortcuts => "See every shortcut, use the ones you know from another mail app, and change any of them.",
        SettingsSection.Ai => "Choose whether Obdevel.email uses AI, and which AI does the work.",
        SettingsSection.AskAi => "Choose where Ask AI opens, how it answers, and what it shows before your first question.",
        SettingsSection.AutoSuggest => "Choose whether the AI suggests replies as soon as an email opens, and how the reply box under it looks.",
        SettingsSection.AiProviders => "Connect an AI with your own API key, or with the Claude, ChatGPT or Google plan you already pay for.",
        SettingsSection.AiMemory => "What the AI learns from the emails you send, so replies and rewrites sound like you. It all stays on this PC.",
        SettingsSection.EmailClassifier => "Sort your Inbox into groups for Minimal's Home: Customers, Team, Investors, Bills to Pay, Travel and more, or groups of your own.",
        SettingsSection.Mcp => "Let AI apps on this PC, like Claude, Claude Code and Cursor, search, read and organise your mail, and draft emails for you to send.",
        SettingsSection.CommandLine => "Read, search and organise your mail from the terminal with the obdevel command, and use it in your own scripts.",
        SettingsSection.Security => "Decide what emails can load from the internet, and what senders can learn when you open them.",
        SettingsSection.Notifications => "Get an alert the moment new mail lands in any of your inboxes.",
        SettingsSection.NotchActions => "Choose what new mail notifications show and do: their buttons, the reply box, Undo Send, and when they stay plain.",
        SettingsSection.MenuBar => "Keep your unread mail by the clock: see how much there is, and get to the newest from the notification area, without opening Obdevel.email.",
        SettingsSection.License => "Your Obdevel.email license for this PC.",
        _ => "Version details and where to find out more.",
    };

    /// <summary>The icon well's colour behind `section`'s glyph.</summary>
    public static Color Tint(this SettingsSection section) => section switch
    {
        SettingsSection.General or SettingsSection.Shortcuts
            or SettingsSection.SoftwareUpdate => Palette.Gray,
        SettingsSection.Appearance => Color.FromArgb(255, 58, 58, 60),
        SettingsSection.Ai or SettingsSection.InboxTabs or SettingsSection.Font => Palette.Purple,
        SettingsSection.EmailClassifier or SettingsSection.AppIcon or SettingsSection.Rules
            or SettingsSection.Restore or SettingsSection.License => Palette.Orange,
        SettingsSection.Layout => Palette.Mint,
        SettingsSection.Workspaces or SettingsSection.NotchActions
            or SettingsSection.AiProviders or SettingsSection.AskAi or SettingsSection.Swipe => Palette.Indigo,
        SettingsSection.Composing or SettingsSection.LinkDevice => Palette.Green,
        SettingsSection.Signatures => Palette.Brown,
        SettingsSection.Mcp or SettingsSection.Templates => Palette.Teal,
        SettingsSection.AiMemory or SettingsSection.Labels => Palette.Pink,
        SettingsSection.Folders => Palette.Cyan,
        SettingsSection.CommandLine => Color.FromArgb(255, 72, 72, 74),
        SettingsSection.Notifications => Palette.Red,
        SettingsSection.About => Color.FromArgb(255, 92, 115, 227),
        _ => Palette.Blue,
    };

    /// <summary>`section`'s glyph, built as vectors and drawn in white, at `size` WinUI device-independent pixels.</summary>
    public static FrameworkElement Icon(this SettingsSection section, double size)
    {
        // One brush is built per call and captured by both local functions below, so Glyph and
        // Type paint with the same brush object; Stroke builds its own white brush for each path
        // instead.
        var white = Ui.Brush(Colors.White);

        // Shared with the group rows, so both draw the same symbol.
        FrameworkElement Glyph(ObdevelIcon icon) =>
            ObdevelIcons.View(icon, size, white, ObdevelIconBadge.None, null, 1.5);

        // The font size is a fraction of the requested square: at size 20 the default 0.62 gives
        // 12.4, "@" at 0.72 gives 14.4 and "A文" at 0.42 gives 8.4, with the multi-character labels
        // taking the smaller scales. Turning off IsTextScaleFactorEnabled keeps the system's
        // text-size setting from growing the characters past that fraction, and bold false falls
        // back to SemiBold rather than Normal.
        FrameworkElement Type(string text, double scale = 0.62, bool bold = true) => new TextBlock
        {
            Text = text,
            FontSize = size * scale,
            FontWeight = bold ? FontWeights.Bold : FontWeights.SemiBold,
            Foreground = white,
            FontFamily = Ui.TextFont,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            IsTextScaleFactorEnabled = false,
        };

        // Each arm takes one of three routes: Glyph for a symbol from the shared ObdevelIcons set,
        // Type for centred characters, or Stroke with a path on a 24×24 grid. Stroke is handed
        // size here, which overrides its 14-pixel default so vector icons match the request like
        // the other two. Some sections share a picture: Workspaces and InboxTabs both get
        // InboxFull, and Ai and AutoSuggest both get the ✦ text. The default arm draws a bold "i"
        // and covers About.
        return section switch
        {
            // Settings' own icons, drawn in ObdevelIcon's monoline, so the settings sidebar
            // matches the mail groups and the composer (gear for General, shield for Security).
            SettingsSection.General => Glyph(ObdevelIcon.Gear),
            SettingsSection.Accounts => Type("@", 0.72),
            SettingsSection.Workspaces => Glyph(ObdevelIcon.InboxFull),
            SettingsSection.Notifications => Glyph(ObdevelIcon.Bell),
            // The floating island on a display, for the notch's banner and actions.
            SettingsSection.NotchActions => Stroke("M3,6 C3,4.9 3.9,4 5,4 L19,4 C20.1,4 21,4.9 21,6 L21,18 C21,19.1 20.1,20 19,20 L5,20 C3.9,20 3,19.1 3,18 Z M9,4 L9,7 C9,7.6 9.4,8 10,8 L14,8 C14.6,8 15,7.6 15,7 L15,4", size),
            // A small window with its bar along the top, for the menu bar item that sits
            // with the clock.
            SettingsSection.MenuBar => Stroke("M3,6 C3,4.9 3.9,4 5,4 L19,4 C20.1,4 21,4.9 21,6 L21,18 C21,19.1 20.1,20 19,20 L5,20 C3.9,20 3,19.1 3,18 Z M3,8.5 L21,8.5", size),
            SettingsSection.Security => Glyph(ObdevelIcon.Shield),
            SettingsSection.Ai or SettingsSection.AutoSuggest => Type("✦", 0.66, false),
            SettingsSection.AiProviders => Stroke("M4,4 L20,4 L20,9 L4,9 Z M4,15 L20,15 L20,20 L4,20 Z M7,6.5 L7.01,6.5 M7,17.5 L7.01,17.5", size),
            SettingsSection.AiMemory => Glyph(ObdevelIcon.Info),
            SettingsSection.EmailClassifier => Glyph(ObdevelIcon.Inbox),
            SettingsSection.Mcp => Stroke("M6,18 A2.5,2.5 0 1 1 6.01,18 M18,18 A2.5,2.5 0 1 1 18.01,18 M12,6 A2.5,2.5 0 1 1 12.01,6 M7.5,16 L10.5,8.5 M16.5,16 L13.5,8.5 M8.5,18 L15.5,18", size),
            SettingsSection.CommandLine => Type(">_", 0.5),
            SettingsSection.AskAi => Glyph(ObdevelIcon.Reply),
            SettingsSection.Layout => Stroke("M3,5 L21,5 L21,19 L3,19 Z M9,5 L9,19 M15,5 L15,19", size),
            // A window with only its rail.
            SettingsSection.Sidebar => Stroke("M3,5 L21,5 L21,19 L3,19 Z M9,5 L9,19", size),
            SettingsSection.InboxTabs => Glyph(ObdevelIcon.InboxFull),
            SettingsSection.Appearance => Stroke("M12,3 A9,9 0 1 1 11.99,3 Z M12,3 L12,21", size),
            SettingsSection.Font => Type("Aa", 0.5),
            SettingsSection.AppIcon => Stroke("M6,4 L18,4 C19.1,4 20,4.9 20,6 L20,18 C20,19.1 19.1,20 18,20 L6,20 C4.9,20 4,19.1 4,18 L4,6 C4,4.9 4.9,4 6,4 Z", size),
            SettingsSection.Composing => Glyph(ObdevelIcon.Compose),
            SettingsSection.Signatures => Glyph(ObdevelIcon.Pencil),
            SettingsSection.Templates => Glyph(ObdevelIcon.Document),
            SettingsSection.Translation => Type("A文", 0.42),
            SettingsSection.Rules => Stroke("M4,7 L20,7 M7,12 L17,12 M10,17 L14,17", size),
            SettingsSection.Labels => Glyph(ObdevelIcon.Tag),
            SettingsSection.Folders => Glyph(ObdevelIcon.Folder),
            SettingsSection.Swipe => Stroke("M4,12 L20,12 M15,7 L20,12 L15,17", size),
            SettingsSection.Shortcuts => Type("⌃", 0.7),
            SettingsSection.Backup => Glyph(ObdevelIcon.Archive),
            SettingsSection.Restore => Glyph(ObdevelIcon.Clock),
            // Two screens, one of them a phone's slim portrait, linked.
            SettingsSection.LinkDevice => Stroke("M3,6 L15,6 L15,15 L3,15 Z M1,18 L17,18 M18,9 L22,9 L22,19 L18,19 Z", size),
            SettingsSection.SoftwareUpdate => Stroke("M20,12 A8,8 0 1 1 17.5,6.2 M20,4 L20,9 L15,9", size),
            SettingsSection.License => Stroke("M8,15 A4,4 0 1 1 8.01,15 M11,12 L20,3 M17,6 L19,8 M15,8 L17,10", size),
            _ => Type("i", 0.62),
        };
    }

    /// <summary>`content` on a card of its own, as the settings cards are drawn.</summary>
    public static FrameworkElement GroupOnCard(FrameworkElement content) => new Border
    {
        CornerRadius = new CornerRadius(10), Child = content,
        Background = Ui.Brush(Ui.Pick(Color.FromArgb(255, 42, 42, 44), Color.FromArgb(255, 255, 255, 255))),
    };

    /// <summary>One of `data`'s strokes, white, at `size` device-independent pixels, the row's own icons.</summary>
    public static FrameworkElement Stroke(string data, double size = 14) => new Viewbox
    {
        Width = size,
        Height = size,
        Child = new Canvas
        {
            Width = 24,
            Height = 24,
            Children =
            {
                new Path
                {
                    // The path's coordinates are in the Canvas's 24×24 units and the Viewbox
                    // scales the whole canvas to size, so StrokeThickness 2 scales with it: at the
                    // default 14 the line is about 2 × 14 ÷ 24 ≈ 1.17 pixels wide, at 28 about
                    // 2.33. Round caps turn near-zero segments such as "M7,6.5 L7.01,6.5" in the
                    // AI Providers icon into dots. Circles end their arc 0.01 away from where it
                    // starts, as in "A9,9 0 1 1 11.99,3", because an arc whose endpoints coincide
                    // draws nothing.
                    Data = Ui.Geometry(data),
                    Stroke = Ui.Brush(Colors.White),
                    StrokeThickness = 2,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round,
                    StrokeLineJoin = PenLineJoin.Round,
                },
            },
        },
    };

    /// <summary>The sidebar's groups, in the order its rows appear.</summary>
    public static readonly SettingsSection[][] Groups =
    [
        [SettingsSection.General, SettingsSection.Accounts, SettingsSection.Workspaces,
            SettingsSection.Notifications, SettingsSection.NotchActions, SettingsSection.MenuBar,
            SettingsSection.Security],
        [SettingsSection.Ai, SettingsSection.AutoSuggest, SettingsSection.AiProviders,
            SettingsSection.AiMemory, SettingsSection.EmailClassifier, SettingsSection.Mcp,
            SettingsSection.CommandLine],
        // Ask AI, then Layout with its Sidebar and Inbox Tabs, then plain Appearance with
        // its font and icon, so the nested rows sit with what they customise.
        [SettingsSection.AskAi, SettingsSection.Layout, SettingsSection.Sidebar,
            SettingsSection.InboxTabs, SettingsSection.Appearance, SettingsSection.Font,
            SettingsSection.AppIcon],
        // The ways to write and tidy mail, with Shortcuts at the end.
        [SettingsSection.Composing, SettingsSection.Signatures, SettingsSection.Templates,
            SettingsSection.Translation, SettingsSection.Rules, SettingsSection.Labels,
            SettingsSection.Folders, SettingsSection.Swipe, SettingsSection.Shortcuts],
        // Backup, Restore, Link Device, Software Update, License and About.
        [SettingsSection.Backup, SettingsSection.Restore,
            SettingsSection.LinkDevice, SettingsSection.SoftwareUpdate, SettingsSection.License,
            SettingsSection.About],
    ];
}

/// <summary>The icon wells' colours.</summary>
internal static class Palette
{
    /// <summary>
    /// Every colour here has alpha 255, so each well is fully opaque behind its white glyph.
    /// Appearance, CommandLine and About take inline colours in Tint instead of one of these. Gray
    /// goes to General, Shortcuts and Software Update.
    /// </summary>
    public static readonly Color Gray = Color.FromArgb(255, 142, 142, 147);
    /// <summary>
    /// Tint's default arm returns Blue, so it covers every section without a named arm there:
    /// Accounts, Sidebar, Translation, Auto Suggest, Security, Backup and Menu Bar.
    /// </summary>
    public static readonly Color Blue = Color.FromArgb(255, 10, 132, 255);
    /// <summary>
    /// Indigo goes to Workspaces, Notch Actions, AI Providers, Ask AI and Swipe, the largest named
    /// group in Tint.
    /// </summary>
    public static readonly Color Indigo = Color.FromArgb(255, 94, 92, 230);
    /// <summary>
    /// Purple goes to AI, Inbox Tabs and Font.
    /// </summary>
    public static readonly Color Purple = Color.FromArgb(255, 191, 90, 242);
    /// <summary>
    /// Pink goes to AI Memory and Labels.
    /// </summary>
    public static readonly Color Pink = Color.FromArgb(255, 255, 55, 95);
    /// <summary>
    /// Red goes only to Notifications.
    /// </summary>
    public static readonly Color Red = Color.FromArgb(255, 255, 69, 58);
    /// <summary>
    /// Orange goes to Email Classifier, App Icon, Rules, Restore and License.
    /// </summary>
    public static readonly Color Orange = Color.FromArgb(255, 255, 159, 10);
    public static readonly Color Yellow = Color.FromArgb(255, 255, 214, 10);
    /// <summary>
    /// Green goes to Composing and Link Device.
    /// </summary>
    public static readonly Color Green = Color.FromArgb(255, 48, 209, 88);
    /// <summary>
    /// Mint goes only to Layout.
    /// </summary>
    public static readonly Color Mint = Color.FromArgb(255, 102, 212, 207);
    /// <summary>
    /// Teal goes to MCP and Templates.
    /// </summary>
    public static readonly Color Teal = Color.FromArgb(255, 64, 203, 224);
    /// <summary>
    /// Cyan goes only to Folders.
    /// </summary>
    public static readonly Color Cyan = Color.FromArgb(255, 100, 210, 255);
    /// <summary>
    /// Brown goes only to Signatures.
    /// </summary>
    public static readonly Color Brown = Color.FromArgb(255, 172, 142, 104);
}

namespace Obdevel.Settings;

/// <summary>
/// The sub-pages of the settings pane.
/// </summary>
internal enum SettingsSection
{
    // General.
    General, Accounts, Workspaces, Notifications, NotchActions, MenuBar, Security,
    // AI.
    Ai, AutoSuggest, AiProviders, AiMemory, EmailClassifier, Mcp, CommandLine, AskAi,
    // Interface.
    Layout, Sidebar, InboxTabs, Appearance, Font, AppIcon, Composing, Signatures, Templates, Translation,
    // Conversations.
    Rules, Labels, Folders, Swipe, Shortcuts,
    // More.
    Backup, Restore, LinkDevice, SoftwareUpdate, License, About,
}

namespace Obdevel.Platform;

/// <summary>
/// How the sidebar shows the accounts.
/// </summary>
internal enum SidebarAccountsMode
{
    /// <summary>
    /// None hides the accounts; Folded keeps them collapsed.
    /// </summary>
    None,
    Folded,
    Open,
}

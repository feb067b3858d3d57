namespace Obdevel.Platform;

/// <summary>
/// The categories a rule can speak of, with the titles shown for them.
/// </summary>
internal static class RuleCategories
{
    /// <summary>
    /// Raw is the value kept on a condition and compared with an email's category; the first entry
    /// is what a condition switching to Category starts with.
    /// </summary>
    public static readonly (string Raw, string Title)[] All =
    [
        ("receipts", "Receipts"),
        ("promotions", "Promotions"),
        ("security", "Security"),
        ("social", "Social"),
        ("updates", "Updates"),
        ("newsletters", "Newsletters"),
    ];

    /// The title shown for a category, or null when the value isn't one.
    public static string? Title(string raw) => All.FirstOrDefault(category => category.Raw == raw).Title;
}

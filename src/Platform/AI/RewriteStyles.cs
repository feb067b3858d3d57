/*
 * Maps each rewrite style to an instruction phrase and a menu title through two switch expressions
 * over the same cases.
 */
namespace Obdevel.Platform.AI;

// What the menu offers and how each style is asked for.
internal static class RewriteStyles
{
    /// <summary>
    /// Every enum value, so a style added to the enum also appears here.
    /// </summary>
    public static readonly RewriteStyle[] All = Enum.GetValues<RewriteStyle>();

    /// <summary>
    /// Any value without its own arm, such as a new enum member, gets the spelling-and-grammar
    /// phrase.
    /// </summary>
    public static string Instruction(this RewriteStyle style) => style switch
    {
        RewriteStyle.MyVoice => "so it sounds like the person wrote it: their usual greeting, sign-off, length and way of putting things",
        RewriteStyle.Shorter => "to be shorter and more direct, keeping every point that matters",
        RewriteStyle.Friendlier => "to sound warmer and friendlier, without getting longer",
        RewriteStyle.Formal => "to sound more formal and professional",
        _ => "with spelling, grammar and punctuation fixed, changing nothing else"
    };

    /// <summary>
    /// Keep these arms in step with Instruction, or a style could show one title while asking for a
    /// different rewrite.
    /// </summary>
    public static string Title(this RewriteStyle style) => style switch
    {
        RewriteStyle.MyVoice => "Sound Like Me",
        RewriteStyle.Shorter => "Shorter",
        RewriteStyle.Friendlier => "Friendlier",
        RewriteStyle.Formal => "More Formal",
        _ => "Fix Spelling & Grammar"
    };
}

namespace Obdevel.Platform.AI;

/// <summary>
/// The tone a rewrite run turns a selection into.
/// </summary>
internal enum RewriteStyle
{
    /// <summary>
    /// MyVoice is the first tone offered.
    /// </summary>
    MyVoice,
    Shorter,
    Friendlier,
    Formal,
    /// <summary>Fix spelling and grammar.</summary>
    Proofread,
}

namespace Obdevel.Platform;

/// <summary>
/// How much of each message's body the list draws beneath the subject.
/// </summary>
internal enum MessagePreview
{
    /// <summary>
    /// None shows no body text; the rest cap it at one or two lines.
    /// </summary>
    None,
    OneLine,
    TwoLines,
}

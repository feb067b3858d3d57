namespace Obdevel.Platform;

/// <summary>
/// Where the reader's message column sits.
/// </summary>
internal enum ReaderAlignment
{
    /// <summary>To the left.</summary>
    Left,
    /// <summary>Dead centre.</summary>
    Center,
}

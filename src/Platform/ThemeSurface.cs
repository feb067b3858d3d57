namespace Obdevel.Platform;

/// <summary>
/// One of the five surfaces each theme dresses.
/// </summary>
internal enum ThemeSurface
{
    /// <summary>
    /// Each theme dresses all five surfaces.
    /// </summary>
    Frame, Sidebar, List, Reader, Assistant
}

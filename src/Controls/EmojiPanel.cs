using System.Runtime.InteropServices;

namespace Obdevel.Controls;

/// <summary>
/// Native emoji panel: the Win+. shortcut, opened from elsewhere. The panel
/// inserts into the focused control itself, no clipboard round-trip.
/// </summary>
static class EmojiPanel
{
    const byte WindowsKey = 0x5B, Period = 0xBE;
    const uint KeyUp = 0x0002;

    [DllImport("user32.dll")]
    static extern void keybd_event(byte key, byte scan, uint flags, nuint extra);

    /// <summary>Presses and releases Win+. to open the system emoji panel.</summary>
    public static void Open()
    {
        // The system sees this as the real chord, so focus must already be on the target control.
        keybd_event(WindowsKey, 0, 0, 0);
        keybd_event(Period, 0, 0, 0);
        keybd_event(Period, 0, KeyUp, 0);
        // Releasing the Windows key last keeps it held while the period goes down and up.
        keybd_event(WindowsKey, 0, KeyUp, 0);
    }
}

using System.Runtime.InteropServices;

namespace Obdevel.Controls;

/// <summary>
/// Opens Windows' own voice typing (Win + H) by sending the key chord.
///
/// The target's text box needs focus before this runs, so callers open it from
/// a click rather than at the press of a key.
/// </summary>
internal static class VoiceTyping
{
    // The virtual-key codes and the key-up flag keybd_event takes.
    const byte WindowsKey = 0x5B, H = 0x48;
    const uint KeyUp = 0x2;

    [DllImport("user32.dll")]
    static extern void keybd_event(byte key, byte scan, uint flags, nuint extra);

    public static void Start()
    {
        // Windows goes down first and comes up last, so H is pressed while Windows is held; any
        // other order types a plain h.
        keybd_event(WindowsKey, 0, 0, 0);
        keybd_event(H, 0, 0, 0);
        keybd_event(H, 0, KeyUp, 0);
        keybd_event(WindowsKey, 0, KeyUp, 0);
    }
}

using System;
using System.Security.Cryptography;
using System.Text;

namespace Obdevel.Platform.Calendar;

/// <summary>Stable calendar-item GUIDs: a name derives one, the same way on every save
/// and every launch.</summary>
internal static class CalendarIds
{
    /// <summary>A version-3 (name-based) GUID for <paramref name="name"/>.</summary>
    public static Guid NameBased(string name)
    {
        // Same name, same bytes, same GUID: the name is hashed as UTF-8 with MD5.
        byte[] g = MD5.HashData(Encoding.UTF8.GetBytes(name));
        // Sets the version nibble to 3 and the variant bits to 10.
        g[6] = (byte)((g[6] & 0x0F) | 0x30); g[8] = (byte)((g[8] & 0x3F) | 0x80);
        // The Guid byte constructor reads the first three fields little-endian, so they are
        // reversed to keep the hashed big-endian layout.
        Array.Reverse(g, 0, 4); Array.Reverse(g, 4, 2); Array.Reverse(g, 6, 2);
        return new Guid(g);
    }
}

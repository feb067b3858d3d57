using System;

namespace Obdevel.Platform.Backups;

/// <summary>
/// The parts a backup holds or a restore brings back.
/// </summary>
[Flags]
internal enum RestoreParts
{
    /// <summary>
    /// Flags combine with bitwise OR; All is 15, every part set.
    /// </summary>
    None = 0,
    Accounts = 1,
    Settings = 2,
    Labels = 4,
    Files = 8,
    All = Accounts | Settings | Labels | Files,
}

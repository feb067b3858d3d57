using System;

namespace Obdevel.Platform.Backups
{
    /// <summary>
    /// What's in a backup file: either an open one, or one behind the outer lock.
    /// </summary>
    internal sealed record BackupContents(BackupFile? Open, LockedBackup? Locked)
    {
        /// <summary>Whether reading it means unlocking it first.</summary>
        public bool IsLocked => Locked is not null;

        /// <summary>
        /// When it was made, even locked. "Is my backup up to date?" shouldn't cost the password.
        /// </summary>
        public DateTimeOffset Created => Locked?.Created ?? Open!.Created;

        /// <summary>
        /// Open must be set whenever Locked is null, or these getters throw.
        /// </summary>
        public string AppVersion => Locked?.AppVersion ?? Open!.AppVersion;

        /// <summary>
        /// Which computer made it, for a locked backup.
        /// </summary>
        public string? Device => Locked?.Device;
    }
}

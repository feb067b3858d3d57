/*
 * Reports a backup that couldn't be read or opened as an exception whose message is user-facing
 * text, with fixed wordings for the common cases.
 */
using System;

namespace Obdevel.Platform.Backups
{
    /// <summary>What's wrong with a backup we couldn't read, in the user's words.</summary>
    internal sealed class BackupException : Exception
    {
        internal const string Unreadable = "That isn't a Obdevel backup, or it's damaged.";
        internal const string NewerFormat = "This backup was made by a newer Obdevel. Update Obdevel, then restore it.";
        internal const string WrongPassword = "That password doesn't open this backup.";
        internal const string WrongRecoveryKey = "That recovery key doesn't open this backup.";

        /// <summary>
        /// The message becomes Exception.Message, which AutoBackup.BackUpIfDue passes to Fail as
        /// the reason the settings page and the notification show.
        /// </summary>
        public BackupException(string message) : base(message) { }
    }
}

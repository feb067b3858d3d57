namespace Obdevel.Platform.Backups;

/// <summary>When the app runs a backup on its own.</summary>
internal enum BackupSchedule
{
    /// <summary>
    /// Off means backups only run when started by hand.
    /// </summary>
    Off,
    Daily,
    Weekly,
}

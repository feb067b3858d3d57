/*
 * Checks AutoBackup.IsDue, which takes a schedule, a time of day in minutes after midnight, the
 * last backup time or null, and the current time. Today builds local times on the current date, so
 * each case can be written in hours.
 */
using Obdevel.Platform;
using Obdevel.Platform.Backups;
using Xunit;

namespace Obdevel.Tests.Accounts;

/// <summary>When the backup schedule makes AutoBackup due.</summary>
public class SettingsTests
{

    static DateTimeOffset Today(int hour) => new(DateTime.Today.AddHours(hour));

    [Fact]
    public void NoScheduleIsNeverDue() =>
        Assert.False(AutoBackup.IsDue(BackupSchedule.Off, 9 * 60, null, Today(12)));

    [Fact]
    public void FirstBackupIsDueAtOnce() =>
        Assert.True(AutoBackup.IsDue(BackupSchedule.Daily, 9 * 60, null, Today(12)));

    [Fact]
    public void DailyBackupIsDueOncePastTodaysTime()
    {
        Assert.True(AutoBackup.IsDue(BackupSchedule.Daily, 9 * 60, Today(8), Today(10)));
        Assert.False(AutoBackup.IsDue(BackupSchedule.Daily, 9 * 60, Today(9).AddMinutes(5), Today(10)));
    }

    [Fact]
    public void BeforeTodaysTimeYesterdaysBackupCounts() =>
        Assert.False(AutoBackup.IsDue(BackupSchedule.Daily, 9 * 60, Today(10).AddDays(-1), Today(8)));

    [Fact]
    public void WeeklyBackupWaitsAWeek()
    {
        Assert.False(AutoBackup.IsDue(BackupSchedule.Weekly, 9 * 60, Today(10).AddDays(-3), Today(10)));
        Assert.True(AutoBackup.IsDue(BackupSchedule.Weekly, 9 * 60, Today(10).AddDays(-8), Today(10)));
    }
}

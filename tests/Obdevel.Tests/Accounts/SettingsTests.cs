using Obdevel.Platform;
using Obdevel.Platform.Backups;
using Xunit;

namespace Obdevel.Tests.Accounts;

/// <summary>Settings kept in AppSettings' file, and the backup schedule as AutoBackup reads it.</summary>
public class SettingsTests
{

    [Fact]
    public void SettingIsKeptInTheSettingsFile()
    {
        AppSettings.SetString("tests.settings.name", "Ana");
        Assert.Equal("Ana", AppSettings.GetString("tests.settings.name"));
        Assert.Contains("tests.settings.name", File.ReadAllText(Path.Combine(AppSettings.Folder, "settings.json")));
    }

    [Fact]
    public void ClearedSettingFallsBackToItsDefault()
    {
        AppSettings.Set("tests.settings.flag", true);
        AppSettings.SetString("tests.settings.flag", null);
        Assert.True(AppSettings.GetBool("tests.settings.flag", true));
        Assert.Equal(2.5, AppSettings.GetDouble("tests.settings.missing", 2.5));
    }

    [Fact]
    public void BackupScheduleReadsBackAsSet()
    {
        AutoBackup.Schedule = BackupSchedule.Weekly;
        AutoBackup.Time = 18 * 60 + 30;
        Assert.Equal(BackupSchedule.Weekly, AutoBackup.Schedule);
        Assert.Equal(18 * 60 + 30, AutoBackup.Time);
        AutoBackup.Schedule = BackupSchedule.Off;
    }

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

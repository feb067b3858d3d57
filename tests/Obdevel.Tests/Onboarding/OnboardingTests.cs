/*
 * Checks how BackupFileInfo.Read sorts raw backup bytes into a readable description, a newer
 * format it refuses, or an unreadable file. Each case is a small JSON literal; problems surface as
 * BackupException with one of its fixed messages.
 */
using System.Text;
using Obdevel.Onboarding;
using Xunit;

namespace Obdevel.Tests.Onboarding;

/// <summary>The backup description the first run shows, without a window.</summary>
public class OnboardingTests
{
    [Fact]
    public void AnOpenBackupListsItsAccounts()
    {
        // Entries in accounts that are not strings, like the 3, are dropped rather than failing
        // the read.
        var info = BackupFileInfo.Read(Encoding.UTF8.GetBytes(
            """{"appVersion":"1.2","created":"2024-05-01T10:00:00Z","accounts":["a@example.com",3,"b@example.com"],"settings":{}}"""));
        Assert.False(info.IsLocked);
        Assert.Equal(new[] { "a@example.com", "b@example.com" }, info.Accounts);
    }

    [Fact]
    public void ABackupFromANewerFormatAsksForAnUpdate()
    {
        // Format 3 with box and byPassword fields is beyond what this reader accepts, so it asks
        // for an update.
        var problem = Assert.Throws<BackupException>(() => BackupFileInfo.Read(Encoding.UTF8.GetBytes(
            """{"appVersion":"9","created":"2024-05-01T10:00:00Z","format":3,"box":"x","byPassword":"y"}""")));
        Assert.Equal(BackupException.NewerFormat, problem.Message);
    }

    [Fact]
    public void AFileThatIsNotABackupIsUnreadable()
    {
        var problem = Assert.Throws<BackupException>(() => BackupFileInfo.Read(Encoding.UTF8.GetBytes("{not json")));
        Assert.Equal(BackupException.Unreadable, problem.Message);
    }

    [Fact]
    public void AFormatThatIsNotANumberCountsAsOneAndADateThatIsNotTextIsUnreadable()
    {
        // A quoted "2" is not a number, so the file is read as an unlocked backup.
        var info = BackupFileInfo.Read(Encoding.UTF8.GetBytes(
            """{"appVersion":"1.2","created":"2024-05-01T10:00:00Z","format":"2","accounts":[],"settings":{}}"""));
        Assert.False(info.IsLocked);
        // A numeric created value makes the whole file unreadable.
        var problem = Assert.Throws<BackupException>(() => BackupFileInfo.Read(Encoding.UTF8.GetBytes(
            """{"appVersion":"1.2","created":20240501,"accounts":[],"settings":{}}""")));
        Assert.Equal(BackupException.Unreadable, problem.Message);
    }
}

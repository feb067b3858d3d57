/*
 * Exercises Backup against the live AppSettings store. Make with Encoded and Decoded covers open
 * backups, Locked with Read and Unlock covers backups locked by a password or a recovery key,
 * Restore puts settings, accounts and files back, and AutoBackup covers the scheduled path. Each
 * test writes its own uniquely named setting before making a backup and often changes it
 * afterwards, so the value that comes back shows whether the backup or the live value won.
 * Failures are compared by the exact BackupException message constants, which tells apart a wrong
 * password, a wrong key, an unreadable file and a newer format.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Obdevel.Platform;
using Obdevel.Platform.Backups;
using Xunit;

namespace Obdevel.Tests.Accounts;

/// <summary>Backups made, locked, read and restored through <see cref="Backup"/>.</summary>
public class BackupTests
{

    const string Password = "correct horse battery";

    /// <summary>
    /// Returns the thrown exception so its Message can be compared with a BackupException constant;
    /// a different exception type, or no exception at all, fails the test.
    /// </summary>
    static BackupException Refused(Action action) => Assert.Throws<BackupException>(action);

    [Fact]
    public void LockedBackupSaysWhereItWasMadeWithoutThePassword()
    {
        // Read is given no password here, yet still reports the device name and creation time.
        var read = Backup.Read(Backup.Locked(Password, null, "Desk PC"));
        Assert.True(read.IsLocked);
        Assert.Equal("Desk PC", read.Device);
        // Five minutes of slack allows for a slow run and still catches an unset creation time,
        // which would be far in the past.
        Assert.True(DateTimeOffset.Now - read.Created < TimeSpan.FromMinutes(5));
    }

    [Fact]
    public void LockedBackupOpensWithItsPassword()
    {
        AppSettings.SetString("tests.backup.locked", "kept");
        var locked = Backup.Read(Backup.Locked(Password, null, "PC")).Locked!;
        // Unlock returns the backup together with a second string; the only check on that string
        // is that it differs from the password.
        var (backup, inner) = Backup.Unlock(locked, Password, null);
        Assert.Equal("kept", backup.Settings["tests.backup.locked"]!.GetValue<string>());
        Assert.NotEqual(Password, inner);
    }

    [Fact]
    public void LockedBackupRefusesAWrongPassword()
    {
        var locked = Backup.Read(Backup.Locked(Password, null, "PC")).Locked!;
        Assert.Equal(BackupException.WrongPassword, Refused(() => Backup.Unlock(locked, "not the password", null)).Message);
    }

    [Fact]
    public void RecoveryKeyOpensTheBackupHoweverItIsTyped()
    {
        string key = BackupLock.NewRecoveryKey();
        var locked = Backup.Read(Backup.Locked(Password, key, "PC")).Locked!;
        // Lower case and spaces in place of dashes still unlock, so the key matches however it is
        // typed.
        var (backup, _) = Backup.Unlock(locked, null, key.ToLowerInvariant().Replace('-', ' '));
        Assert.Equal(locked.AppVersion, backup.AppVersion);
    }

    [Fact]
    public void WrongRecoveryKeyIsRefused()
    {
        var locked = Backup.Read(Backup.Locked(Password, BackupLock.NewRecoveryKey(), "PC")).Locked!;
        // When both the password and the key are wrong, the wrong-key message is the one reported.
        Assert.Equal(BackupException.WrongRecoveryKey,
            Refused(() => Backup.Unlock(locked, "wrong", "AAAA-AAAA-AAAA-AAAA-AAAA-AAAA")).Message);
    }

    [Fact]
    public void OpenBackupDecodesToWhatWasMade()
    {
        AppSettings.SetString("tests.backup.open", "yes");
        // Encoding and then decoding gives back the settings captured by Make; encoding that
        // result again and reading it shows it is not locked.
        var backup = Backup.Decoded(Backup.Encoded(Backup.Make(Password, 1000)));
        Assert.Equal("yes", backup.Settings["tests.backup.open"]!.GetValue<string>());
        Assert.False(Backup.Read(Backup.Encoded(backup)).IsLocked);
    }

    [Fact]
    public void LockedBackupIsNotDecodedAsAnOpenOne()
    {
        // Decoded only takes open backups; a locked one is reported as Unreadable, and no password
        // is asked for.
        Assert.Equal(BackupException.Unreadable, Refused(() => Backup.Decoded(Backup.Locked(Password, null, "PC"))).Message);
    }

    [Fact]
    public void RestoreWithAWrongPasswordChangesNothing()
    {
        AppSettings.SetString("tests.backup.wrong", "before");
        var backup = Backup.Make(Password, 1000);
        AppSettings.SetString("tests.backup.wrong", "after");
        Assert.Equal(BackupException.WrongPassword,
            Refused(() => Backup.Restore(backup, "nope", true, RestoreParts.All)).Message);
        // The password is checked before anything is written, so the value set after Make
        // survives.
        Assert.Equal("after", AppSettings.GetString("tests.backup.wrong"));
    }

    [Fact]
    public void RestoringPutsSettingsBackAndDropsOnesAddedSince()
    {
        AppSettings.SetString("tests.backup.theme", "light");
        var backup = Backup.Make(Password, 1000);
        AppSettings.SetString("tests.backup.theme", "dark");
        AppSettings.SetString("tests.backup.added", "x");
        // The undo form, so no undo file is written and the settings change at once.
        Backup.Restore(backup, Password, true, RestoreParts.Settings);
        Assert.Equal("light", AppSettings.GetString("tests.backup.theme"));
        // A key added after the backup was made is removed, so restoring Settings replaces the
        // settings instead of merging them.
        Assert.Null(AppSettings.GetString("tests.backup.added"));
    }

    [Fact]
    public async Task ScheduledBackupOpensWithItsPassword()
    {
        // What BackUpIfDue does once one is due, with the password the Backup page keeps in the keychain (which Linux
        // lacks, so it is handed over here): the file opens with it, and no backup is due after it.
        AppSettings.SetString("tests.backup.scheduled", "kept");
        var path = await AutoBackup.BackUp(Directory.CreateTempSubdirectory("obdevel-backup-").FullName, Password);
        var (backup, _) = Backup.Unlock(Backup.Read(path).Locked!, Password, null);
        Assert.Equal("kept", backup.Settings["tests.backup.scheduled"]!.GetValue<string>());
        // BackUp has moved LastBackup to now, so a daily schedule is not due straight afterwards.
        Assert.False(AutoBackup.IsDue(BackupSchedule.Daily, AutoBackup.Time, AutoBackup.LastBackup, DateTimeOffset.Now));
    }

    [Fact]
    public void RestoreAddsAccountsOnceAndKeepsTheOnesHere()
    {
        // A fresh Id and a unique address keep this account apart from any that other tests left
        // in the shared settings.
        var account = new MailAccount(Guid.NewGuid(), "restored-" + Guid.NewGuid().ToString("N") + "@example.com", MailProvider.Other,
            "me", new("imap.example.com", 993), new("smtp.example.com", 587));
        var options = new JsonSerializerOptions { Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() } };
        // mailAccounts holds the account list as a JSON string with enum values written as names,
        // matching how it is read back below.
        var backup = new BackupFile { Settings = { ["mailAccounts"] = JsonValue.Create(JsonSerializer.Serialize(new[] { account }, options)) } };
        Backup.Restore(backup, Password, true, RestoreParts.Accounts);
        // The second restore must not add the account again; Single checks that its Id appears
        // once.
        Backup.Restore(backup, Password, true, RestoreParts.Accounts);
        Assert.Single(JsonSerializer.Deserialize<List<MailAccount>>(AppSettings.GetString("mailAccounts")!, options)!, a => a.Id == account.Id);
    }

    [Fact]
    public void RestoredFilesStayInsideTheAppFolder()
    {
        var name = Guid.NewGuid().ToString("N");
        // One path lies under the app folder and the other climbs out of it through "..".
        var backup = new BackupFile { Files = { ["Templates/" + name + ".json"] = "{}"u8.ToArray(), ["../" + name + ".txt"] = "x"u8.ToArray() } };
        Backup.Restore(backup, Password, true, RestoreParts.Files);
        Assert.True(File.Exists(Path.Combine(AppSettings.Folder, "Templates", name + ".json")));
        // The climbing entry is not written above the folder, and Restore still returns normally.
        Assert.False(File.Exists(Path.Combine(AppSettings.Folder, "..", name + ".txt")));
    }

    [Fact]
    public void BackupFromANewerObdevelAsksForAnUpdate()
    {
        var newer = "{\"format\":3,\"appVersion\":\"9.0.0\",\"created\":\"2030-01-01T00:00:00Z\",\"box\":\"\",\"byPassword\":{}}";
        // A format value this build does not read is refused as NewerFormat, not as Unreadable.
        Assert.Equal(BackupException.NewerFormat, Refused(() => Backup.Read(Encoding.UTF8.GetBytes(newer))).Message);
    }

    [Fact]
    public void OtherFilesAreNotBackups()
    {
        // Bytes that are not JSON, and JSON that lacks the backup fields, are both reported as
        // Unreadable.
        Assert.Equal(BackupException.Unreadable, Refused(() => Backup.Read("PK\x03\x04 not json"u8.ToArray())).Message);
        Assert.Equal(BackupException.Unreadable, Refused(() => Backup.Read("{\"appVersion\":\"1.0.0\"}"u8.ToArray())).Message);
    }
}

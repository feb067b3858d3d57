using System.Text;
using Obdevel.Onboarding;
using Obdevel.Platform;
using Obdevel.Platform.Backups;
using Xunit;

namespace Obdevel.Tests.Onboarding;

// AccountStore.Shared is one list for the whole run: these add to it, so they run alone.
[CollectionDefinition("Account list", DisableParallelization = true)]
public class AccountListCollection { }

/// <summary>
/// The account sheet's path from an address and password to a saved account, against the real Dovecot
/// (IMAP 993) and Postfix (SMTP 465/587) on 127.0.0.1 (tests/servers/mail-servers.sh), user
/// test@localhost, password "secret"; and what the restore page reads from backups the program made.
/// </summary>
[Collection("Account list")]
public class AccountSheetTests
{
    static AccountDraft Draft(string password, int smtpPort = 465) => new(MailProvider.Other)
    {
        // The address needs a domain with a dot, so the server's user name goes in Username.
        Email = "t-" + Guid.NewGuid().ToString("N")[..8] + "@example.test",
        Username = "test@localhost",
        Password = password,
        Incoming = new("localhost", 993),
        Outgoing = new("localhost", smtpPort),
    };

    static AccountStore Store => AccountStore.Shared;

    [Fact]
    public async Task RightPasswordSavesTheAccountOnce()
    {
        var draft = Draft(" secret\r\n");
        Assert.True(await Store.Connect(draft));
        var account = Assert.Single(Store.Accounts, a => a.Email == draft.Email);
        try
        {
            Assert.Null(Store.ErrorMessage);
            Assert.False(Store.IsBusy);
            Assert.Equal(("test@localhost", MailProvider.Other, 993, 465), (account.Username, account.Provider, account.Incoming.Port, account.Outgoing.Port));
            Assert.Contains(draft.Email, AppSettings.GetString("mailAccounts"));

            // Adding the same address again is refused before any server is asked.
            var again = Draft("secret");
            again.Email = draft.Email.ToUpperInvariant();
            Assert.False(await Store.Connect(again));
            Assert.Equal(draft.Email.ToUpperInvariant() + " is already added.", Store.ErrorMessage);

            // Off Windows there is no Keychain, so the password is not kept: sending says so before SMTP.
            if (!OperatingSystem.IsWindows())
            {
                var item = new OutboxItem { AccountId = account.Id, From = new MailAddress("", draft.Email), To = [new MailAddress("", "other@localhost")] };
                Assert.Equal("Obdevel.email can't find this account's password. Remove the account and add it again.",
                    (await Assert.ThrowsAsync<AccountException>(() => Outbox.Deliver(item))).Message);
            }
        }
        finally { Store.Remove(account); }
        Assert.DoesNotContain(Store.Accounts, a => a.Id == account.Id);
        Assert.DoesNotContain(draft.Email, AppSettings.GetString("mailAccounts"));
    }

    [Fact]
    public async Task WrongPasswordSaysWhatTheServerSaidAndSavesNothing()
    {
        var draft = Draft("wrong", 587);
        var failures = Store.FailureCount;
        Assert.False(await Store.Connect(draft));
        Assert.StartsWith("The IMAP server didn't accept the sign-in.", Store.ErrorMessage);
        Assert.Equal(failures + 1, Store.FailureCount);
        Assert.False(Store.IsBusy);
        Assert.DoesNotContain(Store.Accounts, a => a.Email == draft.Email);
    }

    [Fact]
    public async Task OutgoingServerThatDoesNotAnswerSavesNothing()
    {
        var draft = Draft("secret", 1);
        Assert.False(await Store.Connect(draft));
        Assert.StartsWith("Couldn't connect to localhost.", Store.ErrorMessage);
        Assert.DoesNotContain(Store.Accounts, a => a.Email == draft.Email);
    }

    [Fact]
    public async Task AnAddressWithoutADomainIsRefused()
    {
        var draft = Draft("secret");
        draft.Email = "test@localhost";
        Assert.False(await Store.Connect(draft));
        Assert.Equal("Enter a full email address, like you@example.com.", Store.ErrorMessage);
    }

    [Fact]
    public void RestorePageReadsTheBackupsTheProgramMakes()
    {
        var open = BackupFileInfo.Read(Backup.Encoded(Backup.Make("backup password", 1000)));
        Assert.False(open.IsLocked);
        // The saved accounts, read from the settings (a restore in another test may have added one there).
        Assert.NotEmpty(Store.Accounts);
        Assert.All(Store.Accounts, a => Assert.Contains(a.Email, open.Accounts));

        var locked = BackupFileInfo.Read(Backup.Locked("backup password", null, "Desk PC"));
        Assert.Equal((true, "Desk PC", open.AppVersion), (locked.IsLocked, locked.Device, locked.AppVersion));
        Assert.Empty(locked.Accounts);
    }

    [Fact]
    public async Task RestorePageReadsTheFileAScheduledBackupWrites()
    {
        var folder = Directory.CreateTempSubdirectory("obdevel-backup-").FullName;
        var path = await AutoBackup.BackUp(folder, "backup password");
        var info = BackupFileInfo.Read(File.ReadAllBytes(path));
        Assert.True(info.IsLocked);
        Assert.Equal(BackupFolder.DeviceName, info.Device);
        Assert.True(DateTimeOffset.Now - info.Created < TimeSpan.FromMinutes(5));
    }
}

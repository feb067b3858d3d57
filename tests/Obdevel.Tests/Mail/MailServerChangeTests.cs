using Obdevel.Platform;
using Xunit;

namespace Obdevel.Tests.Mail;

/// <summary>
/// Sending from an account that is gone. Moving, flagging and marking read go through MessageStore,
/// which reads the password from the Keychain (Windows-only), so they have no test here.
/// </summary>
public class MailServerChangeTests
{
    [Fact]
    public async Task SendingFromARemovedAccountFailsBeforeAnything()
    {
        var item = new OutboxItem { AccountId = Guid.NewGuid(), From = new MailAddress("", "test@localhost"), To = [new MailAddress("", "other@localhost")] };
        var problem = await Assert.ThrowsAsync<AccountException>(() => Outbox.Deliver(item));
        Assert.Equal("The account it was going from has been removed.", problem.Message);
    }
}

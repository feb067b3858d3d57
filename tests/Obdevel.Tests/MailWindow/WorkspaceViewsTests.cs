using Obdevel.Mail;
using Obdevel.Platform;
using Xunit;

namespace Obdevel.Tests.MailWindow;

/// <summary>How workspaces are drawn: their symbols.</summary>
public class WorkspaceViewsTests
{
    static MailAccount Account(string email) =>
        new(Guid.NewGuid(), email, MailProvider.Other, email, new("imap.example.com", 993), new("smtp.example.com", 587));

    [Theory]
    [InlineData("me@gmail.com")]
    [InlineData("me@company.example")]
    public void EverySymbolANewWorkspaceStartsWithIsOneTheTabsCanDraw(string email)
    {
        var preset = Workspaces.Preset([Account(email)], []);

        Assert.Single(WorkspaceViews.Icons, icon => icon.Symbol == preset.Symbol);
    }
}

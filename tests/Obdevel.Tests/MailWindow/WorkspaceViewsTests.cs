using Obdevel.Mail;
using Obdevel.Platform;
using Xunit;

namespace Obdevel.Tests.MailWindow;

/// <summary>How workspaces are drawn: their symbols and colours.</summary>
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

    [Fact]
    public void WithAlphaKeepsTheColourAndRoundsItsAlphaWithinRange()
    {
        var ink = Windows.UI.Color.FromArgb(255, 10, 20, 30);

        Assert.Equal(Windows.UI.Color.FromArgb(115, 10, 20, 30), WorkspaceViews.WithAlpha(ink, 0.45));
        Assert.Equal(Windows.UI.Color.FromArgb(255, 10, 20, 30), WorkspaceViews.WithAlpha(ink, 1.5));
    }
}

using Obdevel.Platform;
using Obdevel.Platform.AI;
using Obdevel.Platform.CLI;
using Obdevel.Platform.MCP;
using Xunit;

namespace Obdevel.Tests.Settings;

/// <summary>
/// What a Settings page writes is what the part of the program it governs reads: the MCP page's switches
/// (the tools an AI app is offered), the Command Line page's own switches and its install button, the AI
/// page's provider and model (what a request is made with), and the Ask AI and memory choices. Shares the
/// AI tests' collection, which writes the same settings.
/// </summary>
[Collection("AI settings")]
public class SettingSwitchesTests
{
    static List<string> ToolNames() => MCPService.Shared.Tools.Select(t => t.Name).ToList();

    [Fact]
    public void TheMcpPagesSwitchesDecideTheToolsAnAppIsOffered()
    {
        try
        {
            MCPService.AllowsSending = true;
            MCPService.AllowsChanges = false;
            Assert.Contains("send_email", ToolNames());
            Assert.DoesNotContain("archive_emails", ToolNames());
            // The command line keeps its own switches.
            Assert.False(MCPService.Allows(MCPService.Client.Cli, MCPService.AllowsSendingKey));
            Assert.True(MCPService.Allows(MCPService.Client.Cli, MCPService.AllowsChangesKey));
        }
        finally { MCPService.AllowsSending = false; MCPService.AllowsChanges = true; }
    }

    [Fact]
    public void TheCommandLinePagesSwitchesAreItsOwn()
    {
        try
        {
            // As Settings → Command Line writes them: its client and the MCP key names.
            MCPService.SetEnabled(MCPService.Client.Cli, true);
            MCPService.SetAllows(MCPService.Client.Cli, "mcpAllowsSending", true);
            Assert.True(MCPService.IsEnabledFor(MCPService.Client.Cli));
            Assert.True(MCPService.Allows(MCPService.Client.Cli, MCPService.AllowsSendingKey));
            Assert.False(MCPService.IsEnabled);
            Assert.False(MCPService.AllowsSending);
        }
        finally
        {
            MCPService.SetEnabled(MCPService.Client.Cli, false);
            MCPService.SetAllows(MCPService.Client.Cli, MCPService.AllowsSendingKey, false);
        }
    }

    [Fact]
    public void AnAccountTurnedOffForAppsIsHiddenFromThemAlone()
    {
        var id = Guid.NewGuid();
        MCPService.SetAccount(id, false, MCPService.Client.Mcp);
        Assert.Contains(id.ToString(), MCPService.HiddenAccounts);
        Assert.DoesNotContain(id.ToString(), MCPService.HiddenAccountsFor(MCPService.Client.Cli));
        MCPService.SetAccount(id, true, MCPService.Client.Mcp);
        Assert.DoesNotContain(id.ToString(), MCPService.HiddenAccounts);
    }

    [Fact]
    public async Task TheCommandLineInstallsAndRemovesItsOwnScriptButNotAnothersFile()
    {
        Assert.Null(await ObdevelCLIInstall.Install());
        Assert.Equal(ObdevelCLIInstall.InstallStatus.Installed, ObdevelCLIInstall.Status);
        ObdevelCLIInstall.Remove();
        Assert.Equal(ObdevelCLIInstall.InstallStatus.NotInstalled, ObdevelCLIInstall.Status);

        File.WriteAllText(ObdevelCLIInstall.FilePath, "@echo someone else's obdevel");
        ObdevelCLIInstall.Remove();
        Assert.Equal(ObdevelCLIInstall.InstallStatus.Taken, ObdevelCLIInstall.Status);
        File.Delete(ObdevelCLIInstall.FilePath);
    }

    [Fact]
    public void TheProviderAndModelPickedAreWhatARequestIsMadeWith()
    {
        AISettings.Provider = AIProvider.Anthropic;
        AISettings.SetModel("claude-test", AIProvider.Anthropic);
        var request = AIRequest.Current("", "Hello");
        Assert.Equal((AIProvider.Anthropic, "claude-test"), (request.Provider, request.Model));

        // Forgetting the key of the provider in use clears it under the page's own key name.
        AppSettings.SetString("aiProvider", null);
        Assert.Equal(AIProvider.Gemini, AIRequest.Current("", "Hello").Provider);
        AISettings.SetModel("", AIProvider.Anthropic);
        Assert.Equal("claude-sonnet-4-5", AISettings.Model(AIProvider.Anthropic));
    }

    [Fact]
    public void AskAIAndMemoryChoicesAreReadUnderTheKeysThePagesWrite()
    {
        try
        {
            Obdevel.Settings.SettingsPages.SetAskAISetting("aiChatOpensWindow", true);
            Obdevel.Settings.SettingsPages.SetAskAISetting("askAISidebarHidden", true);
            Assert.True(AskAISettings.OpensWindow);
            Assert.False(AskAISettings.ShowsSidebar);

            AppSettings.Set("aiMemoryExamples", ReplyMemory.ExampleCounts[2].Count);
            AppSettings.Set("aiMemoryLooksUp", false);
            Assert.Equal(6, ReplyMemory.ExampleCount);
            Assert.False(ReplyMemory.LooksUp);
        }
        finally
        {
            foreach (var key in new[] { "aiChatOpensWindow", "askAISidebarHidden", "aiMemoryExamples", "aiMemoryLooksUp" }) AppSettings.SetString(key, null);
        }
    }
}

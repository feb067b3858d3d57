/*
 * Checks how Chat.Command.Parse sorts what is typed into the chat box. A known shortcut becomes an
 * Ask that carries the rest of the text, and each feedback command followed by words becomes a
 * SendFeedback of its kind. A feedback command with no words, or an unknown command, becomes a
 * List, and text that does not open with a slash gives null.
 */
using Obdevel.Platform.AI;
using Xunit;

namespace Obdevel.Tests.AIChat;

using Chat = Obdevel.Platform.AI.AIChat;

/// What the chat's box makes of `/command` text (AIChat.Command.Parse, which AIChatView.Send and CanSend ask).
public class SlashCommandTests
{
    /// <summary>
    /// Everything after the command word, newline included, is kept as the Ask's extra words.
    /// </summary>
    [Fact]
    public void Parse_AShortcutAsksWithItsExtraWords()
        => Assert.Equal(new Chat.Command.Ask(Chat.Shortcut.Summarize, "in French\nplease"), Chat.Command.Parse("/summarize in French\nplease"));

    [Theory]
    [InlineData("/bug it crashed on open", "Bug")]
    [InlineData("/idea it crashed on open", "Feature")]
    [InlineData("/fb it crashed on open", "Feedback")]
    [InlineData("/support it crashed on open", "Help")]
    public void Parse_FeedbackWithWordsBecomesACard(string typed, string kind)
        => Assert.Equal(new Chat.Command.SendFeedback(Enum.Parse<Chat.FeedbackKind>(kind), "it crashed on open"), Chat.Command.Parse(typed));

    [Theory]
    [InlineData("/bug")]
    [InlineData("/nosuchthing and words")]
    public void Parse_FeedbackWithoutWordsOrAnUnknownCommandListsTheCommands(string typed)
        => Assert.IsType<Chat.Command.List>(Chat.Command.Parse(typed));

    /// <summary>
    /// A slash later in the sentence does not count, so the text stays an ordinary question.
    /// </summary>
    [Fact]
    public void Parse_AnythingElseIsAQuestion()
        => Assert.Null(Chat.Command.Parse("see /catchup"));

    [Fact]
    public void ShortcutPrompt_ExtraWordsGoInlineForAReplyAndAfterOthers()
    {
        Assert.EndsWith(" In the reply: keep it short", Chat.ShortcutPrompt(Chat.Shortcut.Reply, "keep it short", true));
        Assert.EndsWith("\n\nAlso: only from Ann", Chat.ShortcutPrompt(Chat.Shortcut.Catchup, "only from Ann", false));
        // Even with no extra words the two forms differ, so the flag changes the base prompt and
        // not only where the words go.
        Assert.NotEqual(Chat.ShortcutPrompt(Chat.Shortcut.Summarize, "", true), Chat.ShortcutPrompt(Chat.Shortcut.Summarize, "", false));
    }
}

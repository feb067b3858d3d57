using System;
using System.Collections.Generic;

namespace Obdevel.Platform.AI;

internal static class AskAISettings
{
    public const string AnswerLengthKey = "askAIAnswerLength";
    public const string InstructionsKey = "askAIInstructions";
    public const string FollowUpsKey = "askAIFollowUps";
    public const string IncludesEmailKey = "askAIIncludesEmail";
    public const string ShowsGreetingKey = "askAIShowsGreeting";
    public const string OpensWindowKey = "aiChatOpensWindow";
    public const string FloatsKey = "askAIFloats";
    public const string SidebarHiddenKey = "askAISidebarHidden";
    public const string SearchesViewedAccountKey = "askAISearchesViewedAccount";
    public const string WideShowsAssistantKey = "wideShowsAssistant";

    // If true, launching the assistant shows the chat window.
    public static bool OpensWindow => AppSettings.GetBool(OpensWindowKey, false);

    // If true, the assistant's window floats instead of neighboring the
    // main window.
    public static bool Floats => AppSettings.GetBool(FloatsKey, false);

    // True unless the reader has turned off the assistant's side panel.
    public static bool ShowsSidebar => !AppSettings.GetBool(SidebarHiddenKey, false);

    public static bool SearchesViewedAccount => AppSettings.GetBool(SearchesViewedAccountKey, false);

    // Raised when the reader changes the answer-shaping settings.
    public static event EventHandler? Changed;

    /// <summary>
    /// Callers must invoke this after writing these settings, since reading them raises nothing.
    /// </summary>
    public static void NotifyChanged() => Changed?.Invoke(null, EventArgs.Empty);

    /// <summary>
    /// Each starter gets its own settings key, "askAIStarter." followed by the given key.
    /// </summary>
    public static string ShowsStarterKey(string key) => "askAIStarter." + key;

    /// <summary>
    /// Follow-ups, including the email and the greeting default to on when never set.
    /// </summary>
    public static bool SuggestsFollowUps => AppSettings.GetBool(FollowUpsKey, true);

    public static bool IncludesEmail => AppSettings.GetBool(IncludesEmailKey, true);

    public static bool ShowsGreeting => AppSettings.GetBool(ShowsGreetingKey, true);

    // What the assistant settings decide about answer shape, as text to add
    // to the prompt. Empty when the reader hasn't asked for anything specific.
    public static string PersonalInstructions
    {
        get
        {
            var parts = new List<string>();

            // Any stored value other than "short" or "detailed", including none, adds no length
            // guidance.
            switch (AppSettings.GetString(AnswerLengthKey))
            {
                case "short":
                    parts.Add("Keep answers short: a sentence or two, or a brief list, unless they ask for more.");
                    break;
                case "detailed":
                    parts.Add("Give thorough answers, with the details and context that help, while staying plain.");
                    break;
            }

            // Whitespace-only or missing instructions count as none, so nothing is added for them.
            if ((AppSettings.GetString(InstructionsKey) ?? "").Trim() is { Length: > 0 } custom)
            {
                parts.Add("The person asked you to keep this in mind, unless it conflicts with the rules above:\n" + custom);
            }

            // Leads with a blank line so the result can be appended straight after the prompt's
            // rules; for example "short" plus "be formal" gives "\n\nKeep answers short...\n\nThe
            // person asked...\nbe formal".
            return parts.Count > 0 ? "\n\n" + string.Join("\n\n", parts) : "";
        }
    }
}

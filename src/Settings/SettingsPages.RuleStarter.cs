/*
 * Bundles a title, a Blank string, an optional RuleActionKind and a MailRule factory delegate.
 */
using System;
using Obdevel.Platform;

namespace Obdevel.Settings;

static partial class SettingsPages
{
    /// <summary>
    /// Icon may be null; Make builds the MailRule when invoked.
    /// </summary>
    sealed record RuleStarter(string Title, string Blank, RuleActionKind? Icon, Func<MailRule> Make);
}

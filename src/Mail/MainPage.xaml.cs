using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Obdevel.Mail;
using Windows.System;
using System;
using System.Collections.Concurrent;
namespace Obdevel.Mail;

/// <summary>A discriminated union over rail navigation targets — either a shortcut or an account.</summary>
internal abstract record RailSelection
{
    /// <summary>
    /// Equality compares Kind by value, so two Shortcut selections of the same kind are equal.
    /// </summary>
    public sealed record Shortcut(RailShortcut Kind) : RailSelection;
    /// <summary>
    /// Selections for the same account Id are equal even when created separately.
    /// </summary>
    public sealed record Account(Guid Id) : RailSelection;
}

/*
 * Supplies a fixed list of six made-up messages to show as sample mail. Each one has a sender
 * name, an address on the reserved example.com domain, a relative time label, a subject and a
 * preview.
 */
using System.Collections.Generic;

namespace Obdevel.Onboarding;

/// <summary>Invented senders and messages, shown as sample mail.</summary>
internal sealed record SampleMail(string Sender, string Address, string Time, string Subject, string Preview)
{
    /// <summary>
    /// The list is built once, when the type is first used, and every caller shares it. The Time
    /// values are preset labels such as "4m ago" rather than times read from the clock, and the
    /// entries run from newest to oldest.
    /// </summary>
    public static IReadOnlyList<SampleMail> All { get; } = new[]
    {
        new SampleMail(
            "Ava Martin",
            "ava.martin@example.com",
            "now",
            "Lunch on Friday?",
            "Are you free around 1? There's a new place near the office I've been wanting to try."),
        new SampleMail(
            "Priya Shah",
            "priya.shah@example.com",
            "4m ago",
            "Q3 roadmap draft",
            "Left a few comments on the timeline section. Mostly small things."),
        new SampleMail(
            "Leo Park",
            "leo.park@example.com",
            "12m ago",
            "Photos from the weekend",
            "Finally sorted through them. The sunset ones came out great."),
        new SampleMail(
            "Maya Johnson",
            "maya.johnson@example.com",
            "20m ago",
            "Invoice #1042",
            "Attached is the invoice for October. Let me know if anything looks off."),
        new SampleMail(
            "Daniel Okafor",
            "daniel.okafor@example.com",
            "1h ago",
            "Re: Design review",
            "Thanks for the walkthrough. I think we're good to ship the new onboarding."),
        new SampleMail(
            "Sofia Rossi",
            "sofia.rossi@example.com",
            "2h ago",
            "Flight details for Tuesday",
            "Boarding is at 7:40 from gate B12. I'll grab coffee for both of us."),
    };
}

/*
 * Holds the user's mail rules as one process-wide list, saved as JSON under a single settings key
 * and ordered by each rule's Position. Reload reads the list at construction. Save, Add,
 * Duplicate, Delete and Move each edit the in-memory list and then call Write, which stores the
 * whole list and raises Changed. The run history in the other part of this class shares the
 * serializer options and the Changed event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Obdevel.Platform;

internal sealed partial class MailRules
{
    /// <summary>
    /// Sample rules used in screenshot mode when none are saved.
    /// </summary>
    private static List<MailRule> SampleRules() => new()
    {
        new MailRule
        {
            Name = "Receipts",
            Match = RuleMatch.Any,
            Conditions = new List<RuleCondition>
            {
                new() { Field = RuleField.Category, Comparison = RuleComparison.Is, Value = "receipts" },
                new() { Field = RuleField.Subject, Comparison = RuleComparison.Contains, Value = "receipt" },
            },
            Actions = new List<RuleAction> { new( RuleActionKind.AddLabel ) { LabelKey = MailLabels.CategoryKey( "receipts" ) } },
            Position = 0,
        },
        new MailRule
        {
            Name = "Newsletters",
            Conditions = new List<RuleCondition> { new() { Field = RuleField.MailingList, Comparison = RuleComparison.Is } },
            Actions = new List<RuleAction> { new( RuleActionKind.MarkRead ), new( RuleActionKind.Mute ) },
            Position = 1,
        },
    };
    public const string DefaultsKey = "mailRules";
    public static MailRules Shared { get; } = new();

    /// <summary>
    /// The rule the editor should open on.
    /// </summary>
    public Guid? RequestedId { get; set; }

    public event EventHandler? Changed;

    /// <summary>
    /// Enums are written as camelCase strings, and the true flag still accepts plain integers when
    /// reading.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new()
    {
        Converters = { new JsonStringEnumConverter( JsonNamingPolicy.CamelCase, true ) },
    };

    private List<MailRule> all = new();

    private MailRules()
    {
        // Rules load before activity. Both swallow their own read errors, so bad saved data does
        // not stop Shared from being created.
        Reload();
        LoadActivity();
    }

    public IReadOnlyList<MailRule> All => all;

    public List<MailRule> Active => all.Where( r => r.IsUsable ).ToList();

    public MailRule? Rule( Guid? id ) => all.FirstOrDefault( r => r.Id == id );

    public void Reload()
    {
        try
        {
            var saved = AppSettings.GetString( DefaultsKey );
            all = ( saved is null ? null : JsonSerializer.Deserialize<List<MailRule>>( saved, Json ) )
                  ?? new List<MailRule>();
        }
        catch ( Exception )
        {
            all = new List<MailRule>();
        }

        // Sample rules appear only when nothing was loaded. They are not written back until some
        // mutation calls Write.
        if ( all.Count == 0 && ScreenshotMode.IsOn ) all = SampleRules();

        // Sorting here makes list index follow Position order, which Move then relies on when it
        // renumbers.
        all = all.OrderBy( r => r.Position ).ToList();
    }

    public void Save( MailRule rule )
    {
        var index = all.FindIndex( r => r.Id == rule.Id );
        // Unknown ids are ignored rather than added, and an unchanged rule skips both the write
        // and the Changed event.
        if ( index < 0 || all[ index ].SameAs( rule ) )
            return;

        all[ index ] = rule.Copy();
        Write();
    }

    /// <summary>Add a rule and return it with its position set.</summary>
    public MailRule Add( MailRule? rule = null )
    {
        rule ??= new MailRule();
        if ( string.IsNullOrWhiteSpace( rule.Name ) )
            rule.Name = NewName( "New Rule" );
        // The new position is one past the highest Position, not the count, so gaps are tolerated:
        // positions 0, 1 and 4 give the new rule 5.
        rule.Position = all.Count == 0 ? 0 : all.Max( r => r.Position ) + 1;

        all.Add( rule.Copy() );
        Write();
        // Returns the caller's object, not the one stored in the list.
        return rule;
    }

    /// <summary>Duplicate a rule under a new name.</summary>
    public MailRule? Duplicate( Guid id )
    {
        var copy = Rule( id )?.Copy();
        if ( copy is null ) return null;

        // Fresh ids for the rule and for each condition and action keep the duplicate from sharing
        // any id with the original.
        copy.Id = Guid.NewGuid();
        copy.Name = NewName( copy.Title + " Copy" );
        foreach ( var condition in copy.Conditions ) condition.Id = Guid.NewGuid();
        foreach ( var action in copy.Actions ) action.Id = Guid.NewGuid();
        return Add( copy );
    }

    public void Delete( Guid id )
    {
        all.RemoveAll( r => r.Id == id );
        Write();
    }

    public void Move( int from, int to )
    {
        // Out-of-range indices or a move to the same place return without writing.
        if ( from < 0 || from >= all.Count || to < 0 || to >= all.Count || from == to )
            return;

        var rule = all[ from ];
        all.RemoveAt( from );
        all.Insert( to, rule );
        // Renumbers every rule to its index. For example, moving index 0 to 2 in [A, B, C] gives
        // [B, C, A] with positions 0, 1, 2.
        for ( var i = 0; i < all.Count; i++ )
            all[ i ].Position = i;
        Write();
    }

    /// <summary>
    /// Appends the lowest free number from 2 upward: if "New Rule" and "New Rule 2" are taken, the
    /// result is "New Rule 3".
    /// </summary>
    private string NewName( string name )
    {
        var taken = all.Select( r => r.Name ).ToHashSet();
        if ( !taken.Contains( name ) )
            return name;

        var number = 2;
        while ( taken.Contains( $"{name} {number}" ) )
            number++;
        return $"{name} {number}";
    }

    private void Write()
    {
        AppSettings.SetString( DefaultsKey, JsonSerializer.Serialize( all, Json ) );
        Changed?.Invoke( this, EventArgs.Empty );
    }
}

/*
 * Keeps the rules' run history as a JSON file beside the app settings, newest entry first and
 * capped at a fixed size. Reads and writes never throw: a missing or unreadable file gives an
 * empty history, and a failed write leaves the in-memory list as it is. Every change goes through
 * WriteActivity, which also raises the same Changed event the rule list uses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Obdevel.Platform;

internal sealed partial class MailRules
{
    private const int ActivityLimit = 200;

    private static string ActivityFile => Path.Combine( AppSettings.Folder, "RuleActivity.json" );

    private List<RuleActivity> activity = new();

    public IReadOnlyList<RuleActivity> Activity => activity;

    /// <summary>
    /// Called from the constructor. A corrupt file is replaced by an empty history so that the
    /// rules can still load.
    /// </summary>
    private void LoadActivity()
    {
        try
        {
            activity = File.Exists( ActivityFile )
                       ? JsonSerializer.Deserialize<List<RuleActivity>>(
                           File.ReadAllText( ActivityFile ), Json )
                          ?? new List<RuleActivity>()
                       : new List<RuleActivity>();
        }
        catch ( Exception )
        {
            activity = new List<RuleActivity>();
        }
    }

    private void WriteActivity()
    {
        try
        {
            Directory.CreateDirectory( AppSettings.Folder );
            File.WriteAllText( ActivityFile, JsonSerializer.Serialize( activity, Json ) );
        }
        catch ( Exception )
        {
            // Losing the record is better than losing what the rules did.
        }

        // Raised even when the write failed, so views still show the in-memory history.
        Changed?.Invoke( this, EventArgs.Empty );
    }

    /// <summary>Remember what a run did, newest first, capped.</summary>
    public void Record( RuleActivity entry )
    {
        // Example: with 200 entries, inserting makes 201, and the RemoveRange drops the single
        // oldest entry at index 200.
        activity.Insert( 0, entry );
        if ( activity.Count > ActivityLimit )
            activity.RemoveRange( ActivityLimit, activity.Count - ActivityLimit );
        WriteActivity();
    }

    /// <summary>
    /// Passing false restores an entry. An unknown id changes nothing and writes nothing.
    /// </summary>
    public void MarkUndone( Guid id, bool undone = true )
    {
        var entry = activity.FirstOrDefault( a => a.Id == id );
        if ( entry is null )
            return;

        entry.IsUndone = undone;
        WriteActivity();
    }

    public void ClearActivity()
    {
        activity = new List<RuleActivity>();
        WriteActivity();
    }

    /// <summary>The most recent run that involved a rule.</summary>
    public RuleActivity? LastActivity( Guid rule ) =>
        activity.FirstOrDefault( a => a.RuleIds.Contains( rule ) );
}

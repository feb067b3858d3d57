/*
 * Flattens a parsed IMAP BODYSTRUCTURE value into a flat list of leaf parts, each tagged with its
 * dotted section path. Leaves starts a recursive Walk with an empty path and one shared list, so
 * leaves come out in depth-first tree order. Walk descends into multipart containers and reads
 * single parts field by field by position, using Parameters to turn IMAP name/value lists into
 * lookup maps.
 */
using System.Globalization;

namespace Obdevel.Platform;

/// <summary>One leaf part of an IMAP BODYSTRUCTURE tree, with its path
/// ("1", "1.2", …) so bodies can be fetched per part.</summary>
internal sealed record BodyPart(string Section, string Type, string Encoding,
    string Charset, bool IsAttachment, string? Filename = null)
{
    /// <summary>Leaves of a parsed structure, building the path as we
    /// descend.</summary>
    public static List<BodyPart> Leaves(ImapValue structure)
    {
        var leaves = new List<BodyPart>();
        Walk(structure, "", leaves);
        return leaves;
    }

    private static void Walk(ImapValue value, string section, List<BodyPart> leaves)
    {
        var array = value.List;
        // A value that is not a list, or is an empty list, adds no leaf.
        if (array is null || array.Count == 0) return;

        // A multipart starts with nested part lists and then has the subtype string, so TakeWhile
        // stops at that string and never walks the extension data after it.
        if (array[0].List is not null)
        {
            // Multipart: one value per inner part.
            var number = 0;
            foreach (var inner in array.TakeWhile(i => i.List is not null))
            {
                number++;
                // Children are numbered from 1 under the parent path: a root multipart with two
                // children gives "1" and "2", and the second child of child 2 gives "2.2".
                Walk(inner, section.Length == 0 ? number.ToString(CultureInfo.InvariantCulture) : $"{section}.{number}", leaves);
            }
            return;
        }

        // For example, "TEXT" and "PLAIN" become "text/plain".
        var type = array[0].Text?.ToLowerInvariant() + "/" + (array.Count > 1 ? array[1].Text?.ToLowerInvariant() : "");
        var parameters = array.Count > 2 ? Parameters(array[2]) : new();
        var encoding = array.Count > 5 ? array[5].Text?.ToLowerInvariant() ?? "7bit" : "7bit";
        // Scans from position 7 onward for the first list headed by attachment or inline.
        var disposition = array.Skip(7).Select(i => i.List).FirstOrDefault(l => l is { Count: >= 1 } &&
            l[0].Text is { } d && (d.Equals("attachment", StringComparison.OrdinalIgnoreCase) || d.Equals("inline", StringComparison.OrdinalIgnoreCase)));
        var dispositionName = disposition?[0].Text?.ToLowerInvariant();
        var named = parameters.ContainsKey("name") || disposition is { Count: >= 2 } && Parameters(disposition[1]).ContainsKey("filename");
        // For example, image/png with a name parameter and no disposition counts as an attachment,
        // while text/plain with a filename does not.
        var attachment = dispositionName == "attachment"
            || named && !type.StartsWith("text/", StringComparison.Ordinal) && dispositionName != "inline";
        var filename = (disposition is { Count: >= 2 } ? Parameters(disposition[1]).GetValueOrDefault("filename") : null)
            ?? parameters.GetValueOrDefault("name");

        // A single-part message reaches here with an empty path, but its body is still addressed
        // as section "1".
        leaves.Add(new BodyPart(section.Length == 0 ? "1" : section, type, encoding,
            parameters.GetValueOrDefault("charset"), attachment,
            filename is null ? null : MimeText.DecodeWords(filename)));
    }

    /// <summary>A parameter list (name value pairs) as a case-insensitive
    /// map.</summary>
    private static Dictionary<string, string> Parameters(ImapValue value)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var list = value.List ?? [];
        // Reads pairs two at a time, so an odd trailing key is dropped, and a repeated key keeps
        // its last value.
        for (var i = 0; i + 1 < list.Count; i += 2)
            if (list[i].Text is { } key) map[key.ToLowerInvariant()] = list[i + 1].Text ?? "";
        return map;
    }
}

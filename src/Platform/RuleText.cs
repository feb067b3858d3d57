/*
 * Text helpers for rules: joining phrases into an English list, capitalizing the first letter, and
 * compiling user-entered patterns into a cache. Patterns compile case-insensitive with a 200-ms
 * match timeout, and a pattern that fails to compile is cached as null so it isn't compiled again.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Obdevel.Platform;

internal static class RuleText
{
    public static string List( IReadOnlyList<string> items, string conjunction )
    {
        // Example: ["a", "b", "c"] with "or" gives "a, b, or c", using a serial comma.
        return items.Count switch
        {
            0 => "",
            1 => items[ 0 ],
            2 => $"{items[ 0 ]} {conjunction} {items[ 1 ]}",
            var n => string.Join( ", ", items.Take( n - 1 ) ) + ", " + conjunction + " " + items[ n - 1 ],
        };
    }

    public static string Capitalized( string text ) =>
        text.Length == 0 ? text : char.ToUpper( text[ 0 ], CultureInfo.CurrentCulture ) + text.Substring( 1 );

    private static readonly Dictionary<string, Regex?> Patterns = new();

    public static Regex? Pattern( string value )
    {
        // The cache is static and shared, so every lookup and insert happens under its lock.
        lock ( Patterns )
        {
            if ( Patterns.TryGetValue( value, out var cached ) )
                return cached;

            Regex? compiled;
            try
            {
                compiled = new Regex(
                    value,
                    RegexOptions.IgnoreCase,
                    System.TimeSpan.FromMilliseconds( 200 ) );
            }
            catch ( System.ArgumentException )
            {
                compiled = null;
            }

            // The whole cache is emptied once it holds more than 200 entries, and it refills as
            // patterns are requested.
            if ( Patterns.Count > 200 ) Patterns.Clear();
            Patterns[ value ] = compiled;
            return compiled;
        }
    }
}

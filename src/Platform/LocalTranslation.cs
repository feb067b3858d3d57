using System.Globalization;

namespace Obdevel.Platform;

/// <summary>The languages the local translation models cover, by name.</summary>
internal static class LocalTranslation
{
    /// <summary>A language's English name from its ISO code ("cs" is "Czech"); an unknown code shows as itself.</summary>
    public static string NameOf(string code)
    {
        try { return CultureInfo.GetCultureInfo(code).EnglishName; }
        catch (CultureNotFoundException) { return code; }
    }
}

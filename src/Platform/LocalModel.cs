using System.Text.Json.Serialization;

namespace Obdevel.Platform;

/// <summary>One file of a local model. <c>Location</c> is a committed-repo-relative path for
/// built-in models, or a URL for downloadable ones.</summary>
internal sealed record LocalModelFile(string Kind, string Name, string Location, string Hash, long Size);

/// <summary>One trained direction — a model from side to side. Besides the weights, it carries the
/// vocabularies, tokenizer data and WordSpaces it needs to translate, so it is self-contained and
/// downloadable on its own.</summary>
internal sealed record LocalDirection(string From, string To, string Version, List<LocalModelFile> Files)
{
    /// <summary>
    /// Derived from the file list, so it is kept out of the JSON and can never disagree with the
    /// files. An empty list gives 0, and Enumerable.Sum over long throws OverflowException rather
    /// than wrapping.
    /// </summary>
    [JsonIgnore]
    public long Size => Files.Sum(f => f.Size);

    /// <summary>Identifies the direction on the model server, which hosts each one in its own repo.</summary>
    [JsonIgnore]
    public string Key => $"{From}-{To}";
}

/// <summary>One enabled language. The English side is the language itself: <c>Cs→En</c> is sentence
/// alignment plus <see cref="FromEnglish"/>, and <c>En→Cs</c> is sentence alignment plus
/// <see cref="ToEnglish"/>. The two directions stand on their own — each answers to its own score on
/// the held-out split — and may sit in different bands.</summary>
/// <param name="Code">The ISO code — also the locale, since the locales and the models share one key.</param>
internal sealed record LocalLanguage(string Code, LocalDirection FromEnglish, LocalDirection ToEnglish)
{
    /// <summary>The bytes the language costs — what it adds to the installed size.</summary>
    public long Size => FromEnglish.Size + ToEnglish.Size;
    /// <summary>
    /// Always yields FromEnglish first, then ToEnglish, and builds a new collection on each access.
    /// </summary>
    public IEnumerable<LocalDirection> Directions => [FromEnglish, ToEnglish];
    /// <summary>
    /// Looked up from Code on every access rather than stored, so the record carries only the code.
    /// </summary>
    public string Name => LocalTranslation.NameOf(Code);
}

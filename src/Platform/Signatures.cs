using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Obdevel.Platform;

/// One reusable signature with a name, kept in an account's list.
internal sealed class SavedSignature
{
  public static string NewName(List<SavedSignature> list)
  {
    var taken = list.Select(s => s.Name).ToHashSet();
    // Starts counting from one past the list length and steps up past any taken name, so with
    // "Signature 2" and "Signature 3" taken in a list of two it returns "Signature 4".
    var n = list.Count + 1;
    while (taken.Contains("Signature " + n)) n++;
    return "Signature " + n;
  }
  /// The markup, when the signature was saved formatted.
  public string? Html { get; set; }

  public Guid Id { get; set; } = Guid.NewGuid();
  public string Name { get; set; } = "";
  public List<SignaturePiece> Pieces { get; set; } = new();
  /// All the words, joined.
  [JsonIgnore]
  public string Text => SignaturePiece.PlainText(Pieces);
  [JsonIgnore]
  public bool IsEmpty => Text.Trim().Length == 0;

  [JsonIgnore]
  public string Title =>
    Name.Trim().Length == 0 ? "Untitled" : Name.Trim();

  public const string DefaultName = "Signature";
}

/// One signature piece: a run of words with its style, a picture, or a divider.
internal sealed class SignaturePiece
{
  /// The largest a picture is shown at.
  public const double LargestWidth = 320, LargestHeight = 160;

  /// The limits for resizing a picture.
  public const double LargestResizeWidth = 480, LargestResizeHeight = 240, SmallestResize = 16;

  /// A thin line between sections, since there's no ruler to draw one with.
  public const string DividerHtml =
    "<hr style=\"border:0;border-top:1px solid #d0d0d0;margin:8px 0\">";
  public string Text { get; set; } = "";
  public bool IsBold { get; set; }
  public bool IsItalic { get; set; }
  public bool IsUnderlined { get; set; }
  public string? Color { get; set; }
  public string? Link { get; set; }
  /// The font size.  
  public double? Size { get; set; }
  /// A font, as its name.  
  public string? Font { get; set; }
  /// Strikethrough.  
  public bool? Strike { get; set; }
  /// A background color.  
  public string? Highlight { get; set; }
  public string? Align { get; set; }
  /// The picture's bytes.  
  public byte[]? Picture { get; set; }
  public double Width { get; set; }
  public double Height { get; set; }
  /// The picture's web address, if it has one.  
  public string? PictureURL { get; set; }
  [JsonIgnore]
  public bool IsStruck => Strike == true;
  [JsonIgnore]
  public bool IsDivider => Divider == true;
  [JsonIgnore]
  public string? WebPictureAddress =>
    PictureURL is { } u && Uri.TryCreate(u, UriKind.Absolute, out var d)
      && (d.Scheme == "https" || d.Scheme == "http")
      ? u : null;
  [JsonIgnore]
  public bool IsStyled =>
    Picture != null || IsBold || IsItalic || IsUnderlined || Color != null
    || Link != null || Size != null || Font != null || IsStruck
    || Highlight != null || Align != null || IsDivider;
  /// Whether this piece is a thin line between sections.
  public bool? Divider { get; set; }
  /// <summary>
  /// A shallow copy: the Picture array is shared with the original, while string edits on the copy
  /// stay separate.
  /// </summary>
  public SignaturePiece Copy() => (SignaturePiece)MemberwiseClone();
  /// All the words, joined. Each picture or divider shows as one placeholder character.  
  public static string PlainText(IEnumerable<SignaturePiece> pieces)
    => string.Concat(pieces.Select(p =>
      p.Picture != null || p.IsDivider ? Signatures.PictureMark.ToString() : p.Text));

  /// Encoded for use as an attribute value.  
  private static string Attribute(string text)
    => WebUtility.HtmlEncode(text).Replace("\"", "%22");

  /// Markup to show the pieces, and the pictures it needs attached. `render` turns
  /// a line of unlinked words into markup.  
  public static (string Html, List<OutgoingAttachment> Inline) Html(
    List<SignaturePiece> all, Func<string, string> render)
  {
    var pieces = Trimmed(all);
    /// The pictures to send along inline.  
    var inline = new List<OutgoingAttachment>();
    var lines = new List<Line> { new() };
    void Separate(string html, string? align)
    {
      /// Nothing more goes on a divider's line.  
      if (lines[^1].IsDivider) lines.Add(new());
      lines[^1].Html += html;
      if (lines[^1].Align == null) lines[^1].Align = align;
    }
    string Inline(byte[] data)
    {
      var attachment = InlinePicture(data, "logo");
      inline.Add(attachment);
      // InlineId is wrapped in angle brackets, as a Content-ID header value is; the cid: reference
      // drops the first and last character to take them off.
      return "cid:" + attachment.InlineId![1..^1];
    }
    foreach (var piece in pieces)
    {
      if (piece.IsDivider)
      {
        /// On a line of its own, taking the place of an empty one.  
        if (lines[^1].Html.Length > 0 || lines[^1].IsDivider) lines.Add(new());
        // Replaces the current line rather than appending, so an empty trailing line is reused for
        // the divider instead of leaving a blank line before it.
        lines[^1] = new Line { Html = DividerHtml, IsDivider = true };
        continue;
      }
      if (piece.Picture is { } data)
      {
        /// By its address, when there is one; or as an inline attachment.  
        var image = piece.WebPictureAddress is { } address
          ? Attribute(address)
          : Inline(data);
        // Sizes are rounded to whole pixels, so 120.6 by 40.4 becomes width 121, height 40.
        var body = $"<img src=\"{image}\" width=\"{(int)Math.Round(piece.Width)}\" "
          + $"height=\"{(int)Math.Round(piece.Height)}\" alt=\"\" style=\"border:0;vertical-align:middle\">";
        Separate(piece.Link != null
          ? $"<a href=\"{Attribute(piece.Link)}\">{body}</a>" : body, piece.Align);
        continue;
      }
      var style = piece.StyleAttribute;
      var lines_ = piece.Text.Split('\n');
      for (var i = 0; i < lines_.Length; i++)
      {
        if (i > 0)
        {
          /// The first break after a divider is the end of the divider's own line.  
          if (lines[^1].IsDivider && !lines[^1].HasBreak) lines[^1].HasBreak = true;
          else lines.Add(new());
        }
        if (lines_[i].Length == 0)
        {
          /// An empty line in the middle takes the piece's alignment.  
          if (i > 0 && i < lines_.Length - 1 && lines[^1].Align == null
            && !lines[^1].IsDivider) lines[^1].Align = piece.Align;
          continue;
        }
        /// Linked words are only encoded.  
        var s = piece.Link == null
          ? render(lines_[i])
          : WebUtility.HtmlEncode(lines_[i]).Replace("  ", " &nbsp;");
        if (piece.Link != null) s = $"<a href=\"{Attribute(piece.Link)}\"{style}>{s}</a>";
        /// Only where there is something to style.  
        else if (style.Length > 0 && lines_[i].Trim().Length > 0)
          s = $"<span{style}>{s}</span>";
        Separate(s, piece.Align);
      }
    }
    /// A block per line when any line is aligned.  
    if (lines.Any(l => l.Align != null))
      return (string.Concat(lines.Select(l => l.IsDivider ? l.Html
        : $"<div{(l.Align != null ? " style=\"text-align:" + l.Align + "\"" : "")}>"
          + (l.Html.Length == 0 ? "<br>" : l.Html) + "</div>")), inline);
    var sb = new System.Text.StringBuilder();
    for (var i = 0; i < lines.Count; i++)
    {
      /// A break between two lines, but not next to a divider.  
      if (i > 0 && !lines[i].IsDivider && !lines[i - 1].IsDivider) sb.Append("<br>");
      sb.Append(lines[i].Html);
    }
    return (sb.ToString(), inline);
  }

  /// A picture, as a file to send inline.  
  public static OutgoingAttachment InlinePicture(byte[] data, string name)
  {
    /// JPEG starts with FF D8; anything else is taken for PNG.  
    var jpeg = data.Length > 1 && data[0] == 0xFF && data[1] == 0xD8;
    return new OutgoingAttachment(name + (jpeg ? ".jpg" : ".png"),
      jpeg ? "image/jpeg" : "image/png", data)
    { InlineId = "<signature-" + Guid.NewGuid().ToString().ToLowerInvariant() + "@obdevel>" };
  }

  /// One line of the markup.  
  private sealed class Line
  {
    public string Html = "";
    public string? Align;
    public bool IsDivider;
    /// Whether a divider's line has already taken its break.  
    public bool HasBreak;
  }

  /// How this word shows, as in the editor.  
  [JsonIgnore]
  public string StyleAttribute
  {
    get
    {
      var css = new List<string>();
      if (IsBold) css.Add("font-weight:bold");
      if (IsItalic) css.Add("font-style:italic");
      /// One `text-decoration` has to hold both.  
      var decoration = new[] { IsUnderlined ? "underline" : null,
        IsStruck ? "line-through" : null }.Where(d => d != null).ToList();
      if (decoration.Count > 0) css.Add("text-decoration:" + string.Join(" ", decoration));
      if (Color is { } color) css.Add("color:" + color);
      if (Highlight is { } highlight) css.Add("background-color:" + highlight);
      if (Size is { } size) css.Add($"font-size:{(int)Math.Round(size)}px");
      // An unlisted font gives no stack, so no font-family is written for it.
      if (SignatureFonts.Stack(Font) is { } stack) css.Add("font-family:" + stack);
      return css.Count == 0 ? "" : " style=\"" + string.Join(";", css) + "\"";
    }
  }

  /// No blank space at either end.  
  private static List<SignaturePiece> Trimmed(List<SignaturePiece> all)
  {
    // Works on copies so trimming the text never changes the caller's saved pieces.
    var pieces = all.Select(p => p.Copy()).ToList();
    // Pictures and dividers stop trimming: they are never removed as blank. For example, pieces "
    // \n", "Ann " become just "Ann".
    while (pieces.Count > 0 && pieces[0].Picture == null && !pieces[0].IsDivider)
    {
      var t = pieces[0].Text.TrimStart();
      if (t.Length == 0) pieces.RemoveAt(0); else { pieces[0].Text = t; break; }
    }
    while (pieces.Count > 0 && pieces[^1].Picture == null && !pieces[^1].IsDivider)
    {
      var t = pieces[^1].Text.TrimEnd();
      if (t.Length == 0) pieces.RemoveAt(pieces.Count - 1); else { pieces[^1].Text = t; break; }
    }
    return pieces;
  }
}

/// What fonts the editor offers, each with its CSS font stack.
internal static class SignatureFonts
{
  /// Each by its name, with fallbacks for systems that lack it.  
  public static readonly (string Family, string Stack)[] All = new[]
  {
    ("Arial", "Arial,Helvetica,sans-serif"),
    ("Helvetica", "Helvetica,Arial,sans-serif"),
    ("Arial Black", "'Arial Black',Arial,sans-serif"),
    ("Arial Narrow", "'Arial Narrow',Arial,sans-serif"),
    ("Georgia", "Georgia,'Times New Roman',serif"),
    ("Times New Roman", "'Times New Roman',Times,serif"),
    ("Verdana", "Verdana,Geneva,sans-serif"),
    ("Trebuchet MS", "'Trebuchet MS',Helvetica,sans-serif"),
    ("Tahoma", "Tahoma,Geneva,sans-serif"),
    ("Courier New", "'Courier New',Courier,monospace"),
    ("Comic Sans MS", "'Comic Sans MS','Comic Sans',cursive"),
  };

  /// The listed name matching one in any case.  
  public static string? Family(string? name)
    => name == null ? null
      : All.FirstOrDefault(f => f.Family.Equals(name, StringComparison.OrdinalIgnoreCase)).Family;


  /// The font stack for a name, or none when it is not listed.  
  public static string? Stack(string? name)
    => name == null ? null
      : All.FirstOrDefault(f => f.Family.Equals(name, StringComparison.OrdinalIgnoreCase)).Stack;
}

/// An account's signatures: a list the editor lets you edit, make the default,
/// rename and delete, and the choice of one for replies.
internal static class Signatures
{
  /// One picture among the words, as a single character.
  public const char PictureMark = '\uFFFC';

  /// Fires when an account's signatures change, so a compose already open shows it.
  public static event EventHandler<Guid>? Changed;

  /// <summary>
  /// Keys use the account id in upper case, so the same account always reads and writes the same
  /// setting.
  /// </summary>
  private static string Id(Guid account) => account.ToString().ToUpperInvariant();
  private static string ListKey(Guid account) => "signature.list." + Id(account);
  private static string LegacyKey(Guid account) => "signature." + Id(account);

  internal static readonly JsonSerializerOptions Json = new()
  {
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
  };

  /// All of them, falling back to the single text kept before, as one.
  public static List<SavedSignature> All(Guid? account)
  {
    if (account is not { } a) return new();
    // Unreadable JSON falls through to the single text stored under the older key.
    if (AppSettings.GetString(ListKey(a)) is { } saved)
      try
      {
        if (JsonSerializer.Deserialize<List<SavedSignature>>(saved, Json) is { } list)
          return list;
      }
      catch (JsonException) { }
    var text = AppSettings.GetString(LegacyKey(a)) ?? "";
    // The fallback signature takes the account's id, matching the id Save and Add give to the
    // first signature of an empty list.
    return text.Length == 0 ? new()
      : new() { new SavedSignature { Id = a, Name = SavedSignature.DefaultName,
        Pieces = { new SignaturePiece { Text = text } } } };
  }

  public static List<SavedSignature> Usable(Guid? account) => All(account).Where(s => !s.IsEmpty).ToList();

  public static SavedSignature? Signature(Guid? id, Guid? account) => id is { } i ? All(account).FirstOrDefault(s => s.Id == i) : null;
  /// The default one, which is the first, unless it is empty.  
  /// For new mail only: a reply is settled by <see cref="Preferred(Guid?,bool)"/>.  
  public static SavedSignature? Preferred(Guid? account)
  {
    var it = All(account).FirstOrDefault();
    return it is { IsEmpty: false } ? it : null;
  }

  /// What replies are signed with, as set in the settings.  
  public static ReplyChoice RepliesUse(Guid? account)
  {
    if (account is not { } a) return ReplyChoice.Same;
    // Any stored value that is neither "none" nor a Guid is treated as signing replies like new
    // mail.
    return AppSettings.GetString(ReplyKey(a)) switch
    {
      null => ReplyChoice.Same,
      "none" => ReplyChoice.None,
      var id when Guid.TryParse(id, out var set) => new ReplyChoice(false, set),
      _ => ReplyChoice.Same,
    };
  }

  public static void SetRepliesUse(ReplyChoice choice, Guid account)
  {
    // Storing null for the Same choice leaves nothing set, which RepliesUse reads back as Same.
    AppSettings.SetString(ReplyKey(account),
      choice.IsNone ? "none" : choice.SignatureId is { } set ? set.ToString().ToUpperInvariant()
      : null);
    Changed?.Invoke(null, account);
  }

  private static string ReplyKey(Guid account) => "signature.replies." + Id(account);

  /// The one a message is signed with: for a reply, the one chosen for replies (none when
  /// that is none), falling back to the default when it is missing or empty; else the default.  
  public static SavedSignature? Preferred(Guid? account, bool isReply)
  {
    if (isReply)
    {
      var choice = RepliesUse(account);
      if (choice.IsNone) return null;
      // A reply signature that was deleted or emptied falls back to the default rather than
      // signing with nothing.
      if (Signature(choice.SignatureId, account) is { IsEmpty: false } used) return used;
    }
    return Preferred(account);
  }

  /// The one whose block a body contains, the longest first.  
  public static SavedSignature? Found(string body, Guid? account)
    => Usable(account).Select(s => (s, block: Block(s)))
      .Where(x => x.block != null
        && (body.Contains(x.block!, StringComparison.Ordinal)
          || body.Contains(WithoutPictures(x.block!), StringComparison.Ordinal)))
      .OrderByDescending(x => x.block!.Length)
      .Select(x => x.s).FirstOrDefault();

  public static void SaveAll(List<SavedSignature> list, Guid account)
  {
    AppSettings.SetString(ListKey(account),
      JsonSerializer.Serialize(list, Json));
    // The first signature's words are also kept under the older key, so a reader of that key still
    // sees the default.
    AppSettings.SetString(LegacyKey(account), list.FirstOrDefault()?.Text ?? "");
    Changed?.Invoke(null, account);
  }

  public static void Save(List<SignaturePiece> pieces, Guid account, Guid? id = null)
  {
    var list = All(account);
    // Without an id the first, default signature is the one replaced.
    var index = id is { } i ? list.FindIndex(s => s.Id == i) : (list.Count > 0 ? 0 : -1);
    if (index >= 0)
    {
      list[index].Pieces = pieces;
      // New pieces make any saved markup stale, so it is dropped and sending rebuilds markup from
      // the pieces.
      list[index].Html = null;
    }
    else if (list.Count == 0) list.Add(new SavedSignature { Id = id ?? account,
      Name = SavedSignature.DefaultName, Pieces = pieces });
    else list.Add(
      new SavedSignature {
        Id = id ?? Guid.NewGuid(), Name = SavedSignature.NewName(list),
        Pieces = pieces });
    SaveAll(list, account);
  }

  public static SavedSignature Add(Guid account)
  {
    var list = All(account);
    if (list.Count == 0) list.Add(new SavedSignature { Id = account,
      Name = SavedSignature.DefaultName });
    // A new list first gets a default at the front, so the added one is never the default.
    var signature = new SavedSignature { Name = SavedSignature.NewName(list) };
    list.Add(signature);
    SaveAll(list, account);
    return signature;
  }

  /// A formatted one's markup, keeping its words in sync with it.  
  public static void SaveHtml(string html, Guid account, Guid id,
    List<SignaturePiece>? pieces = null)
  {
    var list = All(account);
    // Blank markup is stored as null; without new pieces the words are then cleared too, so the
    // signature counts as empty.
    html = string.IsNullOrWhiteSpace(html) ? null : html;
    var index = list.FindIndex(s => s.Id == id);
    if (index >= 0)
    {
      list[index].Html = html;
      if (pieces != null) list[index].Pieces = pieces;
      else if (html == null) list[index].Pieces = new();
    }
    else list.Add(
      new SavedSignature {
        Id = id, Name = list.Count == 0 ? SavedSignature.DefaultName : SavedSignature.NewName(list),
        Pieces = pieces ?? new(), Html = html });
    SaveAll(list, account);
  }
  public static void Rename(Guid id, string name, Guid account)
  {
    var list = All(account);
    if (list.FirstOrDefault(s => s.Id == id) is { } signature)
    {
      signature.Name = name;
      SaveAll(list, account);
    }
  }

  public static void MakeDefault(Guid id, Guid account)
  {
    var list = All(account);
    var i = list.FindIndex(s => s.Id == id);
    // Index 0 is already the default and -1 means not found; both leave the list unsaved.
    if (i > 0)
    {
      var signature = list[i];
      list.RemoveAt(i);
      list.Insert(0, signature);
      SaveAll(list, account);
    }
  }

  public static void Delete(Guid id, Guid account)
    => SaveAll(All(account).Where(s => s.Id != id).ToList(), account);

  /// The words as appended: two dashes and a space, then the words under them.
  public static string? Block(SavedSignature? signature)
  {
    var text = (signature?.Text ?? "").Trim();
    // "-- " with a trailing space is the usual plain-text signature separator.
    return text.Length == 0 ? null : "-- \n" + text;
  }

  /// One without its pictures in it, for finding an old copy of one.  
  public static string WithoutPictures(string text)
    => text.Contains(PictureMark) ? text.Replace(PictureMark.ToString(), "") : text;

  /// What's put on a message: its markup and its pictures, and the words under a
  /// line of dashes.  
  public static (string Html, List<OutgoingAttachment> Inline, string Text)
    Sending(SavedSignature signature)
  {
    /// The plain-text copy, without pictures.  
    var text = "-- \n" + WithoutPictures(signature.Text).Trim();
    // Saved markup is sent as it is; otherwise markup is built from the pieces, with plain lines
    // encoded and then linkified.
    if (signature.Html is { } markup)
    {
      var sent = SignatureHtml.ForSending(markup);
      return (sent.Html, sent.Pictures, text);
    }
    var built = SignaturePiece.Html(signature.Pieces,
      line => MailLinks.Linkify(WebUtility.HtmlEncode(line)).Replace("  ", " &nbsp;"));
    return (built.Html, built.Inline, text);
  }

  /// The markup under a dash line, marked as the signature.  
  public static string HtmlBlock(string html)
    => "<br><div class=\"obdevel-signature\">-- <br>" + html + "</div>";

  /// How a reply is signed: as new mail, by none, or by a chosen one.  
  public readonly record struct ReplyChoice(bool IsNone, Guid? SignatureId)
  {
    public static ReplyChoice Same => new(false, null);
    public static ReplyChoice None => new(true, null);
    public bool IsSame => !IsNone && SignatureId == null;
  }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Obdevel.Notes;
using Obdevel.Platform;

namespace Obdevel.Bookmarks;

/// <summary>The bookmarks, kept locally (Bookmarks/bookmarks.json): the web URLs and emails
/// saved by the user. Email moves between mailboxes, so a bookmark snapshots the metadata and
/// is reconciled by Message-ID when clicked.</summary>
sealed class BookmarkBook
{
    public static BookmarkBook Shared { get; } = new BookmarkBook();

    public event EventHandler Changed;
    /// <summary>A saved email was clicked: Shell opens its mail tab and selects it.</summary>
    public static event EventHandler<MessageSummary> EmailRequested;

    static readonly string FilePath = Path.Combine(AppSettings.Folder, "Bookmarks", "bookmarks.json");
    static readonly HttpClient Http = MakeHttp();

    readonly List<Bookmark> bookmarks;

    BookmarkBook()
    {
        bookmarks = PageKit.Load<List<Bookmark>>(FilePath) ?? new List<Bookmark>();
    }

    public Bookmark Find(Guid id)
    {
        return bookmarks.FirstOrDefault(b => b.Id == id);
    }

    /// <summary>Bookmarks matching the keyword search (every word must appear, in title, link,
    /// note, or a saved email's sender) within the chosen filter, newest first.</summary>
    public List<Bookmark> Matching(string query, BookmarkFilter filter)
    {
        // Sorting happens before filtering, so both the filtered list and the search result stay
        // newest first.
        List<Bookmark> inScope = bookmarks.OrderByDescending(b => b.Added).Where(b => filter switch
        {
            BookmarkFilter.Links => b.IsLink,
            BookmarkFilter.Emails => !b.IsLink,
            _ => true,
        }).ToList();
        string[] words = PageKit.Words(query);
        // An empty or blank query returns everything in scope, without searching.
        if (words.Length == 0) return inScope;
        return inScope.Where(b =>
        {
            // Fields are joined with newlines so a query word cannot match across the end of one
            // field and the start of the next.
            string text = string.Join("\n", b.Title, b.Url ?? "", b.Note, b.Mail?.SenderName ?? "", b.Mail?.SenderEmail ?? "");
            return words.All(w => PageKit.Contains(text, w));
        }).ToList();
    }

    /// <summary>The URL to save for a typed address, or null when the text is not a valid web
    /// address: it must have a dotted host (or be localhost) and no spaces.</summary>
    public static Uri Url(string text)
    {
        text = text.Trim();
        if (text.Length == 0 || text.Contains(' ')) return null;
        string full = text.Contains("://", StringComparison.Ordinal) ? text : "https://" + text;
        if (!Uri.TryCreate(full, UriKind.Absolute, out Uri uri) || uri.Host.Length == 0) return null;
        // Dotless hosts other than localhost are refused, so a single typed word is not taken as a
        // host.
        if (!uri.Host.Contains('.') && uri.Host != "localhost") return null;
        return uri;
    }

    /// <summary>Bookmarks a web URL; an existing bookmark with the same URL wins and is
    /// returned. A typed title names it; otherwise the page's <title> is fetched after saving.</summary>
    public Bookmark AddLink(Uri url, string title = null)
    {
        string address = url.OriginalString;
        Bookmark existing = bookmarks.FirstOrDefault(b => b.Url == address);
        if (existing != null) return existing;
        // The host stands in as the title until the page title arrives. IdnHost gives the punycode
        // form, and the full address is used when there is no host.
        Bookmark bookmark = new Bookmark { Title = title ?? (url.IdnHost is { Length: > 0 } host ? host : address), Url = address };
        bookmarks.Add(bookmark);
        Save();
        Changed?.Invoke(this, EventArgs.Empty);
        if (title == null) _ = NameFromPage(bookmark.Id, url);
        return bookmark;
    }

    /// <summary>Names a link bookmark from the page's own <title>, quietly; the host or URL
    /// stays when the page has none or the fetch fails.</summary>
    async Task NameFromPage(Guid id, Uri url)
    {
        // This runs without being awaited after the bookmark is saved, so the id is looked up
        // again. If the bookmark was deleted meanwhile, Update does nothing.
        if (await PageTitle(url) is string pageTitle)
            Update(id, b => b.Title = pageTitle);
    }

    static HttpClient MakeHttp()
    {
        // Shared by every title fetch: one connection pool and one DNS answer, so a burst of
        // saves to the same host does not pay the TLS handshake per fetch.
        HttpClient client = new() { Timeout = TimeSpan.FromSeconds(8) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (Windows NT 10.0; Win64; x64) Obdevel.email");
        return client;
    }

    /// <summary>The page's <title> text, or null. Only the first <c>200 KB</c> are read.</summary>
    static async Task<string> PageTitle(Uri url)
    {
        try
        {
            using HttpRequestMessage request = new(HttpMethod.Get, url);
            request.Headers.Accept.ParseAdd("text/html");
            using HttpResponseMessage response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
            await using Stream stream = await response.Content.ReadAsStreamAsync();
            byte[] buffer = new byte[200_000];
            int read = 0;
            // The loop reads until the buffer is full or the stream ends, because one ReadAsync
            // may return fewer bytes than asked for.
            while (read < buffer.Length)
            {
                int n = await stream.ReadAsync(buffer.AsMemory(read));
                if (n == 0) break;
                read += n;
            }
            // The bytes are decoded as UTF-8 whatever charset the page declares, and a cut at 200
            // KB may split the last character.
            string html = System.Text.Encoding.UTF8.GetString(buffer, 0, read);
            // The pattern runs over at most the first 200 KB, so a page whose title tag ends past
            // that cut gives no match and keeps its host name. Singleline lets a title span line
            // breaks, and the lazy group stops at the first closing tag.
            Match match = System.Text.RegularExpressions.Regex.Match(html, @"<title[^>]*>(.*?)</title>", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline);
            if (!match.Success) return null;
            // Entities are decoded before the whitespace runs are collapsed to single spaces, so a
            // title made only of blanks or decoded spaces becomes empty and yields null.
            string text = string.Join(" ", System.Net.WebUtility.HtmlDecode(match.Groups[1].Value).Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
            return text.Length == 0 ? null : text;
        }
        catch (Exception) { return null; }
    }

    public bool IsBookmarked(MessageSummary message)
    {
        return bookmarks.Any(b => Matches(b.Mail, message));
    }

    /// <summary>Bookmarks the messages, or removes their bookmarks when all of them are already
    /// bookmarked: one e-mail toggles one bookmark, an e-mail-chain (a thread) toggles all.</summary>
    public void Toggle(IReadOnlyList<MessageSummary> messages)
    {
        // Every message must already be bookmarked to remove them. With a partly bookmarked
        // thread, only the missing ones are added, so one click never removes some and adds
        // others.
        if (messages.All(IsBookmarked))
            bookmarks.RemoveAll(b => messages.Any(m => Matches(b.Mail, m)));
        else
            foreach (MessageSummary message in messages.Where(m => !IsBookmarked(m)))
                bookmarks.Add(new Bookmark
                {
                    Title = message.Subject.Length == 0 ? "(No Subject)" : message.Subject,
                    Mail = new Bookmark.Email
                    {
                        MessageId = message.MessageId, AccountId = message.AccountId, MailboxPath = message.MailboxPath,
                        Uid = message.Uid, Subject = message.Subject, SenderName = message.From.Name,
                        SenderEmail = message.From.Email, Date = message.Date, Snippet = message.Snippet,
                    },
                });
        Save();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    static bool Matches(Bookmark.Email email, MessageSummary message)
    {
        if (email == null) return false;
        // The Message-ID is compared only when both sides carry one. Otherwise the saved place
        // (account, mailbox, UID) must match, and that stops matching once the message moves.
        if (email.MessageId != null && message.MessageId != null)
            return email.MessageId == message.MessageId;
        return email.AccountId == message.AccountId && email.MailboxPath == message.MailboxPath && email.Uid == message.Uid;
    }

    /// <summary>The message a bookmark stands for: its Message-ID anywhere, then its saved place.</summary>
    public static MessageSummary Message(Bookmark.Email email)
    {
        MessageStore store = MessageStore.Shared;
        string id = email.MessageId;
        if (id != null)
        {
            // Candidates come from a subject-word search and are then filtered by exact
            // Message-ID. A message whose subject changed is not found here and falls back to the
            // saved place.
            List<MessageSummary> matches = store.Search(PageKit.Words(email.Subject), int.MaxValue).Where(m => m.MessageId == id).ToList();
            // The saved account is preferred when the same Message-ID exists in several accounts,
            // for example a message both sent and received.
            MessageSummary found = matches.FirstOrDefault(m => m.AccountId == email.AccountId) ?? matches.FirstOrDefault();
            if (found != null) return found;
        }
        try
        {
            // An account that no longer exists returns null before its store is touched.
            return AccountStore.Shared.Accounts.Any(a => a.Id == email.AccountId) ? store.Find(email.AccountId, email.MailboxPath, email.Uid) : null;
        }
        catch (Exception) { return null; } // the account's database cannot be opened right now
    }

    /// <summary>Opens a bookmarked e-mail in its mail tab; false when it cannot be found anywhere.</summary>
    public static bool Show(Bookmark.Email email)
    {
        MessageSummary message = Message(email);
        if (message == null) return false;
        EmailRequested?.Invoke(null, message);
        return true;
    }

    /// <summary>Changes one bookmark (title, note) and saves; no-op for an unknown id.</summary>
    public void Update(Guid id, Action<Bookmark> change)
    {
        Bookmark bookmark = Find(id);
        if (bookmark == null) return;
        change(bookmark);
        Save();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Delete(Guid id)
    {
        if (bookmarks.RemoveAll(b => b.Id == id) > 0)
        {
            Save();
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    void Save()
    {
        PageKit.Save(FilePath, bookmarks);
    }
}

using System.Net;
using System.Net.Sockets;
using System.Text;
using Obdevel.Bookmarks;
using Obdevel.Platform;
using Xunit;

namespace Obdevel.Tests.People;

public class BookmarkBookTests
{
    readonly BookmarkBook book = BookmarkBook.Shared;

    /// <summary>Serves one HTML page on 127.0.0.1 and returns its address.</summary>
    static Uri ServePage(string html)
    {
        // Port 0 lets the system choose a free port; it is read back from LocalEndpoint for the
        // URL.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // Runs in the background and serves one connection only, after which the listener stops.
        _ = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            using var stream = client.GetStream();
            var request = new StringBuilder();
            var buffer = new byte[4096];
            // Reads until the blank line that ends the HTTP request headers; the request itself is
            // never inspected.
            while (!request.ToString().Contains("\r\n\r\n"))
            {
                int n = await stream.ReadAsync(buffer);
                // Zero bytes means the client closed the connection before finishing its headers.
                if (n == 0) break;
                request.Append(Encoding.ASCII.GetString(buffer, 0, n));
            }
            var body = Encoding.UTF8.GetBytes(html);
            // Content-Length is the byte count of the UTF-8 body, not its character count.
            await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n"));
            await stream.WriteAsync(body);
            listener.Stop();
        });
        return new Uri($"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/report");
    }

    [Fact]
    public async Task LinkIsSavedUnderItsPageTitleThenFilteredAndRemoved()
    {
        var url = ServePage("<html><head><TITLE lang=en>\n  Quarterly &amp;\n Plans </TITLE></head><body>x</body></html>");
        // The bookmark is returned before the page is fetched, so its first title is the host.
        var bookmark = book.AddLink(url);
        Assert.Equal("127.0.0.1", bookmark.Title);
        // Polls up to 100 times, 100 ms apart, until the background fetch changes the title.
        for (int i = 0; i < 100 && book.Find(bookmark.Id).Title == "127.0.0.1"; i++) await Task.Delay(100);

        // The title tag's case and attributes are tolerated, &amp; is decoded and runs of
        // whitespace collapse to one space.
        Assert.Equal("Quarterly & Plans", book.Find(bookmark.Id).Title);
        // The same URL gives back the existing bookmark instance rather than a second one.
        Assert.Same(bookmark, book.AddLink(url, "Another name"));
        Assert.Equal([bookmark.Id], book.Matching("quarterly 127.0.0.1", BookmarkFilter.Links).Select(b => b.Id));
        Assert.Empty(book.Matching("quarterly", BookmarkFilter.Emails));

        book.Delete(bookmark.Id);
        Assert.Null(book.Find(bookmark.Id));
        Assert.Empty(book.Matching("quarterly", BookmarkFilter.All));
    }

    [Fact]
    public void EmailIsBookmarkedFilteredNotedAndRemoved()
    {
        var message = PeopleTestData.Message(77, new DateTimeOffset(2026, 3, 1, 8, 0, 0, TimeSpan.Zero),
            new("Erin Wolfe", "erin@people.test"), [new("", PeopleTestData.Me)], "Budget draft");
        // Toggle bookmarks a message that isn't yet bookmarked; the bookmark takes the subject as
        // its title and keeps the Message-ID and the UID.
        book.Toggle([message]);
        Assert.True(book.IsBookmarked(message));
        var bookmark = Assert.Single(book.Matching("wolfe", BookmarkFilter.Emails));
        Assert.Equal("Budget draft", bookmark.Title);
        Assert.Equal((message.MessageId, 77L), (bookmark.Mail!.MessageId, bookmark.Mail.Uid));
        Assert.Empty(book.Matching("wolfe", BookmarkFilter.Links));

        // A note is searched too: "march" is found in the note and "budget" in the title.
        book.Update(bookmark.Id, b => b.Note = "numbers for March");
        Assert.Equal([bookmark.Id], book.Matching("march budget", BookmarkFilter.All).Select(b => b.Id));

        // The same message under another place is still the same bookmark, by its Message-ID.
        book.Toggle([message with { MailboxPath = "Archive", Uid = 5 }]);
        Assert.False(book.IsBookmarked(message));
        Assert.Empty(book.Matching("wolfe", BookmarkFilter.All));
    }

    [Theory]
    [InlineData("example.com/page", "https://example.com/page")]
    [InlineData("  http://localhost:8080/x ", "http://localhost:8080/x")]
    [InlineData("example", null)]
    [InlineData("two words.com", null)]
    public void OnlyWebAddressesAreTakenAsLinks(string typed, string? expected) =>
        Assert.Equal(expected, BookmarkBook.Url(typed)?.OriginalString);
}

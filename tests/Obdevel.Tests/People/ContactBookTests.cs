/*
 * Checks the shared ContactBook, which merges people gathered from mail with contact cards the
 * user saves. Load gathers people from the mail in PeopleTestData, giving each an id from
 * ContactBook.MailId and counting mail sent and received. Saving a card whose email matches
 * someone from mail makes the card take that person's counts. Saving with a mail person's id as
 * the second argument replaces that person and keeps their star. Cards are written to
 * Contacts/cards.json under the settings folder.
 */
using Obdevel.People;
using Obdevel.Platform;
using Xunit;

namespace Obdevel.Tests.People;

public class ContactBookTests
{
    readonly ContactBook book = ContactBook.Shared;

    /// <summary>
    /// Each card starts from ContactCard.NewObdevel and has one Work email.
    /// </summary>
    static ContactCard Card(string given, string family, string email, string company = "")
    {
        var card = ContactCard.NewObdevel();
        card.GivenName = given;
        card.FamilyName = family;
        card.Company = company;
        card.Emails = [new ContactField { Label = ContactLabel.Work, Value = email }];
        return card;
    }

    [Fact]
    public async Task MailPeopleAreGatheredWithoutSelfOrMachines()
    {
        await book.Load();
        var bob = book.PersonWithEmail("bob@people.test");
        Assert.NotNull(bob);
        Assert.Equal(ContactBook.MailId("bob@people.test"), bob.Id);
        Assert.Equal("Bob Stone", bob.DisplayName);
        Assert.Equal(2, bob.Sent);
        Assert.Contains(book.PeopleIn(ContactGroup.Frequent, "", ContactSort.FirstName), p => p.Id == bob.Id);
        // Automated senders and the user's own address are not gathered as people.
        Assert.Null(book.PersonWithEmail("noreply@shop.test"));
        Assert.Null(book.PersonWithEmail(PeopleTestData.Me));
    }

    [Fact]
    public async Task MailToAnAddressOnACardCountsForTheCard()
    {
        // The card's address is in mixed case; the person found by Load must still be this card,
        // with its counts taken from mail.
        var card = book.Save(Card("Ann", "Lee", "Ann@People.test"), null);
        await book.Load();
        var ann = Assert.Single(book.People, p => p.Emails.Any(e => e.Equals("ann@people.test", StringComparison.OrdinalIgnoreCase)));
        Assert.Equal(card.Id, ann.Id);
        Assert.Equal(1, ann.Received);
        Assert.Equal(1, ann.Sent);
        Assert.Equal(new DateTimeOffset(2026, 2, 6, 9, 0, 0, TimeSpan.Zero), ann.LastDate);
    }

    [Fact]
    public async Task SavingSomeoneFromMailKeepsTheirStarAndHistory()
    {
        await book.Load();
        var cara = book.PersonWithEmail("cara@people.test")!;
        book.SetStarred(true, cara);
        var draft = ContactBook.DraftCard(cara);
        Assert.Equal(("Cara", "Diaz"), (draft.GivenName, draft.FamilyName));

        // Passing the mail person's id replaces that person: the old id can no longer be found,
        // while the star and the count of 2 carry over to the saved card.
        var saved = book.Save(draft, cara.Id);
        var person = book.Person(saved.Id)!;
        Assert.Null(book.Person(cara.Id));
        Assert.True(book.IsStarred(person));
        Assert.Equal(2, person.Count);
    }

    [Fact]
    public void SearchFindsCompanyIgnoringAccentsAndSortsByEitherName()
    {
        book.Save(Card("Zed", "Adams", "zed@sort.test", "Sortco"), null);
        book.Save(Card("Amy", "Young", "amy@sort.test", "Sortco"), null);

        // "SÖRTCO" matches the company "Sortco" with case and accents ignored; first-name order
        // gives Amy before Zed, and last-name order gives Adams before Young.
        var byFirst = book.PeopleIn(ContactGroup.All, "SÖRTCO", ContactSort.FirstName).Select(p => p.DisplayName);
        var byLast = book.PeopleIn(ContactGroup.All, "sortco", ContactSort.LastName).Select(p => p.DisplayName);
        Assert.Equal(["Amy Young", "Zed Adams"], byFirst);
        Assert.Equal(["Zed Adams", "Amy Young"], byLast);
        // Every word must match, and "nobody" matches no one, so the result is empty.
        Assert.Empty(book.PeopleIn(ContactGroup.All, "sortco nobody", ContactSort.FirstName));
    }

    [Fact]
    public void CardIsSavedTrimmedEditedAndDeleted()
    {
        // The given name is saved trimmed and the blank phone entry is dropped.
        var draft = Card("  Dana ", "Park", "dana@people.test");
        draft.Phones = [new ContactField { Label = ContactLabel.Mobile, Value = "  " }];
        var saved = book.Save(draft, null);
        Assert.Equal("Dana", saved.GivenName);
        Assert.Empty(saved.Phones);
        var person = book.Person(saved.Id)!;
        Assert.Contains(book.PeopleIn(ContactGroup.Obdevel, "dana", ContactSort.FirstName), p => p.Id == saved.Id);

        var edit = ContactBook.DraftCard(person);
        edit.JobTitle = "Editor";
        edit.Company = "Press";
        book.Save(edit, person.Id);
        // Subtitle joins job title and company with " · ".
        Assert.Equal("Editor · Press", Assert.Single(book.People, p => p.Id == saved.Id).Subtitle);

        book.Delete(book.Person(saved.Id)!);
        Assert.Null(book.Person(saved.Id));
        Assert.Null(book.PersonWithEmail("dana@people.test"));
        // Deletion must also take the card out of the saved file, not only out of memory.
        Assert.DoesNotContain(saved.Id, File.ReadAllText(Path.Combine(AppSettings.Folder, "Contacts", "cards.json")));
    }
}

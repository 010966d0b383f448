/*
 * Runs the search page through Phone scripts that log in, open Search from the menu, and then
 * search by card code, holder name or reader. The tests check the result headers and event rows,
 * and the alerts for missing or unknown input. They also check the action sheets that narrow
 * several matches to one, and the disable and enable flow for a holder's cards.
 */
using System.Linq;
using Xunit;

namespace LanmeRen.Tests
{
    /// <summary>
    /// Searches by code, name and reader, and a card holder's cards.
    /// </summary>
    public class SearchJobsTests
    {
        /// <summary>
        /// Prepends the login, menu and Search steps that Phone.LoggedIn builds, so each test lists
        /// only its own search steps.
        /// </summary>
        static string[] Search(params string[] lines) => Phone.LoggedIn("menu", "tap Search").Concat(lines).ToArray();

        [Fact]
        public void SearchByCodeShowsTheCardsEvents()
        {
            using var server = new Server();
            using var phone = new Phone(server);

            string output = phone.Run(Search("type 1 12345", "pick Code", "wait Timestamp"));

            string results = Phone.After(output, "wait Timestamp");
            Assert.Contains("label: Card 12345 Alice Walker", results);
            Assert.Contains("label: Reader", results);
            // Event rows start with a dd/dd/yyyy date and a time, so they are matched by pattern
            // rather than by exact text.
            Assert.Matches(@"row: \d\d/\d\d/\d{4} [\d:]+ \|   Access Granted \| Loading Dock", results);
        }

        [Fact]
        public void SearchTellsWhatIsMissing()
        {
            using var server = new Server();
            using var phone = new Phone(server);

            // The steps are a search with no type chosen, then pick Code with no text, then an
            // unknown code tried first as a name and then as a code.
            string output = phone.Run(Search("search", "answer Dismiss", "pick Code", "answer Dismiss", "type 1 99999", "pick Name", "pick Code", "wait not found"));

            Assert.Contains("alert:  / Select Search Type [Dismiss]", Phone.After(output, "search"));
            Assert.Contains("alert:  / Enter Search Criteria [Dismiss]", output);
            // The unknown value is echoed in quotes in the alert.
            Assert.Contains("alert:  / Search Parameter '99999' was not found [OK]", Phone.After(output, "wait not found"));
        }

        [Fact]
        public void SearchByNameOffersTheMatchesAndShowsTheChosenHolder()
        {
            using var server = new Server();
            using var phone = new Phone(server);

            string output = phone.Run(Search("type 1 walker", "pick Name", "wait Select to Refine", "answer Bob Walker", "wait Code"));

            // Two holders match "walker", so the sheet lists both with Cancel.
            Assert.Contains("action sheet: Select to Refine Search [Alice Walker] [Bob Walker] [Cancel]", Phone.After(output, "pick Name"));
            string results = Phone.After(output, "wait Code");
            Assert.Contains("label: Bob Walker", results);
            Assert.Contains("button: Disable / Cards [DarkRed]", results);
            Assert.Contains("label: Timestamp", results);
            // For a holder search the rows carry the card code and the reader.
            Assert.Contains("|   Access Granted |   22334 |   Back Door", results);
        }

        [Fact]
        public void CardsAreDisabledAndEnabledAgain()
        {
            using var server = new Server();
            using var phone = new Phone(server);

            // Disabling asks for confirmation, and enabling asks which card to enable, here the
            // single one listed.
            string output = phone.Run(Search("type 1 carol", "pick Name", "wait Disable", "tap Disable", "answer OK", "wait Enable",
                "tap Enable", "wait Select Card", "answer 33445", "wait Disable"));

            Assert.Contains("alert: WARNING / Disable user Carol King? [OK] [Cancel]", Phone.After(output, "tap Disable"));
            Assert.Contains("toast [Info] Info: User carol was Disabled", Phone.After(output, "answer OK"));
            Assert.Contains("button: Enable / Cards [DarkGreen]", Phone.After(output, "wait Enable"));
            // The sheet lists the card's code and its disable date, matched by pattern.
            Assert.Matches(@"action sheet: Select Card to Enable / Code / Date Disabled \[33445 \d\d/\d\d/\d{4}\] \[Cancel\]", Phone.After(output, "tap Enable"));
            string enabled = Phone.After(output, "answer 33445");
            Assert.Contains("toast [Info] Info: User carol was Enabled", enabled);
            // After enabling, the button returns to Disable in DarkRed.
            Assert.Contains("button: Disable / Cards [DarkRed]", enabled);
        }

        [Fact]
        public void SearchByReaderOffersTheMatchesAndShowsTheReadersEvents()
        {
            using var server = new Server();
            using var phone = new Phone(server);

            // Runs three rounds. First, "door" matches two readers and one is chosen. Then
            // "server" is tried as a code and dismissed, then as a reader, reaching its page with
            // no sheet answered. Finally "door" again, with the sheet answered by a name it does
            // not list.
            string output = phone.Run(Search("type 1 door", "pick Reader", "wait Select to Refine", "answer Back Door, L:1, D:1", "wait Timestamp",
                "type 1 server", "pick Code", "answer OK", "pick Reader", "wait Server Room at",
                "type 1 door", "pick Code", "answer OK", "pick Reader", "wait Select to Refine", "answer Nowhere", "show"));

            Assert.Contains("action sheet: Select to Refine Search [Front Door, L:1, D:0] [Back Door, L:1, D:1] [Cancel]", Phone.After(output, "wait Select to Refine"));
            string results = Phone.After(output, "wait Timestamp");
            Assert.Contains("label: Reader Back Door at Main Office", results);
            Assert.Contains("label: Name", results);
            Assert.Contains("|   Access Granted |   22334 |   Bob Walker", results);
            string empty = Phone.After(output, "wait Server Room at");
            Assert.Contains("label: Reader Server Room at Main Office", empty);
            // That reader has no events, so no row lines appear.
            Assert.DoesNotContain("row:", empty);
            // Only the output from the unlisted answer onward is checked for an exception.
            Assert.DoesNotContain("exception", output.Substring(output.LastIndexOf("> answer Nowhere")));
        }
    }
}

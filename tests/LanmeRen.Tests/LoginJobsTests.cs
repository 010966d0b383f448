/*
 * Drives the app through Phone scripts against a Server. The tests cover the login page, the
 * settings page, successful and refused logins, and a login with nothing listening. Each test runs
 * a list of script steps and takes the output slice that Phone.After returns for one step. It then
 * checks the rendered lines in that slice, and using disposes both objects at the end.
 */
using Xunit;

namespace LanmeRen.Tests
{
    /// <summary>
    /// Start, settings and log in, driven through the launcher and the server stand-in.
    /// </summary>
    public class LoginJobsTests
    {
        [Fact]
        public void StartShowsTheLoginPage()
        {
            using var server = new Server();
            using var phone = new Phone(server);

            // "show" is the only step, so its slice is the first page the app renders.
            string start = Phone.After(phone.Run("show"), "show");

            Assert.Contains("title:  SOLVETOR Mobile", start);
            Assert.Contains("toolbar: holo_gears.png", start);
            Assert.Contains("entry 1:  (username)", start);
            Assert.Contains("label: Password", start);
            Assert.Contains("button: Login", start);
        }

        [Fact]
        public void SettingsAreSavedAndShownAgainAfterARestart()
        {
            using var server = new Server();
            using var phone = new Phone(server);

            // Entry 2 is typed twice, the second time with nothing after the step's space, and the
            // later check finds the server's own port there rather than 1.
            string saved = phone.Run("tap holo_gears", "type 2 1", "type 2 ", "type 3 24", "type 4 5", "tap logout.png", "answer OK");
            Assert.Contains("alert:  / Settings were saved. [OK]", saved);
            Assert.Contains("title:  SOLVETOR Mobile", Phone.After(saved, "answer OK"));

            // Settings are reached twice here, first from the login page gear and then through the
            // menu after logging in, and both must show the values saved above.
            string again = phone.Run("tap holo_gears", "back", "type 1 admin", "type 2 solvetor", "tap Login", "wait Commands", "menu", "tap Settings");
            string gear = Phone.After(again, "tap holo_gears");
            Assert.Contains("entry 1:  (127.0.0.1)", gear);
            Assert.Contains("entry 2:  (" + server.Port + ")", gear);
            Assert.Contains("entry 3:  (24)", gear);
            Assert.Contains("entry 4:  (5)", gear);
            Assert.Contains("entry 3:  (24)", Phone.After(again, "tap Settings"));
        }

        [Fact]
        public void LogInShowsTheCommandsAndLaterSendsTheLastUser()
        {
            using var server = new Server();
            using var phone = new Phone(server);

            Assert.Contains("row: Lock All Doors", Phone.After(phone.Run(Phone.Login), "wait Commands"));

            // Only the password is typed, and the entry 1 check below shows the name from the
            // previous login already filled in.
            string again = phone.Run("type 2 solvetor", "tap Login", "wait Commands");
            Assert.Contains("entry 1:  (admin)", Phone.After(again, "type 2 solvetor"));
            Assert.Contains("title:   Commands", Phone.After(again, "wait Commands"));

            // A different user lands on Events instead of Commands.
            string guard = Phone.After(phone.Run("type 1 guard", "type 2 guard1", "tap Login", "wait Events"), "wait Events");
            Assert.Contains("title:   Events", guard);
            Assert.Contains("Access Denied Carol King", guard);
        }

        [Fact]
        public void LogInRefusesAWrongPasswordAndAUserWithoutMobileAccess()
        {
            using var server = new Server();
            using var phone = new Phone(server);

            string output = phone.Run("type 1 admin", "type 2 wrong", "tap Login", "wait LOGIN FAILED!", "type 1 clerk", "type 2 clerk1", "tap Login", "wait UNAUTHORIZED", "answer OK");

            string wrong = Phone.After(output, "wait UNAUTHORIZED");
            Assert.Contains("alert: UNAUTHORIZED / Mobile access for this user is not authorized [OK]", wrong);
            // Cuts the output from the first Login tap up to the clerk's steps, so these checks
            // see only the wrong-password attempt.
            string first = output.Substring(output.IndexOf("> tap Login"), output.IndexOf("> type 1 clerk") - output.IndexOf("> tap Login"));
            Assert.Contains("label: LOGIN FAILED!", first);
            // The entry 2 line ends right after its label, which shows the password box was
            // emptied after the failure.
            Assert.Contains("entry 2: " + System.Environment.NewLine, first);
        }

        [Fact]
        public void LogInWithoutAServerShowsAnErrorAndKeepsLoginUsable()
        {
            // Not under using, because it is disposed below, after the phone is built, so the
            // login meets no server.
            var server = new Server();
            using var phone = new Phone(server);
            server.Dispose();

            string output = Phone.After(phone.Run("type 1 admin", "type 2 solvetor", "tap Login", "wait alert"), "wait alert");

            // Either of the two error texts is accepted.
            Assert.Matches("alert: .*(ERROR|Host address not found)", output);
            // The Login button line must end right after [Black].
            Assert.Contains("button: Login [Black]" + System.Environment.NewLine, output);
        }
    }
}

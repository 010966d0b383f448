/*
 * Covers what happens around a logged-in session: help pages, loss and return of the network,
 * logout by the user or by the server, sleep and resume, and what the Android head writes and
 * logs. Most tests run one Phone script and check slices of its output. The logout tests log in
 * with Start, Send and WaitFor first, so only the later steps are run and, in one case, timed.
 */
using System.Diagnostics;
using System.Linq;
using Xunit;

namespace LanmeRen.Tests
{
    /// <summary>
    /// Help, network state, log out and the Android head's services.
    /// </summary>
    public class SessionJobsTests
    {
        [Fact]
        public void HelpShowsTheLegendAboutAndTheSearchHelp()
        {
            using var server = new Server();
            using var phone = new Phone(server);

            // Help is opened three times: for the legend, for About with its link, and from the
            // Search page.
            string output = phone.Run(Phone.LoggedIn("tap Help", "answer IO Status Legend", "back", "tap Help", "answer About", "tap dsxinc",
                "answer Yes", "back", "menu", "tap Search", "tap Help", "answer Help", "tap Exit Help"));

            string legend = Phone.After(output, "answer IO Status Legend");
            Assert.Contains("title: Legend", legend);
            // The icon line must come directly before its meaning.
            Assert.Contains("image: warn.png" + System.Environment.NewLine + "label: Input Armed and Abnormal (Alarm State)", legend);
            Assert.Contains("label: SOLVETOR Access Systems, Inc. / Version: 1.0", Phone.After(output, "answer About"));
            // Following the link first shows a sheet warning that it logs out.
            Assert.Contains("action sheet: Proceeding will logout of SOLVETOR Mobile. Proceed? [Yes] [No] [cancel]", Phone.After(output, "tap dsxinc"));
            Assert.Contains("open: http://www.dsxinc.example/", Phone.After(output, "answer Yes"));
            string help = Phone.After(output, "answer Help");
            Assert.Contains("image: search_help.png", help);
            Assert.Contains("button: Exit Help", help);
            // Exit Help removes the help image.
            Assert.DoesNotContain("search_help.png", Phone.After(output, "tap Exit Help"));
        }

        [Fact]
        public void CommandsWaitForTheNetworkToComeBack()
        {
            using var server = new Server();
            using var phone = new Phone(server);

            // The command is executed while offline, and the check below finds no completion until
            // the network is back.
            string output = phone.Run(Phone.LoggedIn("wifi off", "tap Lockdown", "answer Execute", "wifi on", "wait completed"));

            string lost = Phone.After(output, "wifi off");
            Assert.Contains("toast [Error] Error: Network Connectivity Lost", lost);
            // While offline the toolbar gains a Network item, which is gone again once the network
            // recovers.
            Assert.Contains("toolbar: Network | Logout | Help", lost);
            Assert.DoesNotContain("completed", Phone.After(output, "answer Execute"));
            string back = Phone.After(output, "wifi on");
            Assert.Contains("toast [Info] Info: Network Connectivity Recovered", back);
            Assert.Contains("toolbar: Logout | Help", back);
            Assert.Contains("alert:  / Lockdown completed with a status of Success [OK]", Phone.After(output, "wait completed"));
        }

        [Fact]
        public void LogoutReturnsToTheLoginPageInSeconds()
        {
            using var server = new Server();
            using var phone = new Phone(server);
            // Logging in with Start, Send and WaitFor keeps the login out of the timed steps.
            phone.Start();
            phone.Send(Phone.Login);
            phone.WaitFor("toolbar: Logout | Help");

            var watch = Stopwatch.StartNew();
            string output = phone.Run("back", "answer Logout", "wait button: Login", "tap Login");

            Assert.Contains("alert: LOGOUT / Are you sure you want to logout of SOLVETOR Mobile? [Logout] [Cancel]", Phone.After(output, "back"));
            Assert.Contains("title:  SOLVETOR Mobile", Phone.After(output, "wait button: Login"));
            // The whole logout, up to the login page and one more tap, must finish within 20
            // seconds.
            Assert.True(watch.Elapsed.TotalSeconds < 20, "logout took " + watch.Elapsed);
        }

        [Fact]
        public void TheServerDroppingTheBackChannelLogsOut()
        {
            var server = new Server();
            using var phone = new Phone(server);
            phone.Start();
            phone.Send(Phone.Login);
            phone.WaitFor("toolbar: Logout | Help");

            // Disposing the server while logged in must bring the phone back to the login page
            // with no further steps.
            server.Dispose();
            string output = phone.Run("wait button: Login");

            Assert.Contains("title:  SOLVETOR Mobile", Phone.After(output, "wait button: Login"));
        }

        [Fact]
        public void SleepLogsOutAndResumeShowsTheLoginPage()
        {
            using var server = new Server();
            using var phone = new Phone(server);

            string output = phone.Run(Phone.LoggedIn("sleep", "resume"));

            Assert.Contains("title:  SOLVETOR Mobile", Phone.After(output, "resume"));
            // Sleeps and resumes again, then logs in and out afresh, and the Lock All Doors row
            // shows the login after resume works.
            string again = phone.Run(new[] { "sleep", "resume" }.Concat(Phone.LoggedIn("back", "answer Logout", "wait button: Login")).ToArray());
            Assert.Contains("row: Lock All Doors", again);
            Assert.Contains("title:  SOLVETOR Mobile", Phone.After(again, "wait button: Login"));
        }

        [Fact]
        public void TheAndroidHeadReadsTheDevice()
        {
            using var server = new Server();
            using var phone = new Phone(server);

            string output = phone.Run("tap holo_gears");

            // Checks the device set-up line in the output, the version label on the settings page,
            // and the start message in the phone's log.
            Assert.Contains("---- screen kept on, action-bar icon cleared", output);
            Assert.Contains("label: Version 1.0", Phone.After(output, "tap holo_gears"));
            Assert.Contains("I/SOLVETOR: MelmeTix Started", phone.Log);
        }
    }
}

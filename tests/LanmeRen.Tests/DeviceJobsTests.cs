/*
 * Drives the app end to end against a freshly started server. Each test starts a Server, attaches
 * a Phone to its port, feeds one scripted list of commands that begins with the login steps, and
 * reads back everything the app printed. Assertions then cut that text into slices with
 * Phone.After, one per typed command, so each check looks only at what the screen showed between
 * that command and the next. After takes the last time a command was typed, so a repeated command
 * is checked on its final occurrence.
 */
using Xunit;

namespace LanmeRen.Tests
{
    /// <summary>
    /// Commands, events, locations, device inputs and outputs, door view.
    /// </summary>
    public class DeviceJobsTests
    {
        [Fact]
        public void CommandsListEveryHotkeyAndRunOneOnlyWhenConfirmed()
        {
            using var server = new Server();
            using var phone = new Phone(server);

            // Unlock Lobby is tapped and its confirmation cancelled, then Lockdown is tapped and
            // executed; the final wait holds the script until the completion alert has printed.
            string output = phone.Run(Phone.LoggedIn("tap Unlock Lobby", "answer Cancel", "tap Lockdown", "answer Execute", "wait completed"));

            string list = Phone.After(output, "wait Commands");
            foreach (string hotkey in new[] { "Lock All Doors", "Unlock Lobby", "Lockdown", "End Lockdown", "Fire Alarm Test" })
                Assert.Contains("row: " + hotkey, list);
            // The alert text is matched verbatim, including the empty part before the slash and
            // the bracketed OK.
            Assert.Contains("alert:  / Lockdown completed with a status of Success [OK]", Phone.After(output, "wait completed"));
            // The Unlock Lobby confirmation was answered Cancel, so no completion line for it may
            // appear anywhere in the run.
            Assert.DoesNotContain("Unlock Lobby completed", output);
        }

        [Fact]
        public void EventsShowNewestFirstWithAlarmsAndAFilter()
        {
            using var server = new Server();
            using var phone = new Phone(server);

            // Events is tapped twice: first to open the list, then after Alarms to switch back.
            // The filter is then narrowed to Main Office and its Back Door.
            string output = phone.Run(Phone.LoggedIn("menu", "tap Events", "wait Carol King", "tap Alarms", "tap Events",
                "tap Filter", "tap Main Office", "tap Back Door", "wait Bob Walker"));

            string events = Phone.After(output, "wait Carol King");
            Assert.Contains("Front Door Access Denied Carol King {Orange}", events);
            // Newest first means Carol King's event must appear before Bob Walker's within the
            // same slice.
            Assert.True(events.IndexOf("Carol King") < events.IndexOf("Bob Walker"), "newest on top");
            // The Door Forced Open alarm must be absent from the plain events slice but present in
            // the Alarms slice below.
            Assert.DoesNotContain("Door Forced Open", events);
            string alarms = Phone.After(output, "tap Alarms");
            Assert.Contains("title: Alarms", alarms);
            Assert.Contains("Back Door Door Forced Open {Red}", alarms);
            // This slice follows the second tap Events, because After takes the last occurrence,
            // so it checks the switch back from Alarms.
            Assert.Contains("title: Events", Phone.After(output, "tap Events"));
            Assert.Contains("row: 1: Back Door", Phone.After(output, "tap Main Office"));
            Assert.Contains("label: Main Office /  Back Door", Phone.After(output, "tap Back Door"));
            // Once the filter is set to Back Door, only that device's events remain, so Carol
            // King's Front Door event must be gone.
            string filtered = Phone.After(output, "wait Bob Walker");
            Assert.Contains("Back Door Access Granted Bob Walker", filtered);
            Assert.DoesNotContain("Carol King", filtered);
        }

        [Fact]
        public void EventsFilterKeepsLaterEventsOfOtherDevicesOut()
        {
            using var server = new Server();
            using var phone = new Phone(server);

            // The Back Door filter is set first. A Lockdown hotkey and a Door Strike opened on
            // Back Door then both create newer events; swipe 3 reaches the page listing Door
            // Strike.
            string output = phone.Run(Phone.LoggedIn("menu", "tap Events", "tap Filter", "tap Main Office", "tap Back Door",
                "menu", "tap Commands", "tap Lockdown", "answer Execute", "wait completed", "answer OK",
                "menu", "tap Locations", "wait Location 2", "tap Main Office", "tap Back Door", "swipe 3", "tap Door Strike", "answer Open",
                "wait unlocked", "menu", "tap Events", "wait Door Strike Open"));

            string events = Phone.After(output, "wait Door Strike Open");
            Assert.Contains("Back Door Door Strike Open by admin", events);
            // The Lockdown event is newer than the filter but belongs to no Back Door device, so
            // the filtered list must still leave it out.
            Assert.DoesNotContain("Hotkey Lockdown", events);
        }

        [Fact]
        public void LocationsOpenTheDeviceGridWhichFollowsTheServer()
        {
            using var server = new Server();
            using var phone = new Phone(server);

            // Server Room's Door Strike is opened, then back returns to the device grid so its
            // colour can be compared before and after.
            string output = phone.Run(Phone.LoggedIn("menu", "tap Locations", "wait Location 2", "tap Main Office", "tap Server Room", "swipe 3", "tap Door Strike", "answer Open", "wait unlocked", "back"));

            string locations = Phone.After(output, "wait Location 2");
            Assert.Contains("row: Location 1 | Main Office | 12 Elm Street, Springfield, IL 62701", locations);
            Assert.Contains("row: Location 2 | Warehouse | 400 Dock Road, Springfield, IL", locations);
            string grid = Phone.After(output, "tap Main Office");
            // Grid buttons show index, name and background colour. Server Room starts LightGray
            // and must read LightGreen in the slice after back.
            Assert.Contains("button: 0 / Front Door [LightGreen]", grid);
            Assert.Contains("button: 1 / Back Door [LightCoral]", grid);
            Assert.Contains("button: 2 / Server Room [LightGray]", grid);
            Assert.Contains("button: 2 / Server Room [LightGreen]", Phone.After(output, "back"));
        }

        [Fact]
        public void DeviceOutputsAndInputsTakeCommandsAndShowTheirNewState()
        {
            using var server = new Server();
            using var phone = new Phone(server);

            // The first Lobby Lights tap is cancelled and the second answered Open. Each wait
            // matches part of a row, so the script goes on only after the new icon for output 2 or
            // input 1 has printed.
            string output = phone.Run(Phone.LoggedIn("menu", "tap Locations", "wait Location 2", "tap Main Office", "tap Front Door", "swipe 3", "tap Lobby Lights", "answer Cancel",
                "tap Lobby Lights", "answer Open", "wait unlocked.png] | 2:", "swipe 1", "tap Lobby Motion", "answer Arm",
                "wait orange_warn.png] | 1:", "back"));

            string door = Phone.After(output, "tap Front Door");
            Assert.Contains("title: Device 0 IO Status", door);
            // The door view opens on page 2 of 3; swipe 3 and swipe 1 reach the pages holding
            // Lobby Lights and Lobby Motion.
            Assert.Contains("carousel: page 2 of 3", door);
            Assert.Contains("row: [locked.png] | 2: Lobby Lights", Phone.After(output, "swipe 3"));
            Assert.Contains("action sheet: Lobby Lights / User Actions [Open] [Secure] [Timezone] [Grant Access] [Cancel]", Phone.After(output, "tap Lobby Lights"));
            Assert.Contains("toast [Info] Status: IO Command Successfully Received", Phone.After(output, "answer Open"));
            Assert.Contains("action sheet: Lobby Motion / User Actions [Bypass] [Arm] [Timezone] [Cancel]", Phone.After(output, "tap Lobby Motion"));
            Assert.Contains("row: [orange_warn.png] | 1: Lobby Motion", Phone.After(output, "wait orange_warn.png] | 1:"));
            Assert.Contains("title: Device Status", Phone.After(output, "back"));
            // Exactly two toasts are expected over the whole run, one for Open and one for Arm.
            // The cancelled first tap must send no command.
            Assert.Equal(2, System.Text.RegularExpressions.Regex.Matches(output, "toast .* IO Command Successfully Received").Count);
        }

        [Fact]
        public void DoorViewShowsTheReaderAndTogglesIt()
        {
            using var server = new Server();
            using var phone = new Phone(server);

            // Front Door is tapped three times. The first tap shows its view; the next two raise
            // its action sheet, once for Disable Reader and once for Timezone Reader.
            string output = phone.Run(Phone.LoggedIn("menu", "tap Locations", "wait Location 2", "tap Main Office", "tap Server Room", "back", "tap Front Door", "tap Front Door",
                "answer Disable Reader", "wait inactive_reader", "tap Front Door", "answer Timezone Reader", "wait active_reader"));

            // Server Room's view shows an inactive reader and an input reported as missing.
            string missing = Phone.After(output, "tap Server Room");
            Assert.Contains("label: Main Office", missing);
            Assert.Contains("row: [inactive_reader.png] | Server Room", missing);
            Assert.Contains("row: [yellow_qm.png] | Input 8 Missing", missing);
            // After would give the last of the three taps, so the first tap's output is found with
            // IndexOf instead; the substring runs to the end of the output.
            string door = output.Substring(output.IndexOf("> tap Front Door"));
            Assert.Contains("row: [active_reader.png] | Front Door", door);
            Assert.Contains("row: [unlocked.png] | Door Strike", door);
            Assert.Contains("row: [green_diamond.png] | Door Contact", door);
            Assert.Contains("row: [green_diamond.png] | Request To Exit", door);
            Assert.Contains("toast [Info] Status: Device Command Successfully Received", Phone.After(output, "answer Disable Reader"));
            Assert.Contains("row: [inactive_reader.png] | Front Door", Phone.After(output, "wait inactive_reader"));
            Assert.Contains("row: [active_reader.png] | Front Door", Phone.After(output, "wait active_reader"));
        }
    }
}

/*
 * Starts the built server and app as child processes and scripts the app through its standard
 * input. Built finds each program's dll by walking up from the test's own output folder. Server
 * picks two adjacent free loopback ports and starts the server on them. Phone writes a settings
 * folder that names that port, starts the launcher with it, and keeps standard output as the
 * screen and standard error as a log. A test creates Server before Phone, calls Run once with its
 * whole script, and disposes both.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(MaxParallelThreads = 2)]

namespace LanmeRen.Tests
{
    /// <summary>
    /// Runs a built program of this checkout, found beside the test's own build output.
    /// </summary>
    static class Built
    {
        static readonly DirectoryInfo output = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        /// <summary>
        /// Five parents up from the output folder pass configuration, bin, the test project and the
        /// tests folder to reach the checkout root.
        /// </summary>
        static readonly string root = output.Parent.Parent.Parent.Parent.Parent.FullName;

        public static ProcessStartInfo Program(string project, string args)
        {
            // The program is looked for under stubs/<project>/bin using the same configuration and
            // framework folder names as the tests, so both must be built the same way.
            string dll = Path.Combine(root, "stubs", project, "bin", output.Parent.Name, output.Name, project + ".dll");
            // The dll path is quoted so a root containing spaces stays one argument. Redirecting
            // the three streams requires UseShellExecute to be false.
            return new ProcessStartInfo("dotnet", "\"" + dll + "\" " + args)
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
        }
    }

    /// <summary>
    /// The server stand-in on a free loopback port (and the next one for its back channel).
    /// </summary>
    public sealed class Server : IDisposable
    {
        readonly Process process;

        public int Port { get; }

        public Server()
        {
            // The port is chosen before starting because the server also binds port + 1 for its
            // back channel.
            Port = FreePort();
            process = Process.Start(Built.Program("SolvetorServer", "--port " + Port));
            // Standard error is read and discarded so the server cannot stall on a full pipe.
            process.ErrorDataReceived += (s, e) => { };
            process.BeginErrorReadLine();
            // Blocks until the server prints its first line, the banner. No further standard
            // output is read after it.
            string banner = process.StandardOutput.ReadLine();
            Assert.Contains("SolvetorServer stand-in", banner);
        }

        /// <summary>
        /// Takes any free port from the system, then checks that the next port can also be bound.
        /// If it cannot, the SocketException sends the loop round for a new pair. Both listeners
        /// are stopped before the port is returned.
        /// </summary>
        static int FreePort()
        {
            while (true)
            {
                var first = new TcpListener(IPAddress.Loopback, 0);
                first.Start();
                int port = ((IPEndPoint)first.LocalEndpoint).Port;
                try
                {
                    var second = new TcpListener(IPAddress.Loopback, port + 1);
                    second.Start();
                    second.Stop();
                    return port;
                }
                catch (SocketException)
                {
                }
                finally
                {
                    first.Stop();
                }
            }
        }

        public void Dispose()
        {
            // Kill(true) ends the process together with its child processes.
            if (!process.HasExited)
                process.Kill(true);
            process.WaitForExit();
            process.Dispose();
        }
    }

    /// <summary>
    /// The app started with the launcher on the stand-in device, with a settings folder of its own
    /// that points it at the given server; typed commands go to its standard input.
    /// </summary>
    public sealed class Phone : IDisposable
    {
        /// <summary>
        /// Types admin and solvetor into fields 1 and 2, logs in, and waits for the Commands
        /// screen, whose hotkey list the first test reads.
        /// </summary>
        public static readonly string[] Login = { "type 1 admin", "type 2 solvetor", "tap Login", "wait Commands" };

        /// <summary>
        /// Prepends the login steps, so LoggedIn("menu") gives five lines.
        /// </summary>
        public static string[] LoggedIn(params string[] lines) => Login.Concat(lines).ToArray();

        readonly StringBuilder screen = new StringBuilder();
        readonly StringBuilder log = new StringBuilder();
        Process process;

        /// <summary>
        /// Each Phone gets its own temporary folder, so tests running in parallel do not share
        /// settings.
        /// </summary>
        public string SettingsFolder { get; } = Path.Combine(Path.GetTempPath(), "lanmeren-" + Guid.NewGuid().ToString("N"));

        public Phone(Server server)
        {
            Directory.CreateDirectory(Path.Combine(SettingsFolder, "LanmeRen"));
            // Writes one line such as port_key=53012 into LanmeRen/settings.txt.
            File.WriteAllText(Path.Combine(SettingsFolder, "LanmeRen", "settings.txt"), "port_key=" + server.Port + "\n");
        }

        public string Log
        {
            get { lock (log) return log.ToString(); }
        }

        public void Start()
        {
            lock (screen)
                screen.Clear();
            ProcessStartInfo start = Built.Program("Launcher", "");
            // XDG_DATA_HOME points the app at this folder, where the constructor wrote the
            // settings file.
            start.Environment["XDG_DATA_HOME"] = SettingsFolder;
            process = Process.Start(start);
            // Both handlers run on other threads, hence the locks. At end of stream Data is null,
            // and AppendLine then adds just a line break.
            process.OutputDataReceived += (s, e) => { lock (screen) screen.AppendLine(e.Data); };
            process.ErrorDataReceived += (s, e) => { lock (log) log.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        public void Send(params string[] lines)
        {
            foreach (string line in lines)
                process.StandardInput.WriteLine(line);
            process.StandardInput.Flush();
        }

        /// <summary>
        /// Sends the commands, ends the input and returns all the screen printed.
        /// </summary>
        public string Run(params string[] lines)
        {
            // Run starts the app if needed and sets process back to null when done, so a later Run
            // starts a new app with a cleared screen.
            if (process == null)
                Start();
            Send(lines);
            // Closing standard input lets the app finish once it has worked through the script.
            process.StandardInput.Close();
            Assert.True(process.WaitForExit(180000), "the app did not end");
            // The untimed wait also waits for the asynchronous readers to reach end of stream, so
            // the screen text is complete before it is returned.
            process.WaitForExit();
            process = null;
            lock (screen)
                return screen.ToString();
        }

        /// <summary>
        /// Waits until the screen printed so far holds the text.
        /// </summary>
        public void WaitFor(string text, int seconds = 60)
        {
            // Polls every 100 ms until the deadline. This suits Start and Send while the app keeps
            // running, since Run returns only after the app exits.
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < end)
            {
                lock (screen)
                    if (screen.ToString().Contains(text))
                        return;
                Thread.Sleep(100);
            }
            Assert.Fail("the screen never showed " + text);
        }

        /// <summary>
        /// What the screen printed after the last time the command was typed, up to the next command.
        /// </summary>
        public static string After(string output, string command)
        {
            // A command is found by its echo, a line of "> " plus the command. The trailing
            // newline stops "tap Events" from matching a longer command that starts the same way.
            int start = output.LastIndexOf("> " + command + Environment.NewLine, StringComparison.Ordinal);
            Assert.True(start >= 0, "no command " + command);
            // Searching from start + 2 skips this command's own marker. For example, "> tap A⏎row:
            // x⏎> tap B" gives "> tap A⏎row: x" for tap A, while the last command's slice runs to
            // the end.
            int end = output.IndexOf(Environment.NewLine + "> ", start + 2, StringComparison.Ordinal);
            return end < 0 ? output.Substring(start) : output.Substring(start, end - start);
        }

        public void Dispose()
        {
            if (process != null && !process.HasExited)
                process.Kill(true);
            // The settings folder is deleted even when Run was never called.
            Directory.Delete(SettingsFolder, true);
        }
    }
}

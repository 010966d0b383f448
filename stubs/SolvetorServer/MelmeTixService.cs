// Stand-in for the access-control server: answers the app's SOAP Login and Execute from the site data
// and changes that data as the commands ask. Payloads go through the app's own aes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.ServiceModel;
using LanmeRen;

namespace SolvetorServer
{
    [ServiceContract(Namespace = "http://vendor.example/services", Name = "IMelmeTixService")]
    public interface IMelmeTixServer
    {
        [OperationContract(Action = "http://vendor.example/services/IMelmeTixService/Login", ReplyAction = "http://vendor.example/services/IMelmeTixService/LoginResponse")]
        int Login(string username, string password);

        [OperationContract(Action = "http://vendor.example/services/IMelmeTixService/Execute", ReplyAction = "http://vendor.example/services/IMelmeTixService/ExecuteResponse")]
        string Execute(int cmd, int sessionId, string data);
    }

    public class MelmeTixService : IMelmeTixServer
    {
        const int Batch = 3;
        const string Logout = "50";

        class Session
        {
            public User User;
            public HashSet<int> EventsSent = new HashSet<int>();
            public string EventsFilter;
        }

        readonly object _lock = new object();
        readonly aes _crypto = new aes();
        readonly Site _site;
        readonly BackChannel _backChannel;
        readonly Dictionary<int, Session> _sessions = new Dictionary<int, Session>();
        readonly Dictionary<int, string> _queries = new Dictionary<int, string>();
        int _lastSession;
        int _lastQuery;

        public MelmeTixService(Site site, BackChannel backChannel)
        {
            _site = site;
            _backChannel = backChannel;
        }

        string Decrypt(string hex) => _crypto.Decrypt(_crypto.StringToByteArray(hex), aes.modeType.CBC);

        string Encrypt(string text) => _crypto.ByteArrayToString(_crypto.Encrypt(text, aes.modeType.CBC));

        static string Time(DateTime time) => time.ToString("MM/dd/yyyy HH:mm:ss", CultureInfo.InvariantCulture);

        public int Login(string username, string password)
        {
            try
            {
                string name = Decrypt(username);
                string text = Decrypt(password);
                int first = text.IndexOf('|'), last = text.LastIndexOf('|');
                string secret = last > first ? text.Substring(first + 1, last - first - 1) : null;
                lock (_lock)
                {
                    User user = _site.Users.Find(u => u.Name == name);
                    if (user == null || user.Password != secret)
                        return -2;
                    if (!user.Mobile)
                        return -3;
                    _sessions[++_lastSession] = new Session { User = user };
                    return (_lastSession << 4) | user.Access;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Login: {0}", e.Message);
                return -1;
            }
        }

        public string Execute(int cmd, int sessionId, string data)
        {
            string reply;
            lock (_lock)
            {
                try
                {
                    reply = _sessions.TryGetValue(sessionId, out Session session)
                        ? Run(cmd, session, Decrypt(data))
                        : "-1|Session not logged in|";
                }
                catch (Exception e)
                {
                    reply = string.Format("-1|{0}|", e.Message);
                }
            }
            reply = string.Format("{0:D2}{1}", cmd, reply);
            return reply.StartsWith(Logout) ? reply : Encrypt(reply);
        }

        string Run(int cmd, Session session, string data)
        {
            string[] p = data.Split('|');
            switch (cmd)
            {
                case 10:
                    var hotkeys = _site.Hotkeys.Select((h, i) => string.Format("{0}:{1}", i + 1, h.Name)).Skip(int.Parse(data)).Take(Batch).ToList();
                    return hotkeys.Count == 0 ? "-1" : string.Join("|", hotkeys);
                case 11:
                    Hotkey hotkey = _site.Hotkeys[int.Parse(data) - 1];
                    AddEvent(0, 0, string.Format("Hotkey {0} run by {1}", hotkey.Name, session.User.Name));
                    _backChannel.Push(string.Format("HE{0}|{1}?PS?EM?", hotkey.Name, hotkey.Status));
                    return "+";
                case 12:
                    return GetEvents(session, double.Parse(p[0], CultureInfo.InvariantCulture), int.Parse(p[1]), int.Parse(p[2]));
                case 14:
                    if (_site.Locations.Count == 0)
                        return "~-1~";
                    return string.Join("|", _site.Locations.Select(l => string.Format("{0}:{1}~{2}~{3}~{4}~{5}",
                        l.Number, l.Name, Field(l.Address, "$"), Field(l.City, "$"), Field(l.State, "$"), Field(l.Zip, "$"))));
                case 15:
                    var devices = FindLocation(int.Parse(p[0])).Devices.Where(d => d.Number > int.Parse(p[1])).OrderBy(d => d.Number).Take(Batch)
                        .Select(d => string.Format("{0}:{1}!{2}!{3}", d.Number, d.Name, Points(d.Inputs), Points(d.Outputs))).ToList();
                    return devices.Count == 0 ? "-1" : string.Join("~", devices);
                case 16:
                    Device reader = FindLocation(int.Parse(p[0])).Devices.Find(d => d.Name.Equals(p[1], StringComparison.OrdinalIgnoreCase));
                    return reader == null
                        ? string.Format("Results: no reader {0} at location {1}", p[1], p[0])
                        : string.Format("{0}|{1}|{2}|", p[0], reader.Number, reader.Reader ? 1 : 0);
                case 17:
                    return GetStatus();
                case 18:
                    var holders = _site.CardHolders.Where(h => h.Name.Contains(data, StringComparison.OrdinalIgnoreCase))
                        .Select(h => string.Format("{0}|{1}", h.Name, h.Id)).ToList();
                    return holders.Count == 0 ? "-No card holder matches " + data : string.Join("~", holders);
                case 19:
                    return SearchByCode(p[0], int.Parse(p[1]));
                case 20:
                    var readers = _site.Locations.SelectMany(l => l.Devices.Where(d => d.Name.Contains(data, StringComparison.OrdinalIgnoreCase))
                        .Select(d => string.Format("{0}|{1}|{2}", d.Name, l.Number, d.Number))).ToList();
                    return readers.Count == 0 ? "-No reader matches " + data : string.Join("~", readers);
                case 21:
                    return ExecuteIoCmd(session, int.Parse(p[0]), int.Parse(p[1]), int.Parse(p[2]), int.Parse(p[3]));
                case 22:
                    if ((session.User.Access & 4) == 0)
                        return "+UnAuthorized: reader commands are not allowed for " + session.User.Name;
                    Device device = FindDevice(int.Parse(p[0]), int.Parse(p[1]));
                    device.Reader = p[2] == "1";
                    AddEvent(int.Parse(p[0]), device.Number, string.Format("Reader {0} by {1}", device.Reader ? "Timezone" : "Disabled", session.User.Name));
                    _backChannel.Push("PS?EM?");
                    return "+Reader command accepted";
                case 23:
                    CardHolder disabled = _site.CardHolders.Find(h => h.Id == int.Parse(p[1]));
                    if (disabled == null)
                        return "None: no card holder " + p[1];
                    disabled.Enabled = false;
                    foreach (Card card in disabled.Cards.Where(c => string.IsNullOrEmpty(c.Disabled)))
                        card.Disabled = DateTime.Now.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
                    return "Disabled";
                case 24:
                    return _queries.TryGetValue(int.Parse(data), out string result) ? result : "-1|No such query|";
                case 25:
                    CardHolder holder = _site.CardHolders.Find(h => h.Id == int.Parse(data));
                    var cards = holder.Cards.Where(c => !string.IsNullOrEmpty(c.Disabled)).Select(c => c.Code + " " + c.Disabled).ToList();
                    return string.Join("|", cards.Append(cards.Count.ToString()));
                case 26:
                    CardHolder enabled = _site.CardHolders.Find(h => h.Id == int.Parse(p[0]));
                    enabled.Cards.Find(c => c.Code == p[1]).Disabled = "";
                    enabled.Enabled = true;
                    return "Enabled card " + p[1];
                case 27:
                    return RefineSearch(p);
                case 29:
                    return "+";
                case 50:
                    _sessions.Remove(_sessions.First(s => s.Value == session).Key);
                    return "Logged out";
                default:
                    return "-1|Unknown command|";
            }
        }

        static string Field(string text, string empty) => string.IsNullOrEmpty(text) ? empty : text;

        static string Points(List<Point> points) => string.Join("|", points.Select(pt => string.Format("{0}:{1}", pt.Number, pt.Name)));

        Location FindLocation(int number) => _site.Locations.Find(l => l.Number == number) ?? throw new ArgumentException("No location " + number);

        Device FindDevice(int loc, int dev) => FindLocation(loc).Devices.Find(d => d.Number == dev) ?? throw new ArgumentException("No device " + dev);

        string ReaderName(Event e) => _site.Locations.Find(l => l.Number == e.Location)?.Devices.Find(d => d.Number == e.Device)?.Name ?? "System";

        void AddEvent(int loc, int dev, string text)
        {
            _site.Events.Add(new Event { Id = _site.Events.Count + 1, Time = DateTime.Now, Location = loc, Device = dev, Text = text, Color = "00BFFF" });
        }

        string GetEvents(Session session, double hours, int loc, int dev)
        {
            DateTime since = DateTime.Now.AddHours(-hours);
            // A new location or device filter starts the session's events afresh.
            string filter = loc + "|" + dev;
            if (filter != session.EventsFilter)
            {
                session.EventsSent.Clear();
                session.EventsFilter = filter;
            }
            var events = _site.Events.Where(e => e.Time >= since && (loc == 255 || e.Location == loc) && (dev == 255 || e.Device == dev)
                && !session.EventsSent.Contains(e.Id)).OrderBy(e => e.Time).ToList();
            if (events.Count == 0)
                return "~-1~";
            foreach (Event e in events)
                session.EventsSent.Add(e.Id);
            // The colour goes out in blue-green-red order.
            return string.Join("~|~", events.Select(e => string.Format("{0}{1}{2}{3}{4} {5} {6}", e.Alarm ? '!' : '^',
                e.Color.Substring(4, 2), e.Color.Substring(2, 2), e.Color.Substring(0, 2), Time(e.Time), ReaderName(e), e.Text)
                + (string.IsNullOrEmpty(e.Holder) ? "" : " " + e.Holder)));
        }

        string GetStatus()
        {
            if (_site.Locations.Count == 0)
                return "~-1";
            var sentences = new List<string>();
            foreach (Location l in _site.Locations)
            {
                sentences.Add(string.Format("L|{0}|{1}|0", l.Number, l.Online ? 4 : 0));
                int last = l.Devices.Max(d => d.Number);
                sentences.Add(string.Format("D|{0}|{1}", l.Number, new string(Enumerable.Range(0, last + 1).Select(n => l.Devices.Find(d => d.Number == n)).Select(d =>
                    d != null && (d.Outputs.Any(o => o.State == 1) || d.Inputs.Any(i => i.State == 10)) ? '1' : '0').ToArray())));
                foreach (Device d in l.Devices)
                {
                    sentences.Add(string.Format("I|{0}|{1}|{2}", l.Number, d.Number, States(d.Inputs)));
                    sentences.Add(string.Format("O|{0}|{1}|{2}", l.Number, d.Number, States(d.Outputs)));
                }
            }
            return string.Join("~|~", sentences);
        }

        static string States(List<Point> points)
        {
            int last = points.Count == 0 ? 0 : points.Max(pt => pt.Number);
            return new string(Enumerable.Range(1, last).Select(n => points.Find(pt => pt.Number == n)?.State.ToString("X")[0] ?? '0').ToArray());
        }

        string ExecuteIoCmd(Session session, int loc, int dev, int io, int action)
        {
            if ((session.User.Access & 4) == 0)
                return "+UnAuthorized: IO commands are not allowed for " + session.User.Name;
            int[] states = { 0, 1, 2, 4, 1, 0, 7, 9, 1 };
            string[] names = { "", "Open", "Secure", "Timezone", "Grant Access", "", "Bypass", "Arm", "Timezone" };
            Device device = FindDevice(loc, dev);
            Point point = (action <= 4 ? device.Outputs : device.Inputs).Find(pt => pt.Number == io);
            if (point == null || action < 1 || action > 8 || action == 5)
                return "Failed: no such point or action";
            point.State = states[action];
            AddEvent(loc, dev, string.Format("{0} {1} by {2}", point.Name, names[action], session.User.Name));
            _backChannel.Push("PS?EM?");
            return "+IO command accepted";
        }

        string Query(string result)
        {
            _queries[++_lastQuery] = result;
            _backChannel.Push(string.Format("SE{0}|?", _lastQuery));
            return "+Query " + _lastQuery;
        }

        string SearchByCode(string code, int size)
        {
            CardHolder holder = _site.CardHolders.Find(h => h.Cards.Any(c => c.Code.Equals(code, StringComparison.OrdinalIgnoreCase)));
            var events = _site.Events.Where(e => code.Equals(e.Code, StringComparison.OrdinalIgnoreCase)).OrderByDescending(e => e.Time).Take(size).ToList();
            if (holder == null && events.Count == 0)
                return "-Unknown card code " + code;
            if (events.Count == 0)
                return Query("c~No Results for card " + code);
            return Query("c~" + string.Join("|", events.Select(e => string.Format("{0}%{1}%{2}", Time(e.Time), e.Text, ReaderName(e)))
                .Prepend(string.Format("Card {0} {1}", code, holder?.Name))));
        }

        string RefineSearch(string[] p)
        {
            int size = int.Parse(p[2]);
            if (p[0] == "n")
            {
                CardHolder holder = _site.CardHolders.Find(h => h.Id == int.Parse(p[1]));
                var events = _site.Events.Where(e => holder.Cards.Any(c => c.Code == e.Code)).OrderByDescending(e => e.Time).Take(size)
                    .Select(e => string.Format("{0}%{1}%{2}%{3}", Time(e.Time), e.Text, e.Code, ReaderName(e))).ToList();
                if (events.Count == 0)
                    events.Add("No Results for " + holder.Name);
                return Query(string.Format("n~{0}{1}|{2}|{3}", holder.Enabled ? '+' : '-', holder.Enabled ? "Enabled" : "Disabled", holder.Name, string.Join("|", events)));
            }
            string[] at = p[1].Split(',');
            Location location = FindLocation(int.Parse(at[0]));
            Device device = FindDevice(location.Number, int.Parse(at[1]));
            var rows = _site.Events.Where(e => e.Location == location.Number && e.Device == device.Number).OrderByDescending(e => e.Time).Take(size)
                .Select(e => string.Format("{0}%{1}%{2}%{3}", Time(e.Time), e.Text, Field(e.Code, "-"), Field(e.Holder, "-")));
            return Query("d~" + string.Join("|", rows.Prepend(string.Format("Reader {0} at {1}", device.Name, location.Name))));
        }
    }
}

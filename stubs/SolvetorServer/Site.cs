// Stand-in for the access-control server: the site it serves, read from site.json at start.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace SolvetorServer
{
    public class Site
    {
        public List<User> Users { get; set; } = new List<User>();
        public List<Location> Locations { get; set; } = new List<Location>();
        public List<Hotkey> Hotkeys { get; set; } = new List<Hotkey>();
        public List<CardHolder> CardHolders { get; set; } = new List<CardHolder>();
        public List<Event> Events { get; set; } = new List<Event>();

        public static Site Load(string path)
        {
            var site = JsonSerializer.Deserialize<Site>(File.ReadAllText(path), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            DateTime now = DateTime.Now;
            for (int i = 0; i < site.Events.Count; i++)
            {
                site.Events[i].Id = i + 1;
                site.Events[i].Time = now.AddMinutes(-site.Events[i].MinutesAgo);
            }
            return site;
        }
    }

    public class User
    {
        public string Name { get; set; }
        public string Password { get; set; }
        public int Access { get; set; }
        public bool Mobile { get; set; }
    }

    public class Location
    {
        public int Number { get; set; }
        public string Name { get; set; }
        public string Address { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string Zip { get; set; }
        public bool Online { get; set; }
        public List<Device> Devices { get; set; } = new List<Device>();
    }

    public class Device
    {
        public int Number { get; set; }
        public string Name { get; set; }
        public bool Reader { get; set; }
        public List<Point> Inputs { get; set; } = new List<Point>();
        public List<Point> Outputs { get; set; } = new List<Point>();
    }

    public class Point
    {
        public int Number { get; set; }
        public string Name { get; set; }
        public int State { get; set; }
    }

    public class Hotkey
    {
        public string Name { get; set; }
        public string Status { get; set; }
    }

    public class CardHolder
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public bool Enabled { get; set; }
        public List<Card> Cards { get; set; } = new List<Card>();
    }

    public class Card
    {
        public string Code { get; set; }
        public string Disabled { get; set; }
    }

    public class Event
    {
        public int Id { get; set; }
        public DateTime Time { get; set; }
        public int MinutesAgo { get; set; }
        public int Location { get; set; }
        public int Device { get; set; }
        public string Code { get; set; }
        public string Holder { get; set; }
        public string Text { get; set; }
        public bool Alarm { get; set; }
        public string Color { get; set; }
    }
}

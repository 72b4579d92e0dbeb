// Stand-in for Paxton's Net2 OEM client library and the Net2 server behind it, which can't be had here.
// Only the members that PaxtonBridge calls. Its "server" is the text file net2server.txt in the program's folder:
//   operator|id|name|password      door|address|name
// read when asked; lines appended while the program runs are acted on about twice a second:
//   event|address|user|card|typeId|type|subTypeId|subType    offline    online
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Paxton.Net2.OemClientLibrary
{
    public interface IDoorView
    {
        string Name { get; }
        int Address { get; }
    }

    public interface IDoors
    {
        IEnumerable<IDoorView> DoorsList();
    }

    public interface IOperators
    {
        Dictionary<int, string> UsersDictionary();
    }

    public interface IEventView
    {
        int Address { get; }
        DateTime EventDateTime { get; }
        string Username { get; }
        string CardNumber { get; }
        int EventType { get; }
        string EventTypeDescription { get; }
        int EventSubType { get; }
        string EventSubDescription { get; }
    }

    public class Net2OemDisconnectedEventArgs : EventArgs { }

    public class Net2OemReconnectedEventArgs : EventArgs { }

    class DoorView : IDoorView
    {
        public string Name { get; set; }
        public int Address { get; set; }
    }

    class Doors : IDoors
    {
        public List<IDoorView> List = new List<IDoorView>();
        public IEnumerable<IDoorView> DoorsList() { return List; }
    }

    class Operators : IOperators
    {
        public Dictionary<int, string> Users = new Dictionary<int, string>();
        public Dictionary<int, string> UsersDictionary() { return Users; }
    }

    class EventView : IEventView
    {
        public int Address { get; set; }
        public DateTime EventDateTime { get; set; }
        public string Username { get; set; }
        public string CardNumber { get; set; }
        public int EventType { get; set; }
        public string EventTypeDescription { get; set; }
        public int EventSubType { get; set; }
        public string EventSubDescription { get; set; }
    }

    public class OemClient : IDisposable
    {
        public delegate void Net2AcuEventHandler(object sender, IEventView e);
        public delegate void Net2ServerDisconnectedHandler(object sender, Net2OemDisconnectedEventArgs e);
        public delegate void Net2ServerReconnectedHandler(object sender, Net2OemReconnectedEventArgs e);

        public event Net2AcuEventHandler Net2AccessEvent;
        public event Net2ServerDisconnectedHandler Net2ServerDisconnected;
        public event Net2ServerReconnectedHandler Net2ServerReconnected;

        private static readonly string DataPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "net2server.txt");
        private readonly HashSet<int> monitored = new HashSet<int>();
        private volatile bool online = true;
        private volatile bool disposed = false;
        private int linesSeen;

        // serverIP and port are where the real server listens; this one's data is the file.
        public OemClient(string serverIP, int port)
        {
            linesSeen = ReadLines().Count;
            Thread watcher = new Thread(Watch);
            watcher.IsBackground = true;
            watcher.Start();
        }

        public IDoors ViewDoors()
        {
            if (!online)
            {
                return null;
            }
            Doors doors = new Doors();
            foreach (string[] f in ReadLines())
            {
                if (f[0] == "door")
                {
                    doors.List.Add(new DoorView { Address = int.Parse(f[1]), Name = f[2] });
                }
            }
            return doors;
        }

        public bool MonitorAcu(int address)
        {
            IDoors doors = ViewDoors();
            if (doors == null)
            {
                return false;
            }
            foreach (IDoorView door in doors.DoorsList())
            {
                if (door.Address == address)
                {
                    lock (monitored) monitored.Add(address);
                    return true;
                }
            }
            return false;
        }

        public bool StopMonitoringAcu(int address)
        {
            if (!online)
            {
                return false;
            }
            lock (monitored) return monitored.Remove(address);
        }

        public IOperators GetListOfOperators()
        {
            if (!online)
            {
                return null;
            }
            Operators operators = new Operators();
            foreach (string[] f in ReadLines())
            {
                if (f[0] == "operator")
                {
                    operators.Users[int.Parse(f[1])] = f[2];
                }
            }
            return operators;
        }

        // The operator's login, or null when the password isn't that operator's.
        public object AuthenticateUser(int operatorId, string password)
        {
            if (!online)
            {
                return null;
            }
            foreach (string[] f in ReadLines())
            {
                if (f[0] == "operator" && int.Parse(f[1]) == operatorId && f[3] == password)
                {
                    return f[2];
                }
            }
            return null;
        }

        public void Dispose()
        {
            disposed = true;
        }

        private static List<string[]> ReadLines()
        {
            List<string[]> lines = new List<string[]>();
            if (File.Exists(DataPath))
            {
                foreach (string line in File.ReadAllLines(DataPath))
                {
                    lines.Add(line.Trim().Split('|'));
                }
            }
            return lines;
        }

        private void Watch()
        {
            while (!disposed)
            {
                Thread.Sleep(500);
                List<string[]> lines;
                try
                {
                    lines = ReadLines();
                }
                catch (IOException)
                {
                    continue;
                }
                if (lines.Count < linesSeen)
                {
                    linesSeen = lines.Count;
                }
                for (; linesSeen < lines.Count && !disposed; linesSeen++)
                {
                    try
                    {
                        Act(lines[linesSeen]);
                    }
                    catch (FormatException)
                    {
                    }
                    catch (IndexOutOfRangeException)
                    {
                    }
                }
            }
        }

        private void Act(string[] f)
        {
            if (f[0] == "offline" && online)
            {
                online = false;
                Net2ServerDisconnected?.Invoke(this, new Net2OemDisconnectedEventArgs());
            }
            else if (f[0] == "online" && !online)
            {
                online = true;
                Net2ServerReconnected?.Invoke(this, new Net2OemReconnectedEventArgs());
            }
            else if (f[0] == "event" && online)
            {
                EventView e = new EventView
                {
                    Address = int.Parse(f[1]),
                    EventDateTime = DateTime.Now,
                    Username = f[2],
                    CardNumber = f[3],
                    EventType = int.Parse(f[4]),
                    EventTypeDescription = f[5],
                    EventSubType = int.Parse(f[6]),
                    EventSubDescription = f[7]
                };
                bool watched;
                lock (monitored) watched = monitored.Contains(e.Address);
                if (watched)
                {
                    Net2AccessEvent?.Invoke(this, e);
                }
            }
        }
    }
}

// Part of the device stand-in ReaderSim: it stands in for a networked UHF RFID reader (an A7 main
// board with a reader module behind it) listening on 127.0.0.1:8080. It accepts any number of
// sequential or concurrent TCP connections, each served by its own Session over the one shared
// State, and offers the hooks tests need: input pins, tags, dropped connections, error statuses.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ReaderSim
{
    /// <summary>Start-up options, the same strings as the command line.</summary>
    public partial class Options
    {
        public string Module = "M5E";
        public int Port = 8080;
        public List<Tag> Tags = new List<Tag>();

        /// <summary>--module NAME, --port N, --tag EPC-hex[@antenna[,antenna...]] (repeatable).</summary>
        public static Options Parse(string[] args)
        {
            Options o = new Options();
            for (int i = 0; i < args.Length; i++)
            {
                string v = i + 1 < args.Length ? args[i + 1] : null;
                if (v == null)
                    throw new ArgumentException("missing value after " + args[i]);
                switch (args[i])
                {
                    case "--module": o.Module = v.ToUpperInvariant(); break;
                    case "--board": o.Board = v.ToUpperInvariant(); break;
                    case "--port": o.Port = int.Parse(v, CultureInfo.InvariantCulture); break;
                    case "--serial": o.Serial = v; break;
                    case "--switch": o.Switch = int.Parse(v, CultureInfo.InvariantCulture); break;
                    case "--tag": o.Tags.Add(Tag.Parse(v)); break;
                    case "--tag6b": o.Tags6b.Add(Iso6bTag.Parse6b(v)); break;
                    case "--user": case "--temp": case "--led": o.TagOption(args[i], v); break;
                    default: throw new ArgumentException("unknown option " + args[i]);
                }
                i++;
            }
            return o;
        }
    }

    public partial class Simulator : IDisposable
    {
        /// <summary>The device state; lock it while reading or changing it.</summary>
        public State State { get; private set; }
        public int Port { get; private set; }

        TcpListener listener;
        readonly List<TcpClient> clients = new List<TcpClient>();

        public Simulator(Options options)
        {
            State = new State(options.Module);
            State.Tags.AddRange(options.Tags);
            State.SetBoard(options.Board);
            State.Tags6b.AddRange(options.Tags6b);
            Port = options.Port;
            serialPath = options.Serial;
            State.R902Switch = options.Switch;
        }

        public static Simulator FromArgs(string[] args)
        {
            return new Simulator(Options.Parse(args));
        }

        /// <summary>Starts listening on 127.0.0.1:Port.</summary>
        public void Start()
        {
            if (StartSerial())
                return;
            listener = new TcpListener(IPAddress.Loopback, Port);
            // SO_REUSEADDR alone (1/2 on Linux): rebinding works over closed connections still in
            // TIME_WAIT, while a second listener on the port is still refused.
            if (OperatingSystem.IsLinux())
                listener.Server.SetRawSocketOption(1, 2, BitConverter.GetBytes(1));
            listener.Start();
            Thread t = new Thread(Accept);
            t.IsBackground = true;
            t.Start(listener);
            StartArm9();
        }

        void Accept(object l)
        {
            TcpListener lis = (TcpListener)l;
            while (true)
            {
                TcpClient c;
                try
                {
                    c = lis.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                c.NoDelay = true;
                lock (clients)
                    clients.Add(c);
                Thread t = new Thread(() =>
                {
                    try
                    {
                        new Session(c.GetStream(), State, () => Reset(c)).Run();
                    }
                    catch (Exception)
                    {
                    }
                    lock (clients)
                        clients.Remove(c);
                    c.Close();
                });
                t.IsBackground = true;
                t.Start();
            }
        }

        /// <summary>Closes a connection with a reset, so the host's pending read fails at once.</summary>
        static void Reset(TcpClient c)
        {
            try
            {
                c.Client.Close(0);
                c.Close();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>Stops listening and closes every connection; the port is free on return.</summary>
        public void Stop()
        {
            if (listener != null)
                listener.Stop();
            listener = null;
            StopArm9();
            StopSerial();
            lock (clients)
            {
                foreach (TcpClient c in clients)
                    Reset(c);
                clients.Clear();
            }
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>Sets main-board input pin 1..4 high or low.</summary>
        public void SetGpi(int pin, bool high)
        {
            lock (State)
                State.Gpi[pin - 1] = high;
        }

        /// <summary>Level of main-board output pin 1..5.</summary>
        public bool GetGpo(int pin)
        {
            lock (State)
                return State.Gpo[pin - 1];
        }

        public void AddTag(Tag tag)
        {
            lock (State)
                State.Tags.Add(tag);
        }

        public void ClearTags()
        {
            lock (State)
                State.Tags.Clear();
        }

        /// <summary>The next count requests (module frames or board commands) are answered by resetting the connection.</summary>
        public void DropNext(int count = 1)
        {
            lock (State)
                State.DropCount = count;
        }

        /// <summary>The module leaves the next count version requests unanswered, as while it is still starting up.</summary>
        public void MuteModule(int count)
        {
            lock (State)
                State.MuteCount = count;
        }

        /// <summary>The next module command (with that opcode, or any when opcode is -1) gets this error status.</summary>
        public void FailNext(ushort status, int opcode = -1)
        {
            lock (State)
                State.Fails.Add(new KeyValuePair<int, ushort>(opcode, status));
        }
    }
}

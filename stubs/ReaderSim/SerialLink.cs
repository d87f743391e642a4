// Part of the device stand-in ReaderSim: it stands in for a reader whose module has no main board
// in front of it (--board NONE): a serial board, or a module behind a serial-to-Ethernet server.
// Board commands (IOGET, IOSET, VER ...) get no answer; the module answers its frames at whatever
// speed the host sets. With --serial PATH it serves that device node (one end of a pty pair that
// socat makes, the other end being the host's serial port or USB node) instead of listening on TCP.
using System;
using System.IO;
using System.Threading;

namespace ReaderSim
{
    public partial class Options
    {
        /// <summary>--serial PATH: the device node to serve instead of TCP.</summary>
        public string Serial;
    }

    public partial class Simulator
    {
        string serialPath;
        FileStream serial;

        /// <summary>What it serves: the --serial node, or 127.0.0.1:Port.</summary>
        public string Link { get { return serialPath ?? "127.0.0.1:" + Port; } }

        /// <summary>With --serial, serves that node and returns true; false leaves Start to listen on TCP.</summary>
        bool StartSerial()
        {
            if (serialPath == null)
                return false;
            serial = new FileStream(serialPath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
            FileStream line = serial;
            // A serial line cannot be reset: a pending drop only loses the reply.
            Thread t = new Thread(() =>
            {
                try
                {
                    new Session(line, State, () => { }).Run();
                }
                catch (Exception)
                {
                }
            });
            t.IsBackground = true;
            t.Start();
            return true;
        }

        void StopSerial()
        {
            if (serial != null)
                serial.Dispose();
            serial = null;
        }
    }
}

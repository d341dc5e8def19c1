// Stand-in for System.IO.Ports.SerialPort off Windows: Mono's Open fails on a pseudo-terminal
// ("Inappropriate ioctl for device") and Mono never raises DataReceived. The members FlukeHandler
// calls, doing the I/O on the device file that PortName names (relative to the working directory),
// with a reader thread that raises DataReceived when bytes arrive. As on Windows, a port is held by one
// SerialPort at a time, and text goes through Encoding (ASCII unless set). Compiled into the program in
// place of Mono's SerialPort (warning CS0436).
using System.Text;
using System.Threading;
using Mono.Unix;
using Mono.Unix.Native;

namespace System.IO.Ports
{
    public class SerialPort
    {
        private UnixStream stream;
        private Thread reader;
        private readonly StringBuilder received = new StringBuilder();
        private static readonly System.Collections.Generic.HashSet<string> held = new System.Collections.Generic.HashSet<string>();

        /// <summary>
        /// BaudRate and Handshake are stored but never applied to the device, unlike .NET's
        /// SerialPort, which sets them on the port when it opens.
        /// </summary>
        public int BaudRate { get; set; }
        public Handshake Handshake { get; set; }
        public string PortName { get; set; }
        public bool IsOpen { get; private set; }
        public Encoding Encoding { get; set; } = Encoding.ASCII;

        public event SerialDataReceivedEventHandler DataReceived;

        public void Open()
        {
            int fd;
            lock (held)
            {
                if (held.Contains(PortName))
                {
                    throw new UnauthorizedAccessException("Access to the port '" + PortName + "' is denied.");
                }
                fd = Syscall.open(PortName, OpenFlags.O_RDWR | OpenFlags.O_NOCTTY);
                if (fd < 0)
                {
                    throw new IOException("The port '" + PortName + "' does not exist: " + Stdlib.GetLastError());
                }
                held.Add(PortName);
            }
            stream = new UnixStream(fd, true);
            IsOpen = true;
            reader = new Thread(ReadLoop) { IsBackground = true };
            reader.Start();
        }

        public void Close()
        {
            if (!IsOpen) return;
            IsOpen = false;
            if (Thread.CurrentThread != reader) reader.Join();
            stream.Close();
            lock (held) held.Remove(PortName);
        }

        public string ReadExisting()
        {
            lock (received)
            {
                string text = received.ToString();
                received.Clear();
                return text;
            }
        }

        public void Write(string text)
        {
            byte[] bytes = Encoding.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }

        private void ReadLoop()
        {
            var poll = new[] { new Pollfd { fd = stream.Handle, events = PollEvents.POLLIN } };
            byte[] buffer = new byte[256];
            while (IsOpen)
            {
                if (Syscall.poll(poll, 1, 100) <= 0 || (poll[0].revents & PollEvents.POLLIN) == 0) continue;
                int n = stream.Read(buffer, 0, buffer.Length);
                if (n <= 0) continue;
                lock (received)
                {
                    received.Append(Encoding.GetString(buffer, 0, n));
                }
                // The event arguments are null here, where .NET passes a
                // SerialDataReceivedEventArgs.
                if (DataReceived != null) DataReceived(this, null);
            }
        }
    }
}

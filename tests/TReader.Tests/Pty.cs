using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

namespace TReader.Tests
{
    /// <summary>
    /// The tester's end of a pseudo-terminal whose other end is named like a COM port: a symlink
    /// in the working folder, where Mono looks for a port name such as "COM7".
    /// </summary>
    sealed class Pty : IDisposable
    {
        [DllImport("libc")] static extern int posix_openpt(int flags);
        [DllImport("libc")] static extern int grantpt(int fd);
        [DllImport("libc")] static extern int unlockpt(int fd);
        [DllImport("libc")] static extern IntPtr ptsname(int fd);
        [DllImport("libc")] static extern int symlink(string target, string link);
        [DllImport("libc")] static extern IntPtr read(int fd, byte[] buf, IntPtr count);
        [DllImport("libc")] static extern IntPtr write(int fd, byte[] buf, IntPtr count);
        [DllImport("libc")] static extern int poll(ref PollFd fds, uint nfds, int timeout);
        [DllImport("libc")] static extern int close(int fd);
        [DllImport("libc")] static extern int open(string path, int flags);
        [DllImport("libc")] static extern int ioctl(int fd, int request, int arg);
        struct PollFd { public int fd; public short events, revents; }

        readonly int fd;
        readonly string slave;

        public Pty(string portName)
        {
            fd = posix_openpt(2 | 0x100); // O_RDWR | O_NOCTTY
            grantpt(fd);
            unlockpt(fd);
            string link = Path.Combine(Environment.CurrentDirectory, portName);
            File.Delete(link);
            slave = Marshal.PtrToStringAnsi(ptsname(fd));
            symlink(slave, link);
        }

        public void Write(params byte[] data) { write(fd, data, (IntPtr)data.Length); }

        /// <summary>Reads up to count bytes, waiting at most 3 s for them.</summary>
        public byte[] Read(int count)
        {
            var buf = new byte[count];
            int got = 0;
            DateTime end = DateTime.Now.AddSeconds(3);
            while (got < count && DateTime.Now < end)
            {
                var p = new PollFd { fd = fd, events = 1 };
                if (poll(ref p, 1, 100) <= 0 || (p.revents & 1) == 0) continue;
                var chunk = new byte[count - got];
                int n = (int)read(fd, chunk, (IntPtr)chunk.Length);
                if (n <= 0) break;
                Array.Copy(chunk, 0, buf, got, n);
                got += n;
            }
            return buf.Take(got).ToArray();
        }

        public void Dispose() { close(fd); }

        /// <summary>Suspends the port's output (TCXONC, TCOOFF), so its writes wait.</summary>
        public void StopOutput()
        {
            int s = open(slave, 2 | 0x100);
            ioctl(s, 0x540A, 0);
            close(s);
        }

        /// <summary>True when no one holds the port open (the tester's end sees a hangup).</summary>
        public bool HungUp
        {
            get { var p = new PollFd { fd = fd, events = 1 }; poll(ref p, 1, 0); return (p.revents & 0x10) != 0; }
        }

        /// <summary>
        /// Sends data to the port and, once it is there, raises DataReceived as Windows does
        /// (Mono never raises it on Linux).
        /// </summary>
        public void Send(SerialPort port, params byte[] data)
        {
            Write(data);
            for (int i = 0; i < 100 && port.BytesToRead < data.Length; i++) Thread.Sleep(20);
            var args = typeof(SerialDataReceivedEventArgs).GetConstructor(BindingFlags.Instance | BindingFlags.NonPublic,
                null, new[] { typeof(SerialData) }, null).Invoke(new object[] { SerialData.Chars });
            typeof(SerialPort).GetMethod("OnDataReceived", BindingFlags.Instance | BindingFlags.NonPublic,
                null, new[] { args.GetType() }, null).Invoke(port, new[] { args });
        }
    }
}

// Stand-in for the SBE41 CTD, which is a device. It sits on a pseudo-terminal whose slave is linked as
// ./COM4 in the working directory, sends a startup message when the port is first opened and a sample
// each time it is opened again, prompts on a lone CR and echoes every other line it receives.
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace SBE41
{
    public class Sbe41StandIn
    {
        public const string StartupMessage = "SBE 41 CTD stand-in\r\nwaiting for commands\r\n";
        private const int O_RDWR = 2, O_NOCTTY = 0x100;
        private const short POLLIN = 1, POLLHUP = 0x10;

        [StructLayout(LayoutKind.Sequential)]
        private struct PollFd { public int fd; public short events; public short revents; }

        [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
        [DllImport("libc")] private static extern int grantpt(int fd);
        [DllImport("libc")] private static extern int unlockpt(int fd);
        [DllImport("libc")] private static extern IntPtr ptsname(int fd);
        [DllImport("libc")] private static extern int open(string path, int flags);
        [DllImport("libc")] private static extern int close(int fd);
        [DllImport("libc")] private static extern int poll([In, Out] PollFd[] fds, uint count, int timeout);
        [DllImport("libc")] private static extern int read(int fd, byte[] buffer, nint count);
        [DllImport("libc")] private static extern int write(int fd, byte[] buffer, nint count);

        private readonly int master;
        private int samples = 0;

        /// <summary>Opens the pseudo-terminal and links ./COM4 in the working directory to its slave.</summary>
        public Sbe41StandIn()
        {
            master = posix_openpt(O_RDWR | O_NOCTTY);
            if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
                throw new IOException("No pseudo-terminal: errno " + Marshal.GetLastWin32Error());
            string slave = Marshal.PtrToStringAnsi(ptsname(master));
            close(open(slave, O_RDWR | O_NOCTTY)); // the master reports POLLHUP only once the slave has been closed
            File.Delete("COM4");
            File.CreateSymbolicLink("COM4", slave);
        }

        public static void Main()
        {
            Console.WriteLine("SBE41 stand-in on ./COM4");
            new Sbe41StandIn().Run();
        }

        /// <summary>Serves the port until the process ends. POLLHUP on the master means that the port is closed.</summary>
        public void Run()
        {
            bool open = false, openedBefore = false;
            StringBuilder line = new StringBuilder();
            byte[] buffer = new byte[256];
            PollFd[] fds = { new PollFd { fd = master, events = POLLIN } };
            while (true)
            {
                poll(fds, 1, 100);
                if ((fds[0].revents & POLLHUP) != 0)
                {
                    open = false;
                    Thread.Sleep(10);
                    continue;
                }
                if (!open)
                {
                    open = true;
                    Thread.Sleep(100); // the program sets the line up right after opening it
                    Send(openedBefore ? Sample() : StartupMessage);
                    openedBefore = true;
                }
                if ((fds[0].revents & POLLIN) == 0)
                    continue;
                int count = read(master, buffer, buffer.Length);
                for (int i = 0; i < count; i++)
                {
                    if (buffer[i] != '\r' && buffer[i] != '\n')
                    {
                        line.Append((char)buffer[i]);
                        continue;
                    }
                    Answer(line.ToString());
                    line.Clear();
                }
            }
        }

        private void Answer(string received)
        {
            Console.WriteLine("SBE41 stand-in received: " + received);
            if (received.Length == 0)
            {
                Send("S>\r\n");
                return;
            }
            Send(received + "\r\n");
            if (received == "pts" || received == "fp")
                Send(Sample());
        }

        /// <summary>Pressure in dbar and temperature in degrees C, changing from sample to sample.</summary>
        private string Sample()
        {
            samples++;
            return string.Format(CultureInfo.InvariantCulture, "{0,8:F2}, {1,8:F4}\r\n", 10 + 0.25 * samples, 15 - 0.0125 * samples);
        }

        private void Send(string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            write(master, bytes, bytes.Length);
        }
    }
}

// Puts the LocoNet command-station stand-in at the far end of a serial line on this machine: it opens a pseudo-terminal
// pair through libc (posix_openpt), serves the master side and leaves the slave path (/dev/pts/N) for the adapter's
// serial-port setting. Linux only.
using System.Runtime.InteropServices;

namespace PelroVik.Stubs.LocoNet;

public sealed unsafe partial class PseudoTerminalPort : IDisposable
{
    private const int ReadWrite = 2, NoControllingTerminal = 0x100, PollIn = 1;
    private readonly int master;
    private readonly int slave;
    private readonly LocoNetCommandStation station;
    private readonly CancellationTokenSource stopping = new();
    private readonly Thread pump;

    public PseudoTerminalPort(LocoNetCommandStation station)
    {
        this.station = station;
        master = posix_openpt(ReadWrite | NoControllingTerminal);
        if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0) throw new IOException($"posix_openpt failed (errno {Marshal.GetLastPInvokeError()}).");
        var name = stackalloc byte[128];
        if (ptsname_r(master, name, 128) != 0) throw new IOException("ptsname_r failed.");
        SlavePath = Marshal.PtrToStringUTF8((nint)name)!;
        // Holding the slave open keeps the master readable while the adapter reopens the port; raw mode as a serial line.
        slave = open(SlavePath, ReadWrite | NoControllingTerminal);
        var termios = stackalloc byte[256];
        if (slave < 0 || tcgetattr(slave, termios) != 0) throw new IOException($"Cannot open {SlavePath}.");
        // Unlike a real serial line, a pseudo-terminal has no physical line speed, so the baud
        // rate the adapter sets is accepted but does not pace the bytes.
        cfmakeraw(termios);
        tcsetattr(slave, 0, termios);
        pump = new Thread(Pump) { IsBackground = true, Name = "LocoNet stand-in" };
        pump.Start();
    }

    /// <summary>The device path the adapter opens as its serial port.</summary>
    public string SlavePath { get; }

    private void Pump()
    {
        var buffer = new byte[512];
        var poll = new PollFd { Fd = master, Events = PollIn };
        while (!stopping.IsCancellationRequested)
        {
            if (Poll(&poll, 1, 100) <= 0 || (poll.Revents & PollIn) == 0) continue;
            nint count;
            fixed (byte* data = buffer) count = read(master, data, buffer.Length);
            if (count <= 0) continue;
            var answer = station.Receive(buffer.AsSpan(0, (int)count));
            fixed (byte* data = answer)
                for (var written = 0; written < answer.Length;)
                {
                    var result = write(master, data + written, answer.Length - written);
                    if (result <= 0) break;
                    written += (int)result;
                }
        }
    }

    public void Dispose()
    {
        stopping.Cancel();
        pump.Join();
        close(slave);
        close(master);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PollFd { public int Fd; public short Events; public short Revents; }

    [LibraryImport("libc", SetLastError = true)] private static partial int posix_openpt(int flags);
    [LibraryImport("libc")] private static partial int grantpt(int fd);
    [LibraryImport("libc")] private static partial int unlockpt(int fd);
    [LibraryImport("libc")] private static partial int ptsname_r(int fd, byte* buffer, nint length);
    [LibraryImport("libc", StringMarshalling = StringMarshalling.Utf8)] private static partial int open(string path, int flags);
    [LibraryImport("libc")] private static partial int tcgetattr(int fd, byte* termios);
    [LibraryImport("libc")] private static partial int tcsetattr(int fd, int action, byte* termios);
    [LibraryImport("libc")] private static partial void cfmakeraw(byte* termios);
    [LibraryImport("libc", EntryPoint = "poll")] private static partial int Poll(PollFd* fds, nuint count, int timeout);
    [LibraryImport("libc")] private static partial nint read(int fd, byte* buffer, nint count);
    [LibraryImport("libc")] private static partial nint write(int fd, byte* buffer, nint count);
    [LibraryImport("libc")] private static partial int close(int fd);
}

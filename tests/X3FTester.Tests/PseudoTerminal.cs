using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace X3FTester.Tests;

/// <summary>
/// A pseudo-terminal whose slave end stands for a bar's serial port; the test answers on the
/// master end as the bar would.
/// </summary>
internal sealed class PseudoTerminal : IDisposable
{
    private const int O_RDWR = 2;
    private const int O_NOCTTY = 0x100;
    private const short POLLIN = 1;

    [StructLayout(LayoutKind.Sequential)]
    private struct PollFd
    {
        public int Fd;
        public short Events;
        public short Revents;
    }

    [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
    [DllImport("libc", SetLastError = true)] private static extern int grantpt(int fd);
    [DllImport("libc", SetLastError = true)] private static extern int unlockpt(int fd);
    [DllImport("libc")] private static extern IntPtr ptsname(int fd);
    [DllImport("libc", SetLastError = true)] private static extern int poll(ref PollFd fd, uint count, int timeout);
    [DllImport("libc", SetLastError = true)] private static extern nint read(int fd, byte[] buffer, nint count);
    [DllImport("libc", SetLastError = true)] private static extern nint write(int fd, byte[] buffer, nint count);
    [DllImport("libc")] private static extern int close(int fd);

    private readonly int _master;

    public string SlavePath { get; }

    public PseudoTerminal()
    {
        _master = posix_openpt(O_RDWR | O_NOCTTY);
        if (_master < 0 || grantpt(_master) != 0 || unlockpt(_master) != 0)
            throw new InvalidOperationException("No pseudo-terminal: errno " + Marshal.GetLastPInvokeError());
        SlavePath = Marshal.PtrToStringAnsi(ptsname(_master))!;
    }

    /// <summary>
    /// Waits until the port sends <paramref name="command"/>, then writes each of
    /// <paramref name="lines"/> with a newline. Gives up after ten seconds.
    /// </summary>
    public Task AnswerAsync(string command, params string[] lines) => Task.Run(() =>
    {
        var received = new StringBuilder();
        var buffer = new byte[256];
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!received.ToString().Contains(command))
        {
            if (DateTime.UtcNow > deadline)
                throw new TimeoutException("The port never sent " + command);
            var fd = new PollFd { Fd = _master, Events = POLLIN };
            // Until the port is opened the master reports a hang-up instead of data.
            if (poll(ref fd, 1, 100) <= 0 || (fd.Revents & POLLIN) == 0)
            {
                Thread.Sleep(20);
                continue;
            }
            var count = read(_master, buffer, buffer.Length);
            if (count > 0)
                received.Append(Encoding.ASCII.GetString(buffer, 0, (int)count));
        }

        var answer = Encoding.ASCII.GetBytes(string.Concat(Array.ConvertAll(lines, l => l + "\n")));
        write(_master, answer, answer.Length);
    });

    public void Dispose() => close(_master);
}

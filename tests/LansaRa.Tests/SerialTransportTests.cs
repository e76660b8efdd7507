/*
 * Runs DormevanU24SerialTransport over a real pseudo-terminal pair made by socat, and checks a
 * write that is cancelled while it runs. The pty test needs socat on the path, and its finally
 * block kills the process.
 */
using System.Diagnostics;
using System.Text;
using LansaRa.Protocol.Exceptions;
using LansaRa.Protocol.Transport;

namespace LansaRa.Tests;

public sealed class SerialTransportTests
{
    [Fact]
    public async Task BytesCrossAPtyPairBothWaysThenItCloses()
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        string first = Path.Combine(folder, "A");
        string second = Path.Combine(folder, "B");
        using var socat = Process.Start("socat", $"pty,raw,echo=0,link={first} pty,raw,echo=0,link={second}");
        try
        {
            // socat makes the two links asynchronously; the loop polls for them and fails early if
            // socat has already exited.
            while (!File.Exists(first) || !File.Exists(second))
            {
                Assert.False(socat.HasExited);
                await Task.Delay(50);
            }

            await using var a = new DormevanU24SerialTransport(first);
            await using var b = new DormevanU24SerialTransport(second);
            await a.OpenAsync();
            await b.OpenAsync();

            await a.WriteAsync("ST\r"u8.ToArray());
            Assert.Equal("ST\r", await ReadAsync(b, 3));
            await b.WriteAsync("RS OK\r"u8.ToArray());
            Assert.Equal("RS OK\r", await ReadAsync(a, 6));

            await a.CloseAsync();
            Assert.False(a.IsOpen);
            // After CloseAsync, a read fails with the library's transport exception.
            await Assert.ThrowsAsync<DormevanU24TransportException>(() => a.ReadAsync(new byte[1]).AsTask());
        }
        finally
        {
            socat.Kill();
        }
    }

    [Fact]
    public async Task AWriteCancelledWhileItRunsIsReportedAsWritten()
    {
        using var cancel = new CancellationTokenSource();

        // The write delegate itself cancels the token, so cancellation arrives mid-write; the test
        // passes if no exception escapes.
        await DormevanU24SerialTransport.RunSynchronousWriteAsync(cancel.Cancel, cancel.Token);
    }

    private static async Task<string> ReadAsync(DormevanU24SerialTransport transport, int count)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        var buffer = new byte[count];
        int read = 0;
        // A read may return fewer bytes than asked, so it loops until count bytes arrive or the
        // five-second token cancels.
        while (read < count)
        {
            read += await transport.ReadAsync(buffer.AsMemory(read), timeout.Token);
        }

        return Encoding.ASCII.GetString(buffer);
    }
}

/*
 * Drives the protocol device against a ScriptedTransport that replays canned answer lines, then
 * checks both the parsed results and the exact text the device wrote. Most tests go through
 * ConnectedAsync, which queues the answers a connect needs for the chosen checksum mode ahead of
 * the test's own answers and then clears the write log. Answers are consumed one script entry per
 * CR-terminated write, so their order must match the order of commands, and a lone null byte takes
 * no entry. Raw-session tests cover recovery, and the other tests cover framing changes and
 * disconnection on timeouts and malformed lines.
 */
using LansaRa.Protocol.Device;
using LansaRa.Protocol.Exceptions;
using LansaRa.Protocol.Models;
using LansaRa.Protocol.Protocol;
using static LansaRa.Protocol.Models.DormevanU24DataValidity;
using static LansaRa.Protocol.Models.DormevanU24MeasurementStatus;

namespace LansaRa.Tests;

public sealed class DeviceTests
{
    private const string Record = "RD 1.000 mV OK VALID";

    /// <summary>
    /// Status line with default values; after the checksum-mode field come logging state 0 and
    /// sensor power 1, the same positions ReadStatus traces.
    /// </summary>
    private static string Status(int checksumMode) => $"ST LANSARA 1.00000 0.00000 mV 1 2 1 0 0 1 0 {checksumMode} 0 1";

    private static string C(string payload) => DormevanU24Checksum.Append(payload);

    /// <summary>
    /// Mode 0 connects on one plain ST. In modes 1 and 2 the plain ST draws a checksummed UNDEF
    /// ERROR, and only the framed retry gets the status, so two entries are needed.
    /// </summary>
    private static string[][] ConnectAnswers(int mode) =>
        mode == 0 ? [[Status(0)]] : [[C("UNDEF ERROR")], [C(Status(mode))]];

    /// <summary>A device connected over a scripted transport, with the connect's writes forgotten.</summary>
    private static async Task<(DormevanU24Device Device, ScriptedTransport Transport)> ConnectedAsync(
        int mode, params string[][] answers)
    {
        // Connect answers go first because the connect's writes consume them before any command of
        // the test.
        var transport = new ScriptedTransport([.. ConnectAnswers(mode), .. answers]);
        var device = new DormevanU24Device(transport, TimeSpan.FromMilliseconds(500), TimeSpan.FromMilliseconds(500));
        await device.ConnectAsync();
        // Clearing here makes every later Written assertion start after the connect's ST writes.
        transport.Written.Clear();
        return (device, transport);
    }

    /// <summary>
    /// The expected writes show discovery: always a plain ST first, then in modes 1 and 2 a second
    /// ST framed by DormevanU24Checksum.
    /// </summary>
    [Theory]
    [InlineData(0, new[] { "ST\r" })]
    [InlineData(1, new[] { "ST\r", "ST@A7\r" })]
    [InlineData(2, new[] { "ST\r", "ST@A7\r" })]
    public async Task ConnectDiscoversTheChecksumMode(int mode, string[] written)
    {
        var transport = new ScriptedTransport(ConnectAnswers(mode));
        await using var device = new DormevanU24Device(transport);

        DormevanU24Status status = await device.ConnectAsync();

        Assert.Equal((DormevanU24ChecksumMode)mode, status.ChecksumMode);
        Assert.True(device.IsConnected);
        Assert.Equal(written, transport.Written);
    }

    [Fact]
    public async Task ReadMeasurement()
    {
        // In mode 1 the request is framed too, so RD goes out with its checksum suffix.
        var (device, transport) = await ConnectedAsync(1, [C("RD -1.250 mV UNDER INVALID")]);

        DormevanU24Measurement measurement = await device.ReadAsync();

        // The measurement keeps the raw text "-1.250" beside the parsed -1.25 and maps UNDER and
        // INVALID to the enums.
        Assert.Equal(new DormevanU24Measurement("-1.250", -1.25m, "mV", Under, Invalid), measurement);
        Assert.Equal(["RD@96\r"], transport.Written);
    }

    [Fact]
    public async Task ReadStatus()
    {
        // Traced: AV 8, update rate 3 becomes Fast, 1 becomes true, CS 0 becomes Off, logging
        // state 2 becomes DataAvailable and the final 0 becomes false.
        var (device, transport) = await ConnectedAsync(0, ["ST NAME 2.50000 -1.00000 V 8 3 60 100 1 30 5 0 2 0"]);

        DormevanU24Status status = await device.GetStatusAsync();

        Assert.Equal(new DormevanU24Status("NAME", "2.50000", 2.5m, "-1.00000", -1m, "V", 8, DormevanU24UpdateRate.Fast,
            60, 100, true, 30, 5, DormevanU24ChecksumMode.Off, DormevanU24LoggingState.DataAvailable, false), status);
        Assert.Equal(["ST\r"], transport.Written);
    }

    [Fact]
    public async Task SensorPower()
    {
        var (device, transport) = await ConnectedAsync(0, ["PW OK"]);

        await device.SetPowerAsync(false);

        Assert.Equal(["PW 0\r"], transport.Written);
    }

    [Fact]
    public async Task StartAndStopLogging()
    {
        var (device, transport) = await ConnectedAsync(0, ["LS OK"], ["LE OK"]);

        await device.StartLoggingAsync();
        await device.StopLoggingAsync();

        Assert.Equal(["LS\r", "LE\r"], transport.Written);
    }

    [Fact]
    public async Task ChangeSettingRefusesBadValuesAndReportsRejections()
    {
        var (device, transport) = await ConnectedAsync(0, ["SF OK"], ["UN BUSY"], ["AV INVALID"]);

        // Local checks throw before anything is written: 0 averaging samples is out of range and a
        // name with a space is refused.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => device.SetAverageSamplesAsync(0));
        await Assert.ThrowsAsync<ArgumentException>(() => device.SetDeviceNameAsync("TWO WORDS"));
        Assert.Empty(transport.Written);
        // 2.5 is sent in the six-digit form 2.50000.
        await device.SetScaleFactorAsync("2.5");
        // BUSY and INVALID answers raise DormevanU24CommandException with the matching
        // ResponseKind, but the connection stays up, unlike the protocol errors in
        // MalformedAnswerDisconnects.
        var busy = await Assert.ThrowsAsync<DormevanU24CommandException>(() => device.SetUnitAsync("V"));
        // 200 passes the local check and is sent, so the INVALID comes from the scripted answer.
        var invalid = await Assert.ThrowsAsync<DormevanU24CommandException>(() => device.SetAverageSamplesAsync(200));

        Assert.Equal((DormevanU24ResponseKind.Busy, DormevanU24ResponseKind.Invalid), (busy.ResponseKind, invalid.ResponseKind));
        Assert.Equal(["SF 2.50000\r", "UN V\r", "AV 200\r"], transport.Written);
        Assert.True(device.IsConnected);
    }

    [Fact]
    public async Task ChangeChecksumModeThenTalkInTheNewFraming()
    {
        // Framing switches after each CS: CS 2 goes out plain and its OK comes back plain, then RD
        // is framed; CS 0 is itself framed and answered framed, and only the next RD is plain.
        var (device, transport) = await ConnectedAsync(0, ["CS OK"], [C(Record)], [C("CS OK")], [Record]);

        await device.SetChecksumModeAsync(DormevanU24ChecksumMode.Verify);
        await device.ReadAsync();
        await device.SetChecksumModeAsync(DormevanU24ChecksumMode.Off);
        await device.ReadAsync();

        Assert.Equal(["CS 2\r", "RD@96\r", "CS 0@E6\r", "RD\r"], transport.Written);
    }

    [Fact]
    public async Task DownloadLog()
    {
        // Mode 2 frames every request and answer. The scripts are a two-record log with metadata,
        // an empty log answered by LD 0 alone, then BUSY.
        var (device, transport) = await ConnectedAsync(2,
            [C("LD 2"), C("LD 0 LANSARA 10 1.00000 0.00000 4 1 5 0"), C("LD 1 1.500 mV OK VALID"), C("LD 2 2.000 mV OVER INVALID"), C("LD END")],
            [C("LD 0")],
            [C("LD BUSY")]);

        // Without an argument the request is LD 0; passing 100 sends LD 100.
        DormevanU24LogData log = await device.DownloadLogAsync();
        DormevanU24LogData empty = await device.DownloadLogAsync(100);
        var busy = await Assert.ThrowsAsync<DormevanU24CommandException>(() => device.DownloadLogAsync());

        Assert.Equal(new DormevanU24LogMetadata("LANSARA", 10, "1.00000", 1m, "0.00000", 0m, 4, true, 5, 0), log.Metadata);
        Assert.Equal([new(1, "1.500", 1.5m, "mV", Ok, Valid), new(2, "2.000", 2m, "mV", Over, Invalid)], log.Records);
        // An LD 0 answer gives null metadata and no records rather than an error.
        Assert.Null(empty.Metadata);
        Assert.Empty(empty.Records);
        Assert.Equal(DormevanU24ResponseKind.Busy, busy.ResponseKind);
        Assert.Equal(["LD 0@E0\r", "LD 100@41\r", "LD 0@E0\r"], transport.Written);
        Assert.True(device.IsConnected);
    }

    [Fact]
    public async Task RawSessionRecoversFromOffSkippingResidualLines()
    {
        // The RD answer scripts two extra lines, so LD 1 and LD END are still unread when recovery
        // starts.
        var (device, transport) = await ConnectedAsync(0, [Record, "LD 1", "LD END"], ["RS OK"], [Status(0)], [Record]);

        await using (DormevanU24RawSession session = await device.BeginRawSessionAsync())
        {
            await session.SendLineAsync("RD");
            await session.SendNullAsync();
            Assert.Equal(Record, await session.ReadLineAsync());
            // Per the expected writes, recovery sends another null byte, then RS, passes the
            // leftover lines until RS OK, then ST to learn the checksum mode.
            DormevanU24Status status = await session.RecoverAsync(TimeSpan.FromSeconds(1));
            Assert.Equal(DormevanU24ChecksumMode.Off, status.ChecksumMode);
        }

        await device.ReadAsync();
        Assert.Equal(["RD\r", "\0", "\0", "RS\r", "ST\r", "RD\r"], transport.Written);
    }

    [Fact]
    public async Task RawSessionRecoversFromCheckedMode()
    {
        // A plain RD in mode 1 draws a framed UNDEF ERROR plus a leftover LD END. The first plain
        // RS also draws UNDEF ERROR, so recovery repeats RS framed, passes over the leftover
        // reading to RS OK, then asks for status framed.
        var (device, transport) = await ConnectedAsync(1,
            [C("UNDEF ERROR"), C("LD END")], [C("UNDEF ERROR")], [C(Record), C("RS OK")], [C(Status(1))]);

        await using (DormevanU24RawSession session = await device.BeginRawSessionAsync())
        {
            await session.SendLineAsync("RD");
            // The raw session returns lines as received, checksum suffix included.
            Assert.Equal(C("UNDEF ERROR"), await session.ReadLineAsync());
            DormevanU24Status status = await session.RecoverAsync(TimeSpan.FromSeconds(1));
            Assert.Equal(DormevanU24ChecksumMode.Check, status.ChecksumMode);
        }

        Assert.True(device.IsConnected);
        Assert.Equal(["RD\r", "\0", "RS\r", "RS@A5\r", "ST@A7\r"], transport.Written);
    }

    [Fact]
    public async Task RawSessionDisposedWithoutRecoveryDisconnects()
    {
        var (device, transport) = await ConnectedAsync(0);

        // Disposing a raw session without RecoverAsync leaves the device disconnected and the
        // transport closed.
        await using (await device.BeginRawSessionAsync())
        {
        }

        Assert.False(device.IsConnected);
        Assert.False(transport.IsOpen);
    }

    /// <summary>
    /// One line carries a line feed before its CR; the other is the reading padded with spaces to
    /// 257 characters.
    /// </summary>
    public static TheoryData<string> UnreadableLines => [Record + "\n", Record.PadRight(257)];

    [Theory]
    [MemberData(nameof(UnreadableLines))]
    public async Task LineReaderRefusesLineFeedAndOverlongLines(string line)
    {
        var (device, _) = await ConnectedAsync(0, [line]);

        await using DormevanU24RawSession session = await device.BeginRawSessionAsync();
        await session.SendLineAsync("RD");

        await Assert.ThrowsAsync<DormevanU24ProtocolException>(() => session.ReadLineAsync().AsTask());
    }

    [Fact]
    public async Task RawSessionRecoveryRefusesAnUnexpectedLine()
    {
        // Unlike the leftover lines passed over in the recovery tests, this reading with the
        // non-numeric value x makes recovery throw and disconnect.
        var (device, transport) = await ConnectedAsync(0, ["RD x mV OK VALID"], ["RS OK"]);

        await using DormevanU24RawSession session = await device.BeginRawSessionAsync();
        await session.SendLineAsync("RD");

        await Assert.ThrowsAsync<DormevanU24ProtocolException>(() => session.RecoverAsync(TimeSpan.FromSeconds(1)));
        Assert.False(device.IsConnected);
        Assert.False(transport.IsOpen);
    }

    [Fact]
    public async Task ConnectWaitsWhileARawSessionHoldsTheLine()
    {
        // Only the first ST and the session's RD are answered, so if the second ConnectAsync wrote
        // a CR-terminated command it would take the Record meant for the session.
        var transport = new ScriptedTransport([Status(0)], [Record]);
        var client = new DormevanU24ProtocolClient(transport, TimeSpan.FromMilliseconds(500), TimeSpan.FromMilliseconds(500));
        await client.ConnectAsync(CancellationToken.None);
        await using DormevanU24RawSession session = await client.BeginRawSessionAsync(CancellationToken.None);

        using var cancel = new CancellationTokenSource(TimeSpan.FromMilliseconds(100));
        // The second connect waits while the session holds the line; the 100 ms cancellation ends
        // the wait, and the transport stays open.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => client.ConnectAsync(cancel.Token));

        Assert.True(transport.IsOpen);
        await session.SendLineAsync("RD");
        Assert.Equal(Record, await session.ReadLineAsync());
    }

    [Fact]
    public async Task DisconnectAndConnectAgain()
    {
        // The extra Status(0) answers the reconnect's ST.
        var (device, transport) = await ConnectedAsync(0, [Status(0)]);

        await device.DisconnectAsync();
        Assert.False(transport.IsOpen);
        // While disconnected a command throws without writing, since Written ends up holding only
        // the reconnect's ST.
        await Assert.ThrowsAsync<InvalidOperationException>(() => device.ReadAsync());
        await device.ConnectAsync();

        Assert.True(device.IsConnected);
        Assert.Equal(["ST\r"], transport.Written);
    }

    [Fact]
    public async Task TimeoutDisconnects()
    {
        // No answer is scripted for RD, so the read times out, and a timeout closes the transport
        // and disconnects.
        var (device, transport) = await ConnectedAsync(0, []);

        await Assert.ThrowsAsync<DormevanU24TimeoutException>(() => device.ReadAsync());

        Assert.False(device.IsConnected);
        Assert.False(transport.IsOpen);
    }

    public static TheoryData<int, string[]> MalformedAnswers => new()
    {
        { 0, ["RD 1.000 mV OK"] },
        { 2, ["RD 1.000 mV OK VALID@00"] },
        { 0, ["LD 201"] },
        { 0, ["LD 1", "LD 0 LANSARA 10 1.0 0.00000 4 1 5 0", "LD 1 1.000 mV OK VALID", "LD END"] },
        { 0, ["LD 2", "LD 0 LANSARA 10 1.00000 0.00000 4 1 5 0", "LD 2 1.000 mV OK VALID", "LD 1 1.000 mV OK VALID", "LD END"] },
        { 0, ["LD 1", "LD 0 LANSARA 10 1.00000 0.00000 4 1 5 0", "LD 1 1.000 mV OK VALID", "LD 2 1.000 mV OK VALID"] },
    };

    [Theory]
    [MemberData(nameof(MalformedAnswers))]
    public async Task MalformedAnswerDisconnects(int mode, string[] answer)
    {
        var (device, transport) = await ConnectedAsync(mode, answer);

        // Lines starting with LD go to DownloadLogAsync and others to ReadAsync; either way a
        // protocol error must close the transport.
        await Assert.ThrowsAsync<DormevanU24ProtocolException>(() =>
            answer[0].StartsWith("LD", StringComparison.Ordinal) ? device.DownloadLogAsync() : device.ReadAsync());

        Assert.False(device.IsConnected);
        Assert.False(transport.IsOpen);
    }
}

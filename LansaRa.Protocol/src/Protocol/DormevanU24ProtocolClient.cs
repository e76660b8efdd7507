/*
 * Serialises a command-and-reply protocol over one transport so that only one transaction runs at
 * a time. ConnectAsync probes the device with plain and checksummed "ST" commands to learn its
 * checksum mode. The public commands then run through ExecuteAsync under that mode. A failed
 * exchange clears the mode and closes the transport, so the caller must connect again. A raw
 * session keeps the transaction gate from BeginRawSessionAsync until recovery, disposal or failure
 * completes it, and rawWriteGate orders its user writes against recovery.
 */
using System.Text;
using LansaRa.Protocol.Exceptions;
using LansaRa.Protocol.Models;
using LansaRa.Protocol.Transport;

namespace LansaRa.Protocol.Protocol;

/// <summary>
/// Orders all device-bound command headers and lines in one transaction.
/// </summary>
internal sealed class DormevanU24ProtocolClient
{
    private readonly IDormevanU24Transport transport;
    /// <summary>
    /// Replaced on each connect, so the new connection starts with a new reader; the command, log
    /// and raw-session paths all read from whichever reader is current.
    /// </summary>
    private DormevanU24LineReader lineReader;
    private readonly TimeSpan normalTimeout;
    private readonly TimeSpan extendedTimeout;
    /// <summary>
    /// Held for one whole command exchange. A raw session keeps holding it after
    /// BeginRawSessionAsync returns, and only CompleteRawSession releases it.
    /// </summary>
    private readonly SemaphoreSlim transactionGate = new(1, 1);
    /// <summary>
    /// Orders raw user writes against recovery and disposal, so a user line cannot be written in
    /// between recovery's stop and status commands.
    /// </summary>
    private readonly SemaphoreSlim rawWriteGate = new(1, 1);
    /// <summary>
    /// Null means not connected or not yet known; ExecuteAsync and BeginRawSessionAsync refuse to
    /// run while it is null.
    /// </summary>
    private DormevanU24ChecksumMode? checksumMode;
    /// <summary>
    /// Source of session ids. The first Interlocked.Increment gives 1, so no session ever gets 0,
    /// which the raw-session fields use to mean none.
    /// </summary>
    private long rawSessionSequence;
    /// <summary>
    /// Id of the session that owns the transaction gate, or 0 when none does; it is cleared only by
    /// the compare-exchange in CompleteRawSession.
    /// </summary>
    private long activeRawSession;
    /// <summary>
    /// Id of the session under recovery or disposal, or 0; while it matches a session, that
    /// session's user writes are refused.
    /// </summary>
    private long recoveringRawSession;
    public DormevanU24ProtocolClient(IDormevanU24Transport transport, TimeSpan normalTimeout, TimeSpan extendedTimeout)
    {
        this.transport = transport;
        this.normalTimeout = Positive(normalTimeout, nameof(normalTimeout));
        this.extendedTimeout = Positive(extendedTimeout, nameof(extendedTimeout));
        lineReader = new DormevanU24LineReader(transport, 256);
    }
    public async Task<DormevanU24Status> ConnectAsync(CancellationToken cancellationToken)
    {
        await transactionGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            try
            {
                await transport.OpenAsync(cancellationToken).ConfigureAwait(false);
                lineReader = new DormevanU24LineReader(transport, 256);
                // A device with checksums off answers this plain "ST" with a status line; a device
                // with checksums on answers with a checksummed error frame instead.
                string first = await SendAndReadLineAsync("ST", normalTimeout, cancellationToken).ConfigureAwait(false);
                // A reply that does not split as a checksum frame is treated as unchecked, and the
                // status it reports must itself say Off.
                if (!DormevanU24Checksum.TrySplit(first, out _, out _))
                {
                    DormevanU24Status offStatus = Parse(() => DormevanU24ResponseParser.ParseStatus(first, DormevanU24ChecksumMode.Off));
                    if (offStatus.ChecksumMode != DormevanU24ChecksumMode.Off)
                        throw new DormevanU24ProtocolException("ST checksum mode conflicts with its response format.");
                    checksumMode = offStatus.ChecksumMode;
                    return offStatus;
                }
                // A framed reply must verify and must be the UNDEF ERROR that a checksum-mode
                // device gives for an unchecked command; any other framed reply stops discovery.
                DormevanU24BasicResponse probe = Parse(() => DormevanU24ResponseParser.ParseBasic(first, DormevanU24ChecksumMode.Verify));
                if (probe.Command != "UNDEF" || probe.Kind != DormevanU24ResponseKind.Error)
                    throw new DormevanU24ProtocolException("Only a checked UNDEF ERROR permits checksum discovery to continue.");
                // The second "ST" is built in Verify mode, so the device accepts it whichever
                // checksum mode it is in.
                string second = await SendAndReadLineAsync(DormevanU24CommandBuilder.ReadStatus(DormevanU24ChecksumMode.Verify),
                    normalTimeout, cancellationToken).ConfigureAwait(false);
                DormevanU24Status check = Parse(() => DormevanU24ResponseParser.ParseStatus(second, DormevanU24ChecksumMode.Check));
                // The reply is first parsed in Check mode to read the reported mode. If that mode
                // is Verify, the line is parsed again in Verify mode; Off contradicts the framed
                // reply, so it throws.
                DormevanU24Status status = check.ChecksumMode switch
                {
                    DormevanU24ChecksumMode.Check => check,
                    DormevanU24ChecksumMode.Verify => Parse(() => DormevanU24ResponseParser.ParseStatus(second, DormevanU24ChecksumMode.Verify)),
                    _ => throw new DormevanU24ProtocolException("ST checksum mode conflicts with its response format.")
                };
                checksumMode = status.ChecksumMode;
                return status;
            }
            catch
            {
                // Clearing the mode and closing on any failure, including cancellation, leaves the
                // client unconnected rather than half-probed.
                checksumMode = null;
                await CloseAfterFailureAsync().ConfigureAwait(false);
                throw;
            }
        }
        finally { transactionGate.Release(); }
    }
    public async Task DisconnectAsync(CancellationToken cancellationToken)
    {
        await transactionGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await transport.CloseAsync(cancellationToken).ConfigureAwait(false);
            // Cleared only after CloseAsync returns; if the close throws, the previous mode is
            // kept.
            checksumMode = null;
        }
        finally { transactionGate.Release(); }
    }
    public Task<DormevanU24Measurement> ReadAsync(CancellationToken ct) => ExecuteSingleAsync(
        DormevanU24CommandBuilder.ReadMeasurement, DormevanU24ResponseParser.ParseMeasurement, normalTimeout, ct);
    public Task<DormevanU24Status> GetStatusAsync(CancellationToken ct) => ExecuteSingleAsync(
        DormevanU24CommandBuilder.ReadStatus, DormevanU24ResponseParser.ParseStatus, normalTimeout, ct);
    public Task ExecuteBasicAsync(Func<DormevanU24ChecksumMode, string> buildCommand, TimeSpan timeout, CancellationToken ct) =>
        ExecuteAsync(async (mode, operationToken) =>
        {
            string command = buildCommand(mode);
            string line = await WriteAndReadLineAsync(command, operationToken).ConfigureAwait(false);
            // The first two characters of the built command are the command name that the reply
            // must echo with OK.
            EnsureBasicSuccess(command[..2], line, mode);
            return true;
        }, timeout, ct);

    public Task SetChecksumModeAsync(DormevanU24ChecksumMode newMode, CancellationToken ct) => ExecuteAsync(async (oldMode, operationToken) =>
    {
        // The command is framed in the old mode, because the device is still in that mode when it
        // receives it, and the reply is checked in the old mode too.
        string command = DormevanU24CommandBuilder.SetChecksumMode(newMode, oldMode);
        string line = await WriteAndReadLineAsync(command, operationToken).ConfigureAwait(false);
        EnsureBasicSuccess("CS", line, oldMode);
        // Updated only after a successful reply; if the reply fails, ExecuteAsync clears the mode
        // and closes instead.
        checksumMode = newMode;
        return true;
    }, extendedTimeout, ct);

    public Task<DormevanU24LogData> DownloadLogAsync(int delayMilliseconds, CancellationToken ct) => ExecuteAsync(async (mode, operationToken) =>
    {
        string command = DormevanU24CommandBuilder.DownloadLog(delayMilliseconds, mode);
        await WriteCommandAsync(command, operationToken).ConfigureAwait(false);
        var lines = new List<string> { await lineReader.ReadLineAsync(operationToken).ConfigureAwait(false) };
        // Returns only when the first line does not parse as a basic response. An error reply
        // becomes a command exception, and any other basic reply is rejected.
        ThrowIfErrorResponse("LD", lines[0], mode);
        int total;
        try
        {
            var fields = DormevanU24ResponseParser.Fields(DormevanU24ResponseParser.Payload(lines[0], mode));
            // Any shape other than exactly "LD" plus a count goes through EnsureBasicSuccess
            // first, so an error reply is reported as a command error rather than as a bad header.
            if (fields.Length != 2 || fields[0] != "LD")
            {
                EnsureBasicSuccess("LD", lines[0], mode);
                throw new DormevanU24ProtocolException("Invalid LD header.");
            }
            // The entry count must be 0 to 200. Parse failures other than this library's own
            // exceptions are wrapped as an invalid header below.
            total = DormevanU24ResponseParser.Integer(fields[1], 0, 200);
        }
        catch (DormevanU24Exception) { throw; }
        catch (Exception exception) { throw new DormevanU24ProtocolException("Invalid LD header.", exception); }
        // With a count of n, n + 2 more lines are read; for example, 3 entries means 5 more lines
        // and 6 in all for the log parser. With 0 entries, only the header is passed.
        if (total > 0) for (int index = 0; index < total + 2; index++)
            lines.Add(await lineReader.ReadLineAsync(operationToken).ConfigureAwait(false));
        return Parse(() => DormevanU24LogParser.Parse(lines, mode));
    }, extendedTimeout, ct);

    /// <summary>Owns the whole raw transaction until the session is disposed.</summary>
    public async Task<Device.DormevanU24RawSession> BeginRawSessionAsync(CancellationToken cancellationToken)
    {
        await transactionGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A raw session needs an open transport and a known checksum mode, which only a
            // successful connect or recovery leaves in place.
            if (!transport.IsOpen || checksumMode is null) throw new InvalidOperationException("Device is not connected.");
            if (Interlocked.Read(in activeRawSession) != 0) throw new InvalidOperationException("A raw session is already active.");
            // On success the transaction gate stays held; the session releases it through
            // CompleteRawSession. Any throw above releases it at once.
            return new Device.DormevanU24RawSession(this, activeRawSession = Interlocked.Increment(ref rawSessionSequence));
        }
        catch { transactionGate.Release(); throw; }
    }

    public async Task SendRawLineAsync(long sessionId, string text, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Characters above 127 are rejected, because ASCII encoding would silently replace them
        // with '?'.
        if (text.Any(character => character > sbyte.MaxValue))
            throw new ArgumentException("Raw text must contain ASCII characters only.", nameof(text));
        // The carriage return is the same terminator that WriteCommandAsync appends to protocol
        // commands.
        var bytes = Encoding.ASCII.GetBytes(text + "\r");
        await WriteUserRawAsync(sessionId, bytes, cancellationToken).ConfigureAwait(false);
    }

    public async Task SendRawNullAsync(long sessionId, CancellationToken cancellationToken) =>
        await WriteUserRawAsync(sessionId, [0], cancellationToken).ConfigureAwait(false);

    public ValueTask<string> ReadRawLineAsync(long sessionId, CancellationToken cancellationToken)
    {
        EnsureRawSession(sessionId);
        // Reads are not taken under rawWriteGate, so recovery and the session's user both read
        // from the same reader.
        return lineReader.ReadLineAsync(cancellationToken);
    }

    public async Task<DormevanU24Status> RecoverRawSessionAsync(long sessionId, TimeSpan timeout,
        CancellationToken callerToken)
    {
        EnsureRawSession(sessionId);
        Positive(timeout, nameof(timeout));
        using var timeoutCancellation = new CancellationTokenSource(timeout);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(callerToken, timeoutCancellation.Token);
        // Only one recovery or disposal may claim the flag at a time; the claim is made before
        // waiting for the write gate, so new user writes fail at once.
        if (Interlocked.CompareExchange(ref recoveringRawSession, sessionId, 0) != 0)
            throw new InvalidOperationException("Raw session recovery is already active.");
        bool writeGateHeld = false;
        try
        {
            // Waiting here lets a user write already in progress finish before the recovery bytes
            // go out.
            await rawWriteGate.WaitAsync(linked.Token).ConfigureAwait(false);
            writeGateHeld = true;
            // Checked again because the session may have been disposed or failed while this call
            // waited for the gate.
            EnsureRawSession(sessionId);
            // A NUL byte followed by a plain "RS" goes out first, before the checksum mode is
            // known.
            await WriteRawBytesAsync([0], linked.Token).ConfigureAwait(false);
            await WriteRawLineCoreAsync("RS", linked.Token).ConfigureAwait(false);
            // True means the device rejected the unchecked "RS" with a checked UNDEF ERROR, so it
            // is in a checksum mode and needs a framed stop.
            bool checkedMode = await ReadFirstRecoveryResponseAsync(sessionId, linked.Token).ConfigureAwait(false);
            if (checkedMode)
            {
                await WriteRawLineCoreAsync(DormevanU24Checksum.Append("RS"), linked.Token).ConfigureAwait(false);
                await ReadCheckedStopResponseAsync(sessionId, linked.Token).ConfigureAwait(false);
            }
            // The status request uses the framing that the first response showed, and
            // ParseRecoveryStatus parses its reply to match.
            string statusCommand = checkedMode ? DormevanU24Checksum.Append("ST") : "ST";
            await WriteRawLineCoreAsync(statusCommand, linked.Token).ConfigureAwait(false);
            string statusLine = await ReadRawLineAsync(sessionId, linked.Token).ConfigureAwait(false);
            var status = ParseRecoveryStatus(statusLine, checkedMode);
            checksumMode = status.ChecksumMode;
            // Success keeps the transport open, stores the mode recovered from the status and
            // hands the transaction gate back.
            CompleteRawSession(sessionId);
            return status;
        }
        catch (OperationCanceledException exception)
        when (!callerToken.IsCancellationRequested && timeoutCancellation.IsCancellationRequested)
        {
            // Only an expiry of this method's own timeout is turned into a timeout exception;
            // caller cancellation falls through to the general path below.
            await FailRawSessionAsync(sessionId).ConfigureAwait(false);
            throw new DormevanU24TimeoutException("Raw session recovery timed out.", exception);
        }
        catch
        {
            // Any other failure closes the transport and ends the session, because the device
            // state is then unknown.
            await FailRawSessionAsync(sessionId).ConfigureAwait(false);
            throw;
        }
        finally
        {
            // The flag is reset only if it still holds this session's id, so another claim is left
            // as it is.
            Interlocked.CompareExchange(ref recoveringRawSession, 0, sessionId);
            if (writeGateHeld) rawWriteGate.Release();
        }
    }

    public async ValueTask DisposeRawSessionAsync(long sessionId)
    {
        // A session already completed by recovery or failure is left alone, and the connection
        // stays open.
        if (Interlocked.Read(in activeRawSession) != sessionId) return;
        // The flag is claimed only if it is free. If recovery of this session holds it, disposal
        // waits behind that recovery, and FailRawSessionAsync then does nothing when the recovery
        // has already completed the session.
        Interlocked.CompareExchange(ref recoveringRawSession, sessionId, 0);
        // This wait takes no token, so disposal always waits for the current writer or recovery to
        // finish.
        await rawWriteGate.WaitAsync().ConfigureAwait(false);
        try { await FailRawSessionAsync(sessionId).ConfigureAwait(false); }
        finally
        {
            Interlocked.CompareExchange(ref recoveringRawSession, 0, sessionId);
            rawWriteGate.Release();
        }
    }

    private async Task WriteUserRawAsync(long sessionId, byte[] bytes, CancellationToken cancellationToken)
    {
        EnsureRawSession(sessionId);
        // Checked before and again after the gate wait, because recovery or disposal can claim the
        // session while this write is waiting.
        if (Interlocked.Read(in recoveringRawSession) == sessionId)
            throw new InvalidOperationException("Raw session recovery has started.");
        await rawWriteGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            EnsureRawSession(sessionId);
            if (Interlocked.Read(in recoveringRawSession) == sessionId)
                throw new InvalidOperationException("Raw session recovery has started.");
            await WriteRawBytesAsync(bytes, cancellationToken).ConfigureAwait(false);
        }
        finally { rawWriteGate.Release(); }
    }

    // Recovery owns this gate, so it cannot use the public write preparation methods.
    private Task WriteRawLineCoreAsync(string text, CancellationToken cancellationToken) =>
        WriteRawBytesAsync(Encoding.ASCII.GetBytes(text + "\r"), cancellationToken);

    /// <summary>
    /// Writes directly without checks; both callers hold rawWriteGate at this point.
    /// </summary>
    private async Task WriteRawBytesAsync(byte[] bytes, CancellationToken cancellationToken) =>
        await transport.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Loops until a recognised reply arrives, skipping leftover output from earlier raw commands;
    /// only the linked timeout or cancellation stops a stream of leftover lines.
    /// </summary>
    private async Task<bool> ReadFirstRecoveryResponseAsync(long sessionId, CancellationToken cancellationToken)
    {
        while (true)
        {
            string line = await ReadRawLineAsync(sessionId, cancellationToken).ConfigureAwait(false);
            if (line == "RS OK") return false;
            // The payload must pass checksum verification; an unverified UNDEF ERROR is not taken
            // as proof of checksum mode.
            if (DormevanU24Checksum.TryVerify(line, out string undefPayload) && undefPayload == "UNDEF ERROR")
                return true;
            if (!IsRecoveryResidual(line))
                throw new DormevanU24ProtocolException("Unexpected first-stage recovery response.");
        }
    }

    /// <summary>
    /// Skips leftover lines until a verified "RS OK" arrives; any other line throws.
    /// </summary>
    private async Task ReadCheckedStopResponseAsync(long sessionId, CancellationToken cancellationToken)
    {
        while (true)
        {
            string line = await ReadRawLineAsync(sessionId, cancellationToken).ConfigureAwait(false);
            if (DormevanU24Checksum.TryVerify(line, out string payload) && payload == "RS OK") return;
            if (!IsRecoveryResidual(line))
                throw new DormevanU24ProtocolException("Unexpected checked recovery response.");
        }
    }

    /// <summary>
    /// Mirrors the mode resolution in ConnectAsync: unchecked replies must report Off, and checked
    /// replies are parsed in Check mode first, then again in Verify mode when Verify is reported.
    /// </summary>
    private static DormevanU24Status ParseRecoveryStatus(string line, bool checkedMode)
    {
        if (!checkedMode)
        {
            DormevanU24Status offStatus = Parse(() => DormevanU24ResponseParser.ParseStatus(line, DormevanU24ChecksumMode.Off));
            if (offStatus.ChecksumMode != DormevanU24ChecksumMode.Off)
                throw new DormevanU24ProtocolException("ST checksum mode conflicts with its response format.");
            return offStatus;
        }
        DormevanU24Status check = Parse(() => DormevanU24ResponseParser.ParseStatus(line, DormevanU24ChecksumMode.Check));
        return check.ChecksumMode switch
        {
            DormevanU24ChecksumMode.Check => check,
            DormevanU24ChecksumMode.Verify => Parse(() => DormevanU24ResponseParser.ParseStatus(line, DormevanU24ChecksumMode.Verify)),
            _ => throw new DormevanU24ProtocolException("ST checksum mode conflicts with its response format.")
        };
    }

    /// <summary>
    /// A line counts as leftover only if it fully parses as a measurement line or one of the log
    /// line shapes; any parse exception makes it non-leftover, so the caller throws.
    /// </summary>
    private static bool IsRecoveryResidual(string line)
    {
        bool checkedFrame = DormevanU24Checksum.TrySplit(line, out string payload, out _);
        // A framed line with a bad checksum is never treated as leftover.
        if (checkedFrame && !DormevanU24Checksum.TryVerify(line, out _)) return false;
        string candidate = checkedFrame ? payload : line;
        try
        {
            if (candidate.StartsWith("RD ", StringComparison.Ordinal))
            {
                // The measurement parser is given the whole line, in Check mode when framed, so a
                // frame is verified together with the measurement.
                DormevanU24ResponseParser.ParseMeasurement(line,
                    checkedFrame ? DormevanU24ChecksumMode.Check : DormevanU24ChecksumMode.Off);
                return true;
            }
            if (!candidate.StartsWith("LD ", StringComparison.Ordinal)) return false;
            var fields = DormevanU24ResponseParser.Fields(candidate);
            // Two fields are either the log end marker or a header with a count from 0 to 200.
            if (fields.Length == 2 && fields[1] == "END") return true;
            if (fields.Length == 2)
            {
                DormevanU24ResponseParser.Integer(fields[1], 0, 200);
                return true;
            }
            if (fields.Length == 6)
            {
                DormevanU24ResponseParser.Integer(fields[1], 1, 200);
                DormevanU24ResponseParser.FixedPoint(fields[2]);
                DormevanU24ResponseParser.ValidateToken(fields[3], 6);
                DormevanU24ResponseParser.MeasurementStatus(fields[4]);
                DormevanU24ResponseParser.DataValidity(fields[5]);
                return true;
            }
            // Ten fields are accepted only when the second field is "0", with each later field
            // checked against its own range.
            if (fields.Length == 10 && fields[1] == "0")
            {
                DormevanU24ResponseParser.ValidateToken(fields[2], 10);
                DormevanU24ResponseParser.Integer(fields[3], 1, 1800);
                DormevanU24ProtocolValue.ParseNormalizedScale(fields[4]);
                DormevanU24ProtocolValue.ParseNormalizedScale(fields[5]);
                DormevanU24ResponseParser.Integer(fields[6], 1, 200);
                DormevanU24ResponseParser.Boolean(fields[7]);
                DormevanU24ResponseParser.Integer(fields[8], 1, 60);
                DormevanU24ResponseParser.Integer(fields[9], 0, 60);
                return true;
            }
            return false;
        }
        catch { return false; }
    }

    /// <summary>
    /// Does nothing unless the session is still active, so recovery, disposal and error paths can
    /// each call it without closing twice.
    /// </summary>
    private async Task FailRawSessionAsync(long sessionId)
    {
        if (Interlocked.Read(in activeRawSession) != sessionId) return;
        checksumMode = null;
        await CloseAfterFailureAsync().ConfigureAwait(false);
        CompleteRawSession(sessionId);
    }

    private void CompleteRawSession(long sessionId)
    {
        // The compare-exchange lets only one caller clear a given session, so the transaction gate
        // is released once per session.
        if (Interlocked.CompareExchange(ref activeRawSession, 0, sessionId) == sessionId)
            transactionGate.Release();
    }

    private void EnsureRawSession(long sessionId)
    {
        // Id 0 is rejected outright, since activeRawSession is 0 whenever no session is active and
        // would otherwise match.
        if (sessionId == 0 || Interlocked.Read(in activeRawSession) != sessionId)
            throw new InvalidOperationException("Raw session is no longer active.");
    }
    private async Task<T> ExecuteSingleAsync<T>(Func<DormevanU24ChecksumMode, string> commandBuilder,
        Func<string, DormevanU24ChecksumMode, T> parser, TimeSpan timeout, CancellationToken ct) =>
        await ExecuteAsync(async (mode, operationToken) =>
        {
            string command = commandBuilder(mode);
            string line = await WriteAndReadLineAsync(command, operationToken).ConfigureAwait(false);
            // Returns only when the line is not a basic response, meaning it should be data; error
            // and basic replies throw before the data parser runs.
            ThrowIfErrorResponse(command[..2], line, mode);
            return Parse(() => parser(line, mode));
        }, timeout, ct).ConfigureAwait(false);
    /// <summary>
    /// Every mode-dependent command runs here: take the gate, read the mode, run the operation with
    /// a timeout linked to the caller's token, and release the gate.
    /// </summary>
    private async Task<T> ExecuteAsync<T>(Func<DormevanU24ChecksumMode, CancellationToken, Task<T>> operation,
        TimeSpan timeout, CancellationToken callerToken)
    {
        await transactionGate.WaitAsync(callerToken).ConfigureAwait(false);
        bool commandSent = false;
        try
        {
            // Fails before anything is sent, so commandSent stays false and the transport is not
            // closed.
            if (checksumMode is not { } mode)
                throw new InvalidOperationException("Device is not connected.");
            using var timeoutCancellation = new CancellationTokenSource(timeout);
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(callerToken, timeoutCancellation.Token);
            // The flag is set just before the operation runs, so any later failure, a build error
            // included, counts as a possibly sent command.
            try { commandSent = true; return await operation(mode, linked.Token).ConfigureAwait(false); }
            catch (OperationCanceledException exception) when (!callerToken.IsCancellationRequested && timeoutCancellation.IsCancellationRequested)
            { throw new DormevanU24TimeoutException("The device response timed out.", exception); }
        }
        catch (DormevanU24CommandException) { throw; }
        catch (ArgumentException) { throw; }
        catch
        {
            // After a timeout, cancellation or bad reply, the line stream may be out of step with
            // requests. Closing the transport keeps a late reply from being read as the answer to
            // a later command. Command and argument exceptions are rethrown above without closing.
            if (commandSent) { checksumMode = null; await CloseAfterFailureAsync().ConfigureAwait(false); }
            throw;
        }
        finally { transactionGate.Release(); }
    }
    /// <summary>
    /// Used during connect, where the mode is not known yet and the gate is already held, so
    /// ExecuteAsync cannot be used.
    /// </summary>
    private async Task<string> SendAndReadLineAsync(string command, TimeSpan timeout, CancellationToken callerToken)
    {
        using var timeoutCancellation = new CancellationTokenSource(timeout);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(callerToken, timeoutCancellation.Token);
        try { return await WriteAndReadLineAsync(command, linked.Token).ConfigureAwait(false); }
        catch (OperationCanceledException exception) when (!callerToken.IsCancellationRequested && timeoutCancellation.IsCancellationRequested)
        { throw new DormevanU24TimeoutException("The device response timed out.", exception); }
    }
    private async Task<string> WriteAndReadLineAsync(string command, CancellationToken ct)
    {
        await WriteCommandAsync(command, ct).ConfigureAwait(false);
        return await lineReader.ReadLineAsync(ct).ConfigureAwait(false);
    }
    private async Task WriteCommandAsync(string command, CancellationToken ct)
    {
        var payload = Encoding.ASCII.GetBytes(command + "\r");
        await transport.WriteAsync(payload, ct).ConfigureAwait(false);
    }
    /// <summary>
    /// A bare error with no command name becomes a command exception; a wrong echoed name is a
    /// protocol error; any kind other than OK is a command error.
    /// </summary>
    private static void EnsureBasicSuccess(string expectedCommand, string line, DormevanU24ChecksumMode mode)
    {
        DormevanU24BasicResponse response = Parse(() => DormevanU24ResponseParser.ParseBasic(line, mode));
        if (response.Command.Length == 0 && response.Kind == DormevanU24ResponseKind.Error)
            throw new DormevanU24CommandException(expectedCommand, response.Kind, line);
        if (response.Command != expectedCommand) throw new DormevanU24ProtocolException("Response command does not match the request.");
        if (response.Kind != DormevanU24ResponseKind.Ok) throw new DormevanU24CommandException(expectedCommand, response.Kind, line);
    }
    /// <summary>
    /// Every reply that parses as a basic response ends in an exception here, even OK, because a
    /// data command expects a data line.
    /// </summary>
    private static void ThrowIfErrorResponse(string expectedCommand, string line, DormevanU24ChecksumMode mode)
    {
        DormevanU24BasicResponse response;
        try { response = DormevanU24ResponseParser.ParseBasic(line, mode); }
        catch (FormatException) { return; } // Data parsers report the real format error.
        if (response.Command.Length == 0 && response.Kind == DormevanU24ResponseKind.Error)
            throw new DormevanU24CommandException(expectedCommand, response.Kind, line);
        if (response.Command != expectedCommand)
            throw new DormevanU24ProtocolException("Response command does not match the request.");
        if (response.Kind != DormevanU24ResponseKind.Ok)
            throw new DormevanU24CommandException(expectedCommand, response.Kind, line);
        throw new DormevanU24ProtocolException("A data command returned an unexpected basic response.");
    }
    private async Task CloseAfterFailureAsync()
    {
        // Close errors are swallowed so the original failure propagates. CancellationToken.None
        // keeps the close from being cut short by the token that just failed.
        try { if (transport.IsOpen) await transport.CloseAsync(CancellationToken.None).ConfigureAwait(false); }
        catch { }
    }
    /// <summary>
    /// Format and argument errors from parsers become protocol exceptions; this library's own
    /// exceptions and other exception types pass through unchanged.
    /// </summary>
    private static T Parse<T>(Func<T> parser)
    {
        try { return parser(); }
        catch (DormevanU24Exception) { throw; }
        catch (Exception exception) when (exception is FormatException or ArgumentException)
        { throw new DormevanU24ProtocolException("The device response is invalid.", exception); }
    }
    /// <summary>
    /// Zero and negative spans are rejected; RecoverRawSessionAsync calls this only to validate its
    /// timeout.
    /// </summary>
    private static TimeSpan Positive(TimeSpan value, string name) =>
        value > TimeSpan.Zero ? value : throw new ArgumentOutOfRangeException(name);
    public TimeSpan ExtendedTimeout => extendedTimeout;
    public TimeSpan NormalTimeout => normalTimeout;
    /// <summary>
    /// True only between a successful connect or recovery and the next disconnect or failure.
    /// </summary>
    public bool HasChecksumMode => checksumMode.HasValue;
}

/*
 * Provides a device session that sends each command through one protocol client built over a
 * single transport, and allows a call only while the session counts as connected. ConnectAsync
 * must succeed before any command will run. Commands go through Run, which checks IsConnected
 * first and afterwards clears the session flag if the transport has closed. All setting writes
 * share one helper that uses the extended timeout, while power and start-logging commands use the
 * normal one. DisposeAsync ends the session by disposing the transport.
 */
using LansaRa.Protocol.Models;
using LansaRa.Protocol.Protocol;
using LansaRa.Protocol.Transport;

namespace LansaRa.Protocol.Device;

/// <summary>A LANSARA device session over a transport.</summary>
public sealed class DormevanU24Device:IAsyncDisposable
{
    /// <summary>
    /// Default response timeouts used by the transport-only constructor: 5 s for fast commands and
    /// 15 s for slower ones such as settings and stop logging.
    /// </summary>
    private static readonly TimeSpan DefaultNormalTimeout=TimeSpan.FromSeconds(5);
    private static readonly TimeSpan DefaultExtendedTimeout=TimeSpan.FromSeconds(15);
    private readonly IDormevanU24Transport transport;
    private readonly DormevanU24ProtocolClient client;
    /// <summary>
    /// Session flag. It is set only after ConnectAsync succeeds, and it is cleared by
    /// DisconnectAsync, by DisposeAsync, or when a command leaves the transport closed.
    /// </summary>
    private bool connected;

    public DormevanU24Device(string portName):this(
        new DormevanU24SerialTransport(portName))
    {
    }

    public DormevanU24Device(IDormevanU24Transport transport):this(
        transport,
        DefaultNormalTimeout,
        DefaultExtendedTimeout)
    {
    }

    internal DormevanU24Device(
        IDormevanU24Transport transport,
        TimeSpan normalTimeout,
        TimeSpan extendedTimeout)
    {
        // Null is rejected here, so IsConnected and the Run helpers can always use transport.
        this.transport=transport??throw new ArgumentNullException(nameof(transport));
        client=new DormevanU24ProtocolClient(
            transport,
            normalTimeout,
            extendedTimeout);
    }

    /// <summary>
    /// All three conditions must hold: a completed connect, an open transport, and a checksum mode
    /// known to the client. If any of them fails, every guarded call throws
    /// InvalidOperationException.
    /// </summary>
    public bool IsConnected=>connected&&transport.IsOpen&&client.HasChecksumMode;

    public async Task<DormevanU24Status> ConnectAsync(CancellationToken cancellationToken=default)
    {
        if(IsConnected)
            throw new InvalidOperationException("Device is already connected.");
        // The flag is cleared before the handshake so that a connect attempt that throws leaves
        // the session marked disconnected.
        connected=false;
        var status=await client.ConnectAsync(cancellationToken).ConfigureAwait(false);
        connected=true;
        return status;
    }

    public async Task DisconnectAsync(CancellationToken cancellationToken=default)
    {
        await client.DisconnectAsync(cancellationToken).ConfigureAwait(false);
        connected=false;
    }

    public Task<DormevanU24Measurement> ReadAsync(CancellationToken cancellationToken=default)=>
        Run(()=>client.ReadAsync(cancellationToken));

    public Task<DormevanU24Status> GetStatusAsync(CancellationToken cancellationToken=default)=>
        Run(()=>client.GetStatusAsync(cancellationToken));

    public Task SetPowerAsync(bool enabled,CancellationToken cancellationToken=default)=>
        Run(()=>client.ExecuteBasicAsync(
            mode=>DormevanU24CommandBuilder.SetSensorPower(enabled,mode),
            client.NormalTimeout,
            cancellationToken));

    /// <summary>Starts normal logging. Although several settings use the extended response
    /// timeout, StartLog itself is a normal fast command.</summary>
    public Task StartLoggingAsync(CancellationToken cancellationToken=default)=>
        Run(()=>client.ExecuteBasicAsync(
            DormevanU24CommandBuilder.StartLogging,
            client.NormalTimeout,
            cancellationToken));

    /// <summary>
    /// Unlike StartLoggingAsync, stopping waits with the extended timeout.
    /// </summary>
    public Task StopLoggingAsync(CancellationToken cancellationToken=default)=>
        Run(()=>client.ExecuteBasicAsync(
            DormevanU24CommandBuilder.StopLogging,
            client.ExtendedTimeout,
            cancellationToken));

    public Task SetDeviceNameAsync(string value,CancellationToken ct=default)=>
        Setting(mode=>DormevanU24CommandBuilder.SetDeviceName(value,mode),ct);

    public Task SetScaleFactorAsync(string value,CancellationToken ct=default)=>
        Setting(mode=>DormevanU24CommandBuilder.SetScaleFactor(value,mode),ct);

    public Task SetScaleOffsetAsync(string value,CancellationToken ct=default)=>
        Setting(mode=>DormevanU24CommandBuilder.SetScaleOffset(value,mode),ct);

    public Task SetUnitAsync(string value,CancellationToken ct=default)=>
        Setting(mode=>DormevanU24CommandBuilder.SetUnit(value,mode),ct);

    public Task SetAverageSamplesAsync(int value,CancellationToken ct=default)=>
        Setting(mode=>DormevanU24CommandBuilder.SetAverageSamples(value,mode),ct);

    public Task SetUpdateRateAsync(DormevanU24UpdateRate value,CancellationToken ct=default)=>
        Setting(mode=>DormevanU24CommandBuilder.SetUpdateRate(value,mode),ct);

    public Task SetLogIntervalAsync(int minutes,CancellationToken ct=default)=>
        Setting(mode=>DormevanU24CommandBuilder.SetLogInterval(minutes,mode),ct);

    public Task SetLogStopConditionAsync(int count,CancellationToken ct=default)=>
        Setting(mode=>DormevanU24CommandBuilder.SetLogStopCount(count,mode),ct);

    public Task SetLogPowerControlAsync(bool enabled,CancellationToken ct=default)=>
        Setting(mode=>DormevanU24CommandBuilder.SetLogPowerControl(enabled,mode),ct);

    public Task SetPrePowerSecondsAsync(int seconds,CancellationToken ct=default)=>
        Setting(mode=>DormevanU24CommandBuilder.SetPrePowerSeconds(seconds,mode),ct);

    public Task SetPostPowerSecondsAsync(int seconds,CancellationToken ct=default)=>
        Setting(mode=>DormevanU24CommandBuilder.SetPostPowerSeconds(seconds,mode),ct);

    public Task SetChecksumModeAsync(
        DormevanU24ChecksumMode value,
        CancellationToken ct=default)=>Run(()=>client.SetChecksumModeAsync(value,ct));

    public Task<DormevanU24LogData> DownloadLogAsync(
        int delayMilliseconds=0,
        CancellationToken ct=default)=>Run(()=>
        client.DownloadLogAsync(delayMilliseconds,ct));

    /// <summary>Opens a raw maintenance session.</summary>
    public Task<DormevanU24RawSession> BeginRawSessionAsync(CancellationToken cancellationToken=default)
    {
        // Only the connection check runs here; unlike Run, the transport is not inspected
        // afterwards, and the returned session talks to the client directly.
        EnsureConnected();
        return client.BeginRawSessionAsync(cancellationToken);
    }

    public async ValueTask DisposeAsync()
    {
        // The flag is cleared first, so IsConnected reads false even while the transport is still
        // being disposed.
        connected=false;
        await transport.DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Each builder receives the client's checksum mode and returns the command text; every setting
    /// waits up to the extended timeout.
    /// </summary>
    private Task Setting(Func<DormevanU24ChecksumMode,string> builder,CancellationToken ct)=>Run(()=>
        client.ExecuteBasicAsync(builder,client.ExtendedTimeout,ct));

    /// <summary>
    /// The finally block runs on both success and failure. For example, if a command times out and
    /// the transport ends up closed, connected becomes false. After that, every call throws even if
    /// the transport is reopened, until ConnectAsync succeeds again.
    /// </summary>
    private async Task Run(Func<Task> operation)
    {
        EnsureConnected();
        try
        {
            await operation().ConfigureAwait(false);
        }
        finally
        {
            if(!transport.IsOpen)connected=false;
        }
    }

    /// <summary>
    /// Uses the same guard and cleanup as Run, but returns the operation's result.
    /// </summary>
    private async Task<T> Run<T>(Func<Task<T>> operation)
    {
        EnsureConnected();
        try
        {
            return await operation().ConfigureAwait(false);
        }
        finally
        {
            if(!transport.IsOpen)connected=false;
        }
    }

    private void EnsureConnected()
    {
        if(!IsConnected)
            throw new InvalidOperationException("Device is not connected.");
    }
}

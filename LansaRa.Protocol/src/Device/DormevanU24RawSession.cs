/*
 * Gives callers a raw line-level channel to the device. Each call is forwarded to the protocol
 * client together with the session id that the client assigned when the session was created.
 */
using LansaRa.Protocol.Models;
using LansaRa.Protocol.Protocol;

namespace LansaRa.Protocol.Device;

public sealed class DormevanU24RawSession:IAsyncDisposable
{
    private readonly DormevanU24ProtocolClient client;
    private readonly long sessionId;

    internal DormevanU24RawSession(DormevanU24ProtocolClient client,long sessionId)
    {
        this.client=client;
        this.sessionId=sessionId;
    }

    public Task SendLineAsync(string text,CancellationToken cancellationToken=default)=>
        client.SendRawLineAsync(sessionId,text,cancellationToken);

    public Task SendNullAsync(CancellationToken cancellationToken=default)=>
        client.SendRawNullAsync(sessionId,cancellationToken);

    public ValueTask<string> ReadLineAsync(CancellationToken cancellationToken=default)=>
        client.ReadRawLineAsync(sessionId,cancellationToken);

    public Task<DormevanU24Status> RecoverAsync(
        TimeSpan timeout,
        CancellationToken cancellationToken=default)=>
        client.RecoverRawSessionAsync(sessionId,timeout,cancellationToken);

    /// <summary>
    /// Disposal only hands the id back to the client's raw-session disposal; the device session and
    /// the transport stay open.
    /// </summary>
    public ValueTask DisposeAsync()=>client.DisposeRawSessionAsync(sessionId);
}

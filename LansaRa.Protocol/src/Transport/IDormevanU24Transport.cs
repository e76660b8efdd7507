/*
 * Byte-level link that the device session builds on: open, close, raw writes and reads, plus
 * IsOpen, which the session checks after each command.
 */
namespace LansaRa.Protocol.Transport;

public interface IDormevanU24Transport:IAsyncDisposable
{
    bool IsOpen { get; }
    Task OpenAsync(CancellationToken cancellationToken=default);
    Task CloseAsync(CancellationToken cancellationToken=default);
    ValueTask WriteAsync(ReadOnlyMemory<byte> data,CancellationToken cancellationToken=default);
    ValueTask<int> ReadAsync(Memory<byte> buffer,CancellationToken cancellationToken=default);
}

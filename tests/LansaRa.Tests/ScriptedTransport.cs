/*
 * Fakes the device link for the device tests: each CR-terminated write dequeues the next array of
 * answer lines and pushes them, each ending in CR, into a byte channel that ReadAsync drains.
 * Written keeps every write as text, including lone null bytes, which take no answer.
 */
using System.Text;
using System.Threading.Channels;
using LansaRa.Protocol.Transport;

namespace LansaRa.Tests;

/// <summary>Records every write and answers each CR-terminated one with the next scripted lines.</summary>
internal sealed class ScriptedTransport(params string[][] answers) : IDormevanU24Transport
{
    private readonly Queue<string[]> answers = new(answers);
    private Channel<byte> received = Channel.CreateUnbounded<byte>();

    public List<string> Written { get; } = [];

    public bool IsOpen { get; private set; }

    public Task OpenAsync(CancellationToken cancellationToken = default)
    {
        // Reopening replaces the channel, so bytes left unread before a close are dropped.
        received = Channel.CreateUnbounded<byte>();
        IsOpen = true;
        return Task.CompletedTask;
    }

    public Task CloseAsync(CancellationToken cancellationToken = default)
    {
        // The channel is not completed, so a pending read keeps waiting until its token cancels.
        IsOpen = false;
        return Task.CompletedTask;
    }

    public ValueTask WriteAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken = default)
    {
        string text = Encoding.ASCII.GetString(data.Span);
        Written.Add(text);
        if (text.EndsWith('\r') && answers.TryDequeue(out string[]? lines))
        {
            foreach (byte value in Encoding.ASCII.GetBytes(string.Concat(lines.Select(line => line + "\r"))))
            {
                received.Writer.TryWrite(value);
            }
        }

        return ValueTask.CompletedTask;
    }

    public async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        // Waits for at least one byte, then copies whatever is already queued, up to the buffer's
        // length.
        byte first = await received.Reader.ReadAsync(cancellationToken);
        buffer.Span[0] = first;
        int read = 1;
        while (read < buffer.Length && received.Reader.TryRead(out byte value))
        {
            buffer.Span[read++] = value;
        }

        return read;
    }

    public ValueTask DisposeAsync() => new(CloseAsync());
}

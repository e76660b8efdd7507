using System.Runtime.ExceptionServices;
using System.Threading.Channels;

namespace LansaRa.Protocol.Transport;

/// <summary>
/// Buffers received serial bytes for exclusive consumption by one read request.
/// </summary>
internal sealed class SerialReceiveChannel
{
	/// <summary>
	/// The channel is unbounded, so TryWrite fails only after completion. Several writers may call
	/// Write, and continuations never run inline on a writer's thread.
	/// </summary>
	private readonly Channel<byte> channel = Channel.CreateUnbounded<byte>(new UnboundedChannelOptions
	{
		SingleReader = true,
		SingleWriter = false,
		AllowSynchronousContinuations = false
	});

	private Exception? completionException;

	/// <summary>
	/// Writes received bytes to the channel.
	/// </summary>
	/// <param name="bytes">The bytes to write.</param>
	/// <returns>True if all bytes were written; otherwise, false.</returns>
	public bool Write(ReadOnlySpan<byte> bytes)
	{
		if (Volatile.Read(ref this.completionException) is not null)
		{
			return false;
		}

		foreach (byte value in bytes)
		{
			if (!this.channel.Writer.TryWrite(value))
			{
				return false;
			}
		}

		return true;
	}

	/// <summary>
	/// Reads data from the channel.
	/// </summary>
	/// <param name="buffer">The buffer to read into.</param>
	/// <param name="cancellationToken">The cancellation token.</param>
	/// <returns>The number of bytes read.</returns>
	public async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
	{
		if (buffer.Length == 0)
		{
			return 0;
		}

		// An empty buffer returns 0 before this check, even after completion.
		this.ThrowIfCompleted();

		try
		{
			byte first = await this.channel.Reader.ReadAsync(cancellationToken).ConfigureAwait(false);
			// A stored completion takes precedence over bytes still buffered, so those bytes are
			// never delivered once Complete has run.
			this.ThrowIfCompleted();

			buffer.Span[0] = first;
			int read = 1;
			// This returns whatever is immediately available, at least one byte, without waiting
			// for the buffer to fill.
			while (read < buffer.Length && this.channel.Reader.TryRead(out byte value))
			{
				this.ThrowIfCompleted();
				buffer.Span[read++] = value;
			}

			return read;
		}
		catch (ChannelClosedException)
		{
			// Completion shows up as a closed channel, and the stored exception is rethrown in its
			// place.
			this.ThrowIfCompleted();
			return 0;
		}
	}

	/// <summary>
	/// Completes the channel with the specified exception.
	/// </summary>
	/// <param name="exception">The exception that caused the completion.</param>
	public void Complete(Exception exception)
	{
		ArgumentNullException.ThrowIfNull(exception);
		// Only the first Complete stores its exception and closes the writer. Later calls have no
		// effect.
		if (Interlocked.CompareExchange(ref this.completionException, exception, null) is not null)
		{
			return;
		}

		this.channel.Writer.TryComplete(exception);
	}

	private void ThrowIfCompleted()
	{
		Exception? exception = Volatile.Read(ref this.completionException);
		if (exception is null)
		{
			return;
		}

		// The original stack trace is kept, and every later read rethrows the same exception
		// instance.
		ExceptionDispatchInfo.Capture(exception).Throw();
	}
}

using System.Runtime.InteropServices;
using System.Text;
using LansaRa.Protocol.Exceptions;
using LansaRa.Protocol.Transport;

namespace LansaRa.Protocol.Protocol;

/// <summary>
/// Converts bytes read from an <see cref="IDormevanU24Transport" /> into CR-delimited
/// ASCII lines.
/// </summary>
public sealed class DormevanU24LineReader
{
	private readonly IDormevanU24Transport transport;
	private readonly int maximumLineLength;
	private readonly List<byte> currentLine = [];
	private readonly Queue<string> completedLines = new();
	/// <summary>
	/// A single transport read returns at most 128 bytes.
	/// </summary>
	private readonly byte[] readBuffer = new byte[128];

	/// <summary>
	/// Initializes a line reader over the specified transport.
	/// </summary>
	/// <param name="transport">The transport to read from.</param>
	/// <param name="maximumLineLength">The maximum number of characters in one line.</param>
	public DormevanU24LineReader(IDormevanU24Transport transport, int maximumLineLength = 256)
	{
		this.transport = transport ?? throw new ArgumentNullException(nameof(transport));
		if (maximumLineLength <= 0)
		{
			throw new ArgumentOutOfRangeException(nameof(maximumLineLength));
		}

		this.maximumLineLength = maximumLineLength;
	}

	/// <summary>
	/// Reads one complete ASCII-encoded line from the transport asynchronously.
	/// </summary>
	/// <param name="cancellationToken">The cancellation token.</param>
	/// <returns>The read line.</returns>
	public async ValueTask<string> ReadLineAsync(CancellationToken cancellationToken = default)
	{
		// One transport read can complete several lines. The extra lines stay queued and are
		// returned by later calls without reading again.
		while (this.completedLines.Count == 0)
		{
			int read = await this.transport.ReadAsync(this.readBuffer, cancellationToken).ConfigureAwait(false);
			if (read == 0)
			{
				throw new DormevanU24TransportException("Transport reached end of stream.", new EndOfStreamException());
			}

			this.Process(this.readBuffer.AsSpan(0, read));
		}

		return this.completedLines.Dequeue();
	}

	private void Process(ReadOnlySpan<byte> bytes)
	{
		foreach (byte value in bytes)
		{
			// The CR is not part of the line, and any bytes after it start the next line. LF is
			// below 32, so a CR LF terminator is rejected as a control byte.
			if (value == (byte)'\r')
			{
				this.completedLines.Enqueue(Encoding.ASCII.GetString(CollectionsMarshal.AsSpan(this.currentLine)));
				this.currentLine.Clear();
			}
			else if (value != (byte)'\t' && (value < 32 || value > 126))
			{
				throw new DormevanU24ProtocolException("Response contains a non-ASCII or unsupported control byte.");
			}
			else if (this.currentLine.Count == this.maximumLineLength)
			{
				throw new DormevanU24ProtocolException("Response line exceeds the maximum length.");
			}
			else
			{
				this.currentLine.Add(value);
			}
		}
	}
}

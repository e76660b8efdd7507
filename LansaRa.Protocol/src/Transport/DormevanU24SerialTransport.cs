using System.IO.Ports;
using System.Runtime.ExceptionServices;
using LansaRa.Protocol.Exceptions;

namespace LansaRa.Protocol.Transport;

/// <summary>
/// Provides asynchronous access to a serial port according to
/// <see cref="IDormevanU24Transport"/>. The caller owns configuration and port
/// enumeration; the transport owns the .NET port instance.
/// </summary>
public sealed class DormevanU24SerialTransport : IDormevanU24Transport, IAsyncDisposable
{
	/// <summary>
	/// A write still blocked after 5 s raises TimeoutException, which WriteAsync reports as a
	/// transport error.
	/// </summary>
	private const int DefaultWriteTimeoutMilliseconds = 5_000;

	private readonly SerialPort serialPort;
	private readonly object lifecycleSync = new();
	private readonly object receiveSync = new();
	private SerialReceiveChannel? receiveChannel;
	private SerialDataReceivedEventHandler? dataReceivedHandler;
	private SerialErrorReceivedEventHandler? errorReceivedHandler;
	private bool disposed;

	/// <summary>
	/// Initializes a serial transport with the LANSARA default of 115200 baud,
	/// 8-N-1 and RTS/CTS handshaking.
	/// </summary>
	/// <param name="portName">Operating-system serial port name.</param>
	public DormevanU24SerialTransport(string portName)
		: this(portName, 115200, 8, Parity.None, StopBits.One, Handshake.RequestToSend)
	{
	}

	/// <summary>
	/// Initializes a serial transport while exposing the explicit framing
	/// settings required by the transport state machine.
	/// </summary>
	/// <param name="portName">Operating-system serial port name.</param>
	/// <param name="baudRate">Configured baud rate.</param>
	/// <param name="dataBits">Configured data bits.</param>
	/// <param name="parity">Configured parity.</param>
	/// <param name="stopBits">Configured stop bits.</param>
	/// <param name="handshake">Configured handshaking.</param>
	public DormevanU24SerialTransport(
		string portName,
		int baudRate,
		int dataBits,
		Parity parity,
		StopBits stopBits,
		Handshake handshake)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(portName);

		this.serialPort = new SerialPort(portName, baudRate, parity, dataBits, stopBits)
		{
			Handshake = handshake,
			WriteTimeout = DefaultWriteTimeoutMilliseconds
		};
	}

	/// <inheritdoc />
	public bool IsOpen => !this.disposed && this.serialPort.IsOpen;

	/// <summary>
	/// Gets the serial port name.
	/// </summary>
	public string PortName => this.serialPort.PortName;

	/// <summary>
	/// Gets the serial port baud rate.
	/// </summary>
	public int BaudRate => this.serialPort.BaudRate;

	/// <summary>
	/// Gets the number of data bits.
	/// </summary>
	public int DataBits => this.serialPort.DataBits;

	/// <summary>
	/// Gets the parity mode.
	/// </summary>
	public Parity Parity => this.serialPort.Parity;

	/// <summary>
	/// Gets the stop bits setting.
	/// </summary>
	public StopBits StopBits => this.serialPort.StopBits;

	/// <summary>
	/// Gets the handshake mode.
	/// </summary>
	public Handshake Handshake => this.serialPort.Handshake;

	/// <summary>
	/// Opens the serial port asynchronously.
	/// </summary>
	/// <param name="cancellationToken">The cancellation token.</param>
	/// <returns>A task representing the opening operation.</returns>
	public Task OpenAsync(CancellationToken cancellationToken = default)
	{
		cancellationToken.ThrowIfCancellationRequested();
		SerialReceiveChannel session;

		lock (this.lifecycleSync)
		{
			ObjectDisposedException.ThrowIf(this.disposed, this);

			if (this.serialPort.IsOpen)
			{
				throw new InvalidOperationException("Serial port is already open.");
			}

			// Create the new receive session before subscribing to
			// SerialPort.DataReceived, whose callback runs on an unspecified
			// BCL thread. The session remains single-reader per ReadAsync caller.
			session = new SerialReceiveChannel();
			// Each handler captures its own channel, which lets callbacks from an earlier open be
			// recognized and ignored.
			SerialDataReceivedEventHandler dataReceived = (_, _) => this.HandleDataReceived(session);
			SerialErrorReceivedEventHandler errorReceived = (_, args) => this.HandleReceiveFailure(
				session,
				new IOException($"Serial receive error: {args.EventType}."));

			lock (this.receiveSync)
			{
				// Receive publication must not race with DisposeAsync/CloseAsync:
				// handlers re-enter the lifecycle lock after this field is visible.
				this.receiveChannel = session;
			}

			this.dataReceivedHandler = dataReceived;
			this.errorReceivedHandler = errorReceived;
			this.serialPort.DataReceived += dataReceived;
			this.serialPort.ErrorReceived += errorReceived;

			try
			{
				this.serialPort.Open();
			}
			catch (Exception exception) when (IsSerialException(exception))
			{
				this.DetachReceiveHandlers();
				var transportException = new DormevanU24TransportException(
					"Could not open serial port " + this.serialPort.PortName + ".",
					exception);
				lock (this.receiveSync)
				{
					this.receiveChannel = null;
					session.Complete(transportException);
				}

				throw transportException;
			}
		}

		// Process bytes already buffered by .NET before subscription; no one is
		// reading this newly created channel, so each byte is buffered exactly once.
		this.HandleDataReceived(session);

		return Task.CompletedTask;
	}

	/// <summary>
	/// Closes the serial port asynchronously.
	/// </summary>
	/// <param name="cancellationToken">The cancellation token.</param>
	/// <returns>A task representing the closing operation.</returns>
	public Task CloseAsync(CancellationToken cancellationToken = default)
	{
		cancellationToken.ThrowIfCancellationRequested();

		lock (this.lifecycleSync)
		{
			// After disposal, closing is a no-op rather than an error.
			if (this.disposed)
			{
				return Task.CompletedTask;
			}

			// This runs under the lifecycle lock, which CloseSession requires.
			this.CloseSession(new DormevanU24TransportException(
				"Serial port was closed.",
				new IOException()));
		}

		return Task.CompletedTask;
	}

	/// <summary>
	/// Writes data to the serial port asynchronously.
	/// </summary>
	/// <param name="data">The data to write.</param>
	/// <param name="cancellationToken">The cancellation token.</param>
	/// <returns>A task representing the writing operation.</returns>
	public async ValueTask WriteAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken = default)
	{
		this.EnsureOpen();
		// The bytes are copied because the write runs later on another thread, when the caller's
		// memory may already have been reused.
		byte[] bytes = data.ToArray();

		try
		{
			await RunSynchronousWriteAsync(
				() => this.serialPort.Write(bytes, 0, bytes.Length),
				cancellationToken).ConfigureAwait(false);
		}
		catch (OperationCanceledException)
		{
			// Cancellation propagates as is; only serial errors are wrapped.
			throw;
		}
		catch (Exception exception) when (IsSerialException(exception))
		{
			throw new DormevanU24TransportException("Serial write failed.", exception);
		}
	}

	/// <summary>
	/// Offloads SerialPort's synchronous write method so cancellation and
	/// dispatcher responsiveness are available to the caller. SerialPort itself
	/// does not accept cancellation tokens for writes.
	/// </summary>
	internal static async ValueTask RunSynchronousWriteAsync(
		Action write,
		CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(write);
		cancellationToken.ThrowIfCancellationRequested();
		// The token is honored only before the write starts. Once running, the write is bounded
		// only by WriteTimeout.
		await Task.Run(write).ConfigureAwait(false);
	}

	/// <summary>
	/// Reads data from the serial port asynchronously.
	/// </summary>
	/// <param name="buffer">The buffer to read into.</param>
	/// <param name="cancellationToken">The cancellation token.</param>
	/// <returns>The number of bytes read.</returns>
	public async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
	{
		SerialReceiveChannel session;
		// The channel is looked up under the lock, but the read waits outside it, so CloseAsync
		// can complete the channel and wake the reader.
		lock (this.lifecycleSync)
		{
			this.EnsureOpen();
			session = this.receiveChannel ?? throw new DormevanU24TransportException(
				"Serial receive session is not available.",
				new InvalidOperationException());
		}

		return await session.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Closes the serial port and disposes resources asynchronously.
	/// </summary>
	/// <returns>A task representing the disposal operation.</returns>
	public ValueTask DisposeAsync()
	{
		lock (this.lifecycleSync)
		{
			if (this.disposed)
			{
				return ValueTask.CompletedTask;
			}

			try
			{
				this.CloseSession(new DormevanU24TransportException(
					"Serial transport was disposed.",
					new ObjectDisposedException(nameof(DormevanU24SerialTransport))));
			}
			finally
			{
				// The object is marked disposed and the port disposed even if closing threw, so a
				// second DisposeAsync is a no-op.
				this.disposed = true;
				this.serialPort.Dispose();
			}
		}

		return ValueTask.CompletedTask;
	}

	private void EnsureOpen()
	{
		ObjectDisposedException.ThrowIf(this.disposed, this);
		if (!this.serialPort.IsOpen)
		{
			throw new DormevanU24TransportException(
				"Serial port is not open.",
				new InvalidOperationException());
		}
	}

	private void HandleDataReceived(SerialReceiveChannel session)
	{
		Exception? failure = null;
		try
		{
			lock (this.receiveSync)
			{
				// Discard callbacks from a stale port/channel so read and write
				// cancellation cannot leave late characters in the current session.
				if (!ReferenceEquals(this.receiveChannel, session) || this.disposed || !this.serialPort.IsOpen)
				{
					return;
				}

				// The buffer is sized to the pending bytes, at least 1 and at most 4096. For
				// example, 10000 pending bytes are read as 4096, 4096 and 1808.
				byte[] buffer = new byte[Math.Min(Math.Max(this.serialPort.BytesToRead, 1), 4096)];
				while (this.serialPort.BytesToRead > 0)
				{
					int read = Math.Min(this.serialPort.BytesToRead, buffer.Length);
					int count = this.serialPort.Read(buffer, 0, read);
					if (count <= 0)
					{
						break;
					}

					if (!session.Write(buffer.AsSpan(0, count)))
					{
						// Complete already replaced this session and closed the port;
						// do not use the closed port or overwrite the final error.
						return;
					}
				}
			}
		}
		catch (Exception exception)
		{
			// The failure is handled after leaving receiveSync, because HandleReceiveFailure takes
			// lifecycleSync. The lock order elsewhere is always lifecycleSync before receiveSync,
			// and taking them in reverse could deadlock.
			failure = exception;
		}

		if (failure is not null)
		{
			this.HandleReceiveFailure(session, failure);
		}
	}

	private void HandleReceiveFailure(SerialReceiveChannel session, Exception exception)
	{
		var transportException = exception as DormevanU24TransportException
			?? new DormevanU24TransportException("Serial receive failed.", exception);

		// Link callbacks and synchronous lifecycle work through a short-lived
		// nested lifecycle lock. Complete only the receive session captured by
		// this callback; publish null first and keep the nested receive lock.
		lock (this.lifecycleSync)
		{
			// A callback for a channel that was already replaced or completed must not detach the
			// current handlers or overwrite its error.
			if (!ReferenceEquals(this.receiveChannel, session))
			{
				return;
			}

			this.DetachReceiveHandlers();

			lock (this.receiveSync)
			{
				this.receiveChannel = null;
				session.Complete(transportException);
			}
		}
	}

	/// <summary>
	/// The caller must hold lifecycleSync. The channel is completed before the port closes, so
	/// readers see the given error rather than a closed-port failure.
	/// </summary>
	private void CloseSession(DormevanU24TransportException completionError)
	{
		SerialReceiveChannel? session = this.receiveChannel;
		this.DetachReceiveHandlers();
		lock (this.receiveSync)
		{
			this.receiveChannel = null;
			session?.Complete(completionError);

			if (!this.serialPort.IsOpen)
			{
				return;
			}

			try
			{
				this.serialPort.Close();
			}
			catch (Exception exception) when (IsSerialException(exception))
			{
				throw new DormevanU24TransportException(
					"Could not close serial port " + this.serialPort.PortName + ".",
					exception);
			}
		}
	}

	/// <summary>
	/// Safe to call repeatedly; after the first call both fields are null.
	/// </summary>
	private void DetachReceiveHandlers()
	{
		if (this.dataReceivedHandler is not null)
		{
			this.serialPort.DataReceived -= this.dataReceivedHandler;
		}

		if (this.errorReceivedHandler is not null)
		{
			this.serialPort.ErrorReceived -= this.errorReceivedHandler;
		}

		this.dataReceivedHandler = null;
		this.errorReceivedHandler = null;
	}

	private static bool IsSerialException(Exception exception) => exception
		is IOException
		or UnauthorizedAccessException
		or InvalidOperationException
		or ArgumentException
		or TimeoutException;
}

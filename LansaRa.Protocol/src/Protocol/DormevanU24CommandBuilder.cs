using System.Globalization;
using LansaRa.Protocol.Models;

namespace LansaRa.Protocol.Protocol;

/// <summary>
/// Builds checked-flavor request payloads and validates values against the
/// LANSARA limits before a command can be sent to hardware.
/// </summary>
public static class DormevanU24CommandBuilder
{
	/// <summary>
	/// Builds the read-current-measurement command.
	/// </summary>
	public static string ReadMeasurement(DormevanU24ChecksumMode mode) => Build("RD", mode);

	/// <summary>
	/// Builds the read-status command.
	/// </summary>
	public static string ReadStatus(DormevanU24ChecksumMode mode) => Build("ST", mode);

	/// <summary>
	/// Builds a sensor-power command. Inactive mode does not mean that external
	/// circuitry is electrically disconnected; see the protocol report.
	/// </summary>
	public static string SetSensorPower(bool enabled, DormevanU24ChecksumMode mode) =>
		Build("PW " + (enabled ? 1 : 0), mode);

	/// <summary>
	/// Builds the start-repeated-measurement command.
	/// </summary>
	public static string StartLogging(DormevanU24ChecksumMode mode) => Build("LS", mode);

	/// <summary>
	/// Builds the stop-repeated-measurement command.
	/// </summary>
	public static string StopLogging(DormevanU24ChecksumMode mode) => Build("LE", mode);

	/// <summary>
	/// Builds the device-name command with an ASCII name of at most 10
	/// characters.
	/// </summary>
	public static string SetDeviceName(string value, DormevanU24ChecksumMode mode) =>
		BuildText("NM", value, 10, mode);

	/// <summary>
	/// Builds the scale-factor command from the normalized scale text.
	/// </summary>
	public static string SetScaleFactor(string value, DormevanU24ChecksumMode mode) =>
		BuildScale("SF", value, mode);

	/// <summary>
	/// Builds the scale-offset command using the same normalized scale text as
	/// <see cref="SetScaleFactor(string, DormevanU24ChecksumMode)"/>.
	/// </summary>
	public static string SetScaleOffset(string value, DormevanU24ChecksumMode mode) =>
		BuildScale("SO", value, mode);

	/// <summary>
	/// Builds the measurement-unit command.
	/// </summary>
	public static string SetUnit(string value, DormevanU24ChecksumMode mode) =>
		BuildText("UN", value, 6, mode);

	/// <summary>
	/// Builds the moving-average setting. One selects the "Do not average" mode.
	/// </summary>
	public static string SetAverageSamples(int value, DormevanU24ChecksumMode mode) =>
		BuildRange("AV", value, 1, 200, mode);

	/// <summary>
	/// Builds the measurement/logging update-rate selection.
	/// </summary>
	public static string SetUpdateRate(DormevanU24UpdateRate value, DormevanU24ChecksumMode mode) =>
		BuildRange("UR", (int)value, 0, 3, mode);

	/// <summary>
	/// Builds the logging-interval setting in seconds.
	/// </summary>
	public static string SetLogInterval(int value, DormevanU24ChecksumMode mode) =>
		BuildRange("LI", value, 1, 1800, mode);

	/// <summary>
	/// Builds the number of records sampled after start; zero continues until
	/// an explicit stop command.
	/// </summary>
	public static string SetLogStopCount(int value, DormevanU24ChecksumMode mode) =>
		BuildRange("LC", value, 0, 200, mode);

	/// <summary>
	/// Builds the flag selecting whether automatic power control applies to
	/// logging (True) or measurement only (False).
	/// </summary>
	public static string SetLogPowerControl(bool enabled, DormevanU24ChecksumMode mode) =>
		Build("LP " + (enabled ? 1 : 0), mode);

	/// <summary>
	/// Builds the automatic pre-power duration in seconds, from 1 to 60.
	/// </summary>
	public static string SetPrePowerSeconds(int value, DormevanU24ChecksumMode mode) =>
		BuildRange("PR", value, 1, 60, mode);

	/// <summary>
	/// Builds the automatic post-power duration. Only zero and positive values
	/// up to 60 seconds are transmitted.
	/// </summary>
	public static string SetPostPowerSeconds(int value, DormevanU24ChecksumMode mode) =>
		BuildRange("PO", value, 0, 60, mode);

	/// <summary>
	/// Builds the checksum-mode selection. This command is itself sent in
	/// the currently active mode.
	/// </summary>
	public static string SetChecksumMode(DormevanU24ChecksumMode value, DormevanU24ChecksumMode currentMode) =>
		BuildRange("CS", (int)value, 0, 2, currentMode);

	/// <summary>
	/// Builds the command that can interrupt a repeated-measurement sequence
	/// during its inactive interval.
	/// </summary>
	public static string StopRepeatedMeasurement(DormevanU24ChecksumMode mode) => Build("RS", mode);

	/// <summary>
	/// Builds a log-download request. The delay is at most 1000 ms.
	/// </summary>
	public static string DownloadLog(int delayMilliseconds, DormevanU24ChecksumMode mode) =>
		BuildRange("LD", delayMilliseconds, 0, 1000, mode);

	/// <summary>
	/// Both bounds are inclusive and are checked before anything is built. For example,
	/// SetLogInterval(1800) yields "LI 1800", while 1801 throws and no command is produced.
	/// Invariant formatting keeps the digits in plain ASCII whatever the thread culture.
	/// </summary>
	private static string BuildRange(
		string command,
		int value,
		int minimum,
		int maximum,
		DormevanU24ChecksumMode mode)
	{
		if (value < minimum || value > maximum)
		{
			throw new ArgumentOutOfRangeException(nameof(value));
		}

		return Build(command + " " + value.ToString(CultureInfo.InvariantCulture), mode);
	}

	/// <summary>
	/// The token is validated before it is joined to the command. An over-long or non-ASCII value
	/// therefore throws instead of being truncated or sent.
	/// </summary>
	private static string BuildText(string command, string value, int maximumLength, DormevanU24ChecksumMode mode)
	{
		DormevanU24ProtocolValue.ValidateAsciiToken(value, maximumLength, nameof(value));

		return Build(command + " " + value, mode);
	}

	/// <summary>
	/// The normalized text is sent rather than the caller's text, and the parsed value is
	/// discarded. SF and SO therefore always carry the same canonical form.
	/// </summary>
	private static string BuildScale(string command, string value, DormevanU24ChecksumMode mode)
	{
		(string normalized, _) = DormevanU24ProtocolValue.NormalizeScale(value);

		return Build(command + " " + normalized, mode);
	}

	/// <summary>
	/// Check and Verify frame requests the same way; they differ only in how responses are parsed.
	/// An undefined mode value, such as a bad cast, throws rather than sending an unframed line.
	/// </summary>
	private static string Build(string payload, DormevanU24ChecksumMode mode) => mode switch
	{
		DormevanU24ChecksumMode.Off => payload,
		DormevanU24ChecksumMode.Check or DormevanU24ChecksumMode.Verify => DormevanU24Checksum.Append(payload),
		_ => throw new ArgumentOutOfRangeException(nameof(mode))
	};
}

using System.Globalization;

namespace LansaRa.Protocol.Protocol;

/// <summary>
/// Calculates, appends and verifies the two-digit hexadecimal checksum that
/// follows an '@' at the end of a payload.
/// </summary>
public static class DormevanU24Checksum
{
	/// <summary>
	/// Calculates the 8-bit sum of all ASCII characters of the payload.
	/// </summary>
	public static byte Calculate(string payload)
	{
		ArgumentNullException.ThrowIfNull(payload);

		int sum = 0;
		foreach (char value in payload)
		{
			// Characters above 127 are rejected, so that each character adds exactly its one-byte
			// ASCII value.
			if (value > 127)
			{
				throw new ArgumentException("Checksum payload must contain ASCII characters only.", nameof(payload));
			}

			// Masking keeps the sum in 0..255, so it equals the total modulo 256; for example, 'A'
			// (65) + 'B' (66) + '~' (126) = 257 gives 0x01.
			sum = (sum + value) & 0xFF;
		}

		return (byte)sum;
	}

	/// <summary>
	/// Appends '@' and the checksum as two uppercase hexadecimal digits.
	/// </summary>
	public static string Append(string payload) => $"{payload}@{Calculate(payload):X2}";

	/// <summary>
	/// Splits a line and verifies its checksum.
	/// </summary>
	public static bool TryVerify(string line, out string payload)
	{
		payload = string.Empty;
		if (!TrySplit(line, out string candidate, out byte checksum) || Calculate(candidate) != checksum)
		{
			return false;
		}

		payload = candidate;
		return true;
	}

	/// <summary>
	/// Splits a line into its payload and the trailing hexadecimal checksum.
	/// </summary>
	public static bool TrySplit(string line, out string payload, out byte checksum)
	{
		payload = string.Empty;
		checksum = 0;
		// The explicit hex-digit checks reject characters such as spaces that HexNumber parsing
		// would otherwise accept around the two digits.
		if (line is null
			|| line.Length < 3
			|| line[^3] != '@'
			|| !IsHexDigit(line[^2])
			|| !IsHexDigit(line[^1])
			|| !byte.TryParse(line.AsSpan(line.Length - 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out checksum))
		{
			return false;
		}

		// A line that is exactly "@XY" yields an empty payload.
		payload = line[..^3];
		return true;
	}

	private static bool IsHexDigit(char value) =>
		value is >= '0' and <= '9' or >= 'A' and <= 'F' or >= 'a' and <= 'f';
}

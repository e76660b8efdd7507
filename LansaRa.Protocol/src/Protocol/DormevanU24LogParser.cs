/*
 * Reads an LD log transfer through one enumerator, so each step consumes exactly the next line.
 * The lines are: a header with the record count; unless the count is zero, one metadata line; then
 * that many numbered data records and a final LD END line. Each payload is extracted for the given
 * checksum mode and split into fields by the response parser. Structural mismatches such as
 * missing, extra or misplaced lines throw FormatException.
 */
using LansaRa.Protocol.Models;

namespace LansaRa.Protocol.Protocol;

/// <summary>
/// Parses and validates a complete LD transfer.
/// </summary>
public static class DormevanU24LogParser
{
	/// <summary>
	/// Parses and validates a complete LD transfer.
	/// </summary>
	public static DormevanU24LogData Parse(IEnumerable<string> lines, DormevanU24ChecksumMode mode)
	{
		ArgumentNullException.ThrowIfNull(lines);

		using IEnumerator<string> enumerator = lines.GetEnumerator();
		if (!enumerator.MoveNext())
		{
			throw new FormatException("Missing LD header.");
		}

		string[] header = DormevanU24ResponseParser.Fields(DormevanU24ResponseParser.Payload(enumerator.Current, mode));
		if (header.Length != 2 || header[0] != "LD")
		{
			throw new FormatException("Invalid LD header.");
		}

		int count = DormevanU24ResponseParser.Integer(header[1], 0, 200);
		// A header of "LD 0" must be the only line. It returns no metadata and no records, and no
		// end marker is expected.
		if (count == 0)
		{
			if (enumerator.MoveNext())
			{
				throw new FormatException("Unexpected line after empty LD response.");
			}

			return new(null, []);
		}

		if (!enumerator.MoveNext())
		{
			throw new FormatException("Missing LD metadata.");
		}

		string[] metadataFields = DormevanU24ResponseParser.Fields(DormevanU24ResponseParser.Payload(enumerator.Current, mode));
		// Fields after "LD 0" are name (up to 10 characters), interval 1–1800, factor and offset
		// scale text, averaging 1–200, power-control flag, pre-power 1–60 and post-power 0–60. The
		// raw scale text is kept beside its parsed decimal.
		if (metadataFields.Length != 10 || metadataFields[0] != "LD" || metadataFields[1] != "0")
		{
			throw new FormatException("Invalid LD metadata.");
		}

		DormevanU24ResponseParser.ValidateToken(metadataFields[2], 10);
		decimal scaleFactor = DormevanU24ProtocolValue.ParseNormalizedScale(metadataFields[4]);
		decimal scaleOffset = DormevanU24ProtocolValue.ParseNormalizedScale(metadataFields[5]);
		var metadata = new DormevanU24LogMetadata(
			metadataFields[2],
			DormevanU24ResponseParser.Integer(metadataFields[3], 1, 1800),
			metadataFields[4],
			scaleFactor,
			metadataFields[5],
			scaleOffset,
			DormevanU24ResponseParser.Integer(metadataFields[6], 1, 200),
			DormevanU24ResponseParser.Boolean(metadataFields[7]),
			DormevanU24ResponseParser.Integer(metadataFields[8], 1, 60),
			DormevanU24ResponseParser.Integer(metadataFields[9], 0, 60));

		List<DormevanU24LogRecord> records = new(count);
		for (int expectedSequence = 1; expectedSequence <= count; expectedSequence++)
		{
			if (!enumerator.MoveNext())
			{
				throw new FormatException("Missing LD data record.");
			}

			string[] fields = DormevanU24ResponseParser.Fields(DormevanU24ResponseParser.Payload(enumerator.Current, mode));
			// Sequence numbers must arrive as 1, 2, … in order. With count 3, a first record
			// numbered 2 passes the 1–3 range check but fails the expected-sequence comparison.
			if (fields.Length != 6
				|| fields[0] != "LD"
				|| DormevanU24ResponseParser.Integer(fields[1], 1, count) != expectedSequence)
			{
				throw new FormatException("Invalid LD data record.");
			}

			DormevanU24ResponseParser.ValidateToken(fields[3], 6);
			records.Add(new(
				expectedSequence,
				fields[2],
				DormevanU24ResponseParser.FixedPoint(fields[2]),
				fields[3],
				DormevanU24ResponseParser.MeasurementStatus(fields[4]),
				DormevanU24ResponseParser.DataValidity(fields[5])));
		}

		// Exactly one line must follow the last record, and its payload must be "LD END". Any line
		// after it also fails.
		if (!enumerator.MoveNext()
			|| DormevanU24ResponseParser.Payload(enumerator.Current, mode) != "LD END"
			|| enumerator.MoveNext())
		{
			throw new FormatException("Missing or invalid LD end marker.");
		}

		return new(metadata, records);
	}
}

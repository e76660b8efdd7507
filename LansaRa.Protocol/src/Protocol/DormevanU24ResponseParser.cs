/*
 * Turns single device response lines into models. Each public parser first passes the line through
 * Payload, which removes a trailing carriage return and handles the checksum according to the
 * caller's mode. It then splits the rest into whitespace-separated fields, checks the leading
 * keyword and field count, and converts each field with the helpers below. Malformed content
 * raises FormatException, a null line raises ArgumentNullException, and an undefined mode value
 * raises ArgumentOutOfRangeException. Scale, fixed-point and token checks are delegated to
 * DormevanU24ProtocolValue.
 */
using System.Globalization;
using LansaRa.Protocol.Models;

namespace LansaRa.Protocol.Protocol;

public static class DormevanU24ResponseParser
{
    public static DormevanU24Measurement ParseMeasurement(string line, DormevanU24ChecksumMode mode)
    {
        // The expected form is RD, value, unit, status, validity; the raw value text is kept next
        // to its parsed decimal.
        var fields = Fields(Payload(line, mode));
        if (fields.Length != 5 || fields[0] != "RD")
        {
            throw new FormatException("Invalid RD response.");
        }

        ValidateToken(fields[2], 6);
        return new DormevanU24Measurement(
            fields[1],
            FixedPoint(fields[1]),
            fields[2],
            MeasurementStatus(fields[3]),
            DataValidity(fields[4]));
    }

    public static DormevanU24Status ParseStatus(string line, DormevanU24ChecksumMode mode)
    {
        var fields = Fields(Payload(line, mode));
        // The ST keyword is followed by fourteen values; each of the two scale fields fills both a
        // text and a decimal property, which is why the record has sixteen members.
        if (fields.Length != 15 || fields[0] != "ST")
        {
            throw new FormatException("Invalid ST response.");
        }

        ValidateToken(fields[1], 10);
        ValidateToken(fields[4], 6);
        // Scale fields must already be in the six-digit normalized form, so "1.5" is rejected
        // while "1.50000" is accepted.
        var scaleFactor = DormevanU24ProtocolValue.ParseNormalizedScale(fields[2]);
        var scaleOffset = DormevanU24ProtocolValue.ParseNormalizedScale(fields[3]);
        var averageSamples = Integer(fields[5], 1, 200);
        // The range limits match the defined enum members, so each cast yields a named value; for
        // example, update rate 3 becomes Fast.
        var updateRate = (DormevanU24UpdateRate)Integer(fields[6], 0, 3);
        var logInterval = Integer(fields[7], 1, 1800);
        var logStopCount = Integer(fields[8], 0, 200);
        var logPowerControl = Boolean(fields[9]);
        var prePowerSeconds = Integer(fields[10], 1, 60);
        var postPowerSeconds = Integer(fields[11], 0, 60);
        var checksumMode = (DormevanU24ChecksumMode)Integer(fields[12], 0, 2);
        var loggingState = (DormevanU24LoggingState)Integer(fields[13], 0, 2);
        var sensorPowerOn = Boolean(fields[14]);

        return new DormevanU24Status(
            fields[1],
            fields[2],
            scaleFactor,
            fields[3],
            scaleOffset,
            fields[4],
            averageSamples,
            updateRate,
            logInterval,
            logStopCount,
            logPowerControl,
            prePowerSeconds,
            postPowerSeconds,
            checksumMode,
            loggingState,
            sensorPowerOn);
    }

    public static DormevanU24BasicResponse ParseBasic(string line, DormevanU24ChecksumMode mode)
    {
        var fields = Fields(Payload(line, mode));
        // A bare ERROR line has no command token, so it is reported with an empty command.
        if (fields.Length == 1 && fields[0] == "ERROR")
        {
            return new DormevanU24BasicResponse(
                string.Empty,
                DormevanU24ResponseKind.Error);
        }

        if (fields.Length != 2)
        {
            throw new FormatException("Invalid basic response.");
        }

        // UNDEF is checked before the two-letter rule because it is five letters long and would
        // otherwise be rejected as a command token.
        if (fields[0] == "UNDEF")
        {
            if (fields[1] != "ERROR")
            {
                throw new FormatException("Invalid undefined-command response.");
            }

            return new DormevanU24BasicResponse(fields[0], DormevanU24ResponseKind.Error);
        }

        // Commands must be exactly two uppercase ASCII letters, such as "RD" or "ST".
        if (fields[0].Length != 2 || fields[0].Any(static character => character is < 'A' or > 'Z'))
        {
            throw new FormatException("Invalid command token.");
        }

        var command = fields[0];
        var kind = fields[1] switch
        {
            "OK" => DormevanU24ResponseKind.Ok,
            "BUSY" => DormevanU24ResponseKind.Busy,
            "ERROR" => DormevanU24ResponseKind.Error,
            "INVALID" => DormevanU24ResponseKind.Invalid,
            _ => throw new FormatException("Unknown response kind.")
        };

        return new DormevanU24BasicResponse(command, kind);
    }

    internal static string Payload(string line, DormevanU24ChecksumMode mode)
    {
        ArgumentNullException.ThrowIfNull(line);
        // Only one trailing carriage return is removed; Fields discards any trailing spaces or
        // tabs.
        if (line.EndsWith('\r'))
        {
            line = line[..^1];
        }

        // In Off mode, a line that splits as payload plus checksum is rejected rather than passed
        // on with the checksum still attached.
        if (mode == DormevanU24ChecksumMode.Off)
        {
            if (DormevanU24Checksum.TrySplit(line, out _, out _))
            {
                throw new FormatException("Unexpected checksum.");
            }

            return line;
        }

        if (mode == DormevanU24ChecksumMode.Check)
        {
            // Check mode needs only a successful split and discards the split-off checksum;
            // TryVerify is called only in Verify mode.
            if (!DormevanU24Checksum.TrySplit(line, out var payload, out _))
            {
                throw new FormatException("Missing or invalid checksum.");
            }

            return payload;
        }

        if (mode == DormevanU24ChecksumMode.Verify && DormevanU24Checksum.TryVerify(line, out var verifiedPayload))
        {
            return verifiedPayload;
        }

        // Reached when verification fails in Verify mode, or when the mode is outside the three
        // defined values.
        throw mode == DormevanU24ChecksumMode.Verify
            ? new FormatException("Missing or invalid checksum.")
            : new ArgumentOutOfRangeException(nameof(mode));
    }

    /// <summary>
    /// Runs of spaces or tabs count as one separator, so "RD  1.5" yields two fields, not three.
    /// </summary>
    internal static string[] Fields(string value) =>
        value.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);

    internal static decimal FixedPoint(string value) => DormevanU24ProtocolValue.ParseFixedPoint(value);

    internal static int Integer(string value, int minimum, int maximum)
    {
        // NumberStyles.None allows digits only, so signs and surrounding whitespace fail, and
        // values too large for int fail the parse rather than overflowing.
        if (!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var result) ||
            result < minimum || result > maximum)
        {
            throw new FormatException("Integer is outside the allowed range.");
        }

        return result;
    }

    /// <summary>
    /// Only 0 and 1 pass the range check in Integer; any other number throws.
    /// </summary>
    internal static bool Boolean(string value) => Integer(value, 0, 1) == 1;

    internal static DormevanU24MeasurementStatus MeasurementStatus(string value) => value switch
    {
        "OK" => DormevanU24MeasurementStatus.Ok,
        "UNDER" => DormevanU24MeasurementStatus.Under,
        "OVER" => DormevanU24MeasurementStatus.Over,
        _ => throw new FormatException("Invalid measurement status.")
    };

    internal static DormevanU24DataValidity DataValidity(string value) => value switch
    {
        "VALID" => DormevanU24DataValidity.Valid,
        "INVALID" => DormevanU24DataValidity.Invalid,
        _ => throw new FormatException("Invalid data validity.")
    };

    /// <summary>
    /// Rewraps the ArgumentException from ValidateAsciiToken so that token failures surface as
    /// FormatException, like the other parse errors.
    /// </summary>
    internal static void ValidateToken(string value, int maximumLength)
    {
        try
        {
            DormevanU24ProtocolValue.ValidateAsciiToken(value, maximumLength, nameof(value));
        }
        catch (ArgumentException error)
        {
            throw new FormatException("Invalid ASCII token.", error);
        }
    }
}

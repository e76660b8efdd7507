/*
 * Validates and converts the numeric and text tokens that the protocol uses. A scale value must
 * pass IsFixedPoint and an invariant-culture parse. It is then range-checked and rewritten so that
 * integer and fraction digits total six. Device text in that form can be compared character for
 * character, and ParseNormalizedScale relies on this by renormalizing its input and requiring an
 * exact match. Builder-style checks raise ArgumentException, while the parsing methods raise
 * FormatException.
 */
using System.Globalization;
using LansaRa.Protocol.Models;

namespace LansaRa.Protocol.Protocol;

internal static class DormevanU24ProtocolValue
{
    public static (string Text, decimal Value) NormalizeScale(string input)
    {
        // IsFixedPoint runs first, so forms such as ".5" or "1." are rejected even though a
        // TryParse with these styles could accept them.
        if (!IsFixedPoint(input) || !decimal.TryParse(
            input,
            NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign,
            CultureInfo.InvariantCulture,
            out var value))
        {
            throw new ArgumentException("Scale must use fixed-point decimal notation.", nameof(input));
        }

        if (value < -99999m || value > 99999m)
        {
            throw new ArgumentException("Scale is outside the supported range.", nameof(input));
        }

        // Zero, including signed forms such as "-0.0", always normalizes to "0.00000".
        if (value == 0m)
        {
            return ("0.00000", 0m);
        }

        var magnitude = decimal.Abs(value);
        // Integer and fraction digits total six, and a value below one counts as having one
        // integer digit. For example, "12.5" has 2 integer digits and so gets 4 fraction digits,
        // giving "12.5000"; "0.5" becomes "0.50000".
        var integerDigits = magnitude >= 1m
            ? decimal.Truncate(magnitude).ToString(CultureInfo.InvariantCulture).Length
            : 1;
        var fractionDigits = 6 - integerDigits;
        if (fractionDigits is < 1 or > 5)
        {
            throw new ArgumentException("Scale cannot be represented in six-digit normalized form.", nameof(input));
        }

        var scale = Pow10(fractionDigits);
        // Rejects input that has more precision than the target width. For example, "0.000001"
        // times 10^5 is 0.1, which is not whole, so it throws instead of rounding.
        if (value * scale != decimal.Truncate(value * scale))
        {
            throw new ArgumentException("Scale cannot be represented exactly in six-digit normalized form.", nameof(input));
        }

        return (value.ToString($"F{fractionDigits}", CultureInfo.InvariantCulture), value);
    }

    public static decimal ParseNormalizedScale(string input)
    {
        try
        {
            var (text, result) = NormalizeScale(input);
            // Only text that is already normalized passes: "12.5" normalizes to "12.5000", which
            // differs, so it is rejected.
            if (!string.Equals(input, text, StringComparison.Ordinal))
            {
                throw new FormatException("Scale is not in normalized form.");
            }

            return result;
        }
        catch (ArgumentException error)
        {
            // Range and precision failures from NormalizeScale are rewrapped so that callers
            // parsing device text see only FormatException.
            throw new FormatException("Invalid normalized scale.", error);
        }
    }

    /// <summary>
    /// Unlike scale values, no range or precision limit applies here; the text only has to pass
    /// IsFixedPoint and fit in a decimal.
    /// </summary>
    public static decimal ParseFixedPoint(string input)
    {
        if (!IsFixedPoint(input) || !decimal.TryParse(
            input,
            NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign,
            CultureInfo.InvariantCulture,
            out var value))
        {
            throw new FormatException("Invalid fixed-point decimal value.");
        }

        return value;
    }

    public static void ValidateAsciiToken(string value, int maximumLength, string parameterName)
    {
        // Allowed characters run from '!' through '~', so spaces, control characters and non-ASCII
        // characters all fail, as does text longer than maximumLength.
        if (string.IsNullOrEmpty(value) || value.Length > maximumLength ||
            value.Any(static character => character is < '!' or > '~'))
        {
            throw new ArgumentException("Value must be a non-empty printable ASCII token within the maximum length.", parameterName);
        }
    }

    /// <summary>
    /// Accepts an optional sign, then one or more ASCII digits, then optionally a '.' followed by
    /// one or more digits; exponents, separators, whitespace and a bare sign are rejected.
    /// </summary>
    private static bool IsFixedPoint(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return false;
        }

        var index = value[0] is '+' or '-' ? 1 : 0;
        if (index == value.Length)
        {
            return false;
        }

        var integerDigits = 0;
        while (index < value.Length && char.IsAsciiDigit(value[index]))
        {
            integerDigits++;
            index++;
        }

        if (integerDigits == 0)
        {
            return false;
        }

        if (index == value.Length)
        {
            return true;
        }

        if (value[index++] != '.')
        {
            return false;
        }

        var fractionDigits = 0;
        while (index < value.Length && char.IsAsciiDigit(value[index]))
        {
            fractionDigits++;
            index++;
        }

        return fractionDigits > 0 && index == value.Length;
    }

    /// <summary>
    /// Works in decimal, so the exactness test in NormalizeScale is not affected by binary
    /// floating-point rounding.
    /// </summary>
    private static decimal Pow10(int exponent)
    {
        var result = 1m;
        for (var index = 0; index < exponent; index++)
        {
            result *= 10m;
        }

        return result;
    }
}

/*
 * Turns text entered for a device setting into a canonical string, or reports which format rule it
 * broke. Validate picks a checker by setting kind and passes it that kind's length limit, numeric
 * range or allowed words. Every checker returns through Valid, which pairs the kind with the
 * canonical text, or through Invalid, which carries only an error code.
 */
using System.Globalization;
using LansaRa.Utility.Models;

namespace LansaRa.Utility.Services;

/// <summary>
/// 入力フォーマットを検査し、確定値を生成する
/// </summary>
public static class DeviceSettingValidator
{
    /// <summary>
    /// 入力を確定値へ変換
    /// </summary>
    /// <param name="kind">設定種別</param>
    /// <param name="input">入力</param>
    /// <returns>検査結果</returns>
    public static DeviceSettingValidationResult Validate(DeviceSettingKind kind, string input)
    {
        ArgumentNullException.ThrowIfNull(input);

        return kind switch
        {
            DeviceSettingKind.DeviceName => Text(kind, input, 10),
            DeviceSettingKind.Unit => Text(kind, input, 6),
            DeviceSettingKind.ScaleFactor or DeviceSettingKind.ScaleOffset => Scale(kind, input),
            DeviceSettingKind.AverageSamples => Integer(kind, input, 1, 200),
            DeviceSettingKind.LogInterval => Integer(kind, input, 1, 1800),
            DeviceSettingKind.LogStopCondition => Integer(kind, input, 0, 200),
            DeviceSettingKind.PrePower => Integer(kind, input, 1, 60),
            DeviceSettingKind.PostPower => Integer(kind, input, 0, 60),
            DeviceSettingKind.UpdateRate => Choice(kind, input, ["XSLOW", "SLOW", "NORM", "FAST"]),
            DeviceSettingKind.LogPowerControl => Choice(kind, input, ["OFF", "ON"]),
            DeviceSettingKind.ChecksumMode => Choice(kind, input, ["OFF", "CHECK", "VERIFY"]),
            _ => throw new ArgumentOutOfRangeException(nameof(kind))
        };
    }

    /// <summary>
    /// Accepts 1 to maximumLength characters from printable ASCII '!' to '~', except '@' and '\'.
    /// Spaces and non-ASCII letters fail, and accepted text is returned unchanged.
    /// </summary>
    private static DeviceSettingValidationResult Text(DeviceSettingKind kind, string input, int maximumLength) =>
        string.IsNullOrEmpty(input) || input.Length > maximumLength || !input.All(character =>
            character >= '!' && character <= '~' && character is not '@' and not '\\')
        ? Invalid(DeviceSettingValidationError.Text) : Valid(kind, input);

    private static DeviceSettingValidationResult Integer(DeviceSettingKind kind, string input, int minimum, int maximum)
    {
        // Only a leading sign is allowed, so surrounding spaces, separators and values beyond int
        // range fail parsing. Those failures and out-of-range numbers share one error code.
        if (!int.TryParse(input, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int value) ||
            value < minimum || value > maximum)
        {
            return Invalid(DeviceSettingValidationError.Integer);
        }

        // Re-rendering gives the canonical form: "+060" for PrePower parses to 60 and is stored as
        // "60".
        return Valid(kind, value.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Comparison is ordinal and case-sensitive, so "on" or "Fast" is rejected.
    /// </summary>
    private static DeviceSettingValidationResult Choice(DeviceSettingKind kind, string input,
        IReadOnlyList<string> choices) =>
        choices.Contains(input, StringComparer.Ordinal) ? Valid(kind, input) : Invalid(DeviceSettingValidationError.Choice);

    private static DeviceSettingValidationResult Scale(DeviceSettingKind kind, string input)
    {
        // IsFixedPoint runs first because these parse styles also accept forms like ".5" or "5.".
        // The range limits the integer part to five digits.
        if (!IsFixedPoint(input) || !decimal.TryParse(input, NumberStyles.AllowLeadingSign |
                NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out decimal decimalValue) ||
            decimalValue is < -99999 or > 99999)
        {
            return Invalid(DeviceSettingValidationError.Scale);
        }

        // Zero of any spelling, including "-0.0", gets this fixed unsigned text.
        if (decimalValue == 0)
        {
            return Valid(kind, "0.00000");
        }

        decimal absoluteValue = Math.Abs(decimalValue);
        int integerDigits = absoluteValue < 1 ? 1 :
            decimal.Truncate(absoluteValue).ToString(CultureInfo.InvariantCulture).Length;
        // Integer and fraction digits always total six. 12.5 gives 2 integer digits and 4 places,
        // 0.5 gives 1 and 5, and 99999 gives 5 and 1.
        int decimalPlaces = 6 - integerDigits;
        if (decimalPlaces is < 1 or > 5)
        {
            return Invalid(DeviceSettingValidationError.Scale);
        }

        decimal scale = 1;
        for (int index = 0; index < decimalPlaces; index++)
        {
            scale *= 10;
        }

        // Rejects more fractional precision than fits. 0.123456 times 100000 is 12345.6, which is
        // not whole, so it fails. 12.5 times 10000 is 125000, so it passes.
        if (decimalValue * scale != decimal.Truncate(decimalValue * scale))
        {
            return Invalid(DeviceSettingValidationError.Scale);
        }

        // Pads with trailing zeros, so "12.5" becomes "12.5000" and "-0.5" becomes "-0.50000".
        return Valid(kind, decimalValue.ToString($"F{decimalPlaces}", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Accepts only an optional sign, one or more ASCII digits, then optionally '.' followed by at
    /// least one digit. A bare sign, an exponent, spaces or trailing text such as "1.5x" return
    /// false.
    /// </summary>
    private static bool IsFixedPoint(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return false;
        }

        int index = value[0] is '+' or '-' ? 1 : 0;
        if (index == value.Length)
        {
            return false;
        }

        int integerDigits = 0;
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

        int decimalDigits = 0;
        while (index < value.Length && char.IsAsciiDigit(value[index]))
        {
            decimalDigits++;
            index++;
        }

        return decimalDigits > 0 && index == value.Length;
    }

    private static DeviceSettingValidationResult Valid(DeviceSettingKind kind, string value) =>
        new(new DeviceSettingValue(kind, value), DeviceSettingValidationError.None);

    private static DeviceSettingValidationResult Invalid(DeviceSettingValidationError error) =>
        new(null, error);
}

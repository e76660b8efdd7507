/*
 * Decides whether an edit to a device setting may be applied, and renders a status snapshot's
 * value for each setting as text. CanApplyChange first checks that interaction is enabled and that
 * the logging state allows the kind. It then validates both the current text and the input through
 * DeviceSettingValidator, and compares their canonical texts ordinally. The current text is meant
 * to come from CurrentValue, which maps enums to fixed tokens, booleans to ON/OFF and integers to
 * invariant-culture digits.
 */
using System.Globalization;

using LansaRa.Protocol.Models;

using LansaRa.Utility.Models;
using LansaRa.Utility.Services;

namespace LansaRa.Utility.Presentation;

public static class DeviceSettingsPresentation
{
    /// <summary>
    /// While logging, only UpdateRate and ChecksumMode are allowed; with logging off, every kind is
    /// allowed.
    /// </summary>
    public static bool CanApply(
        DeviceSettingKind kind,
        bool isLogging) =>
        !isLogging ||
        kind == DeviceSettingKind.UpdateRate ||
        kind == DeviceSettingKind.ChecksumMode;

    internal static bool CanApplyChange(
        DeviceSettingKind kind,
        string currentValue,
        string inputValue,
        bool isLogging,
        bool interactionEnabled)
    {
        if (!interactionEnabled ||
            !CanApply(kind, isLogging))
        {
            return false;
        }

        // If the current value fails validation, the change is refused even when the input is
        // valid.
        DeviceSettingValidationResult current =
            DeviceSettingValidator.Validate(kind, currentValue);

        DeviceSettingValidationResult input =
            DeviceSettingValidator.Validate(kind, inputValue);

        // Equal canonical texts mean nothing would change, so an edit that validates to the same
        // canonical form is refused.
        return
            current.IsValid &&
            input.IsValid &&
            !StringComparer.Ordinal.Equals(
                current.Value.CanonicalText,
                input.Value.CanonicalText);
    }

    public static string CurrentValue(
        DormevanU24Status status,
        DeviceSettingKind kind)
    {
        ArgumentNullException.ThrowIfNull(status);

        // An unknown kind, update rate or checksum mode throws ArgumentOutOfRangeException instead
        // of returning text.
        return kind switch
        {
            DeviceSettingKind.DeviceName => status.DeviceName,
            DeviceSettingKind.ScaleFactor => status.ScaleFactorText,
            DeviceSettingKind.ScaleOffset => status.ScaleOffsetText,
            DeviceSettingKind.Unit => status.Unit,
            DeviceSettingKind.AverageSamples => Number(status.AverageSamples),
            DeviceSettingKind.UpdateRate => status.UpdateRate switch
            {
                DormevanU24UpdateRate.ExtraSlow => "XSLOW",
                DormevanU24UpdateRate.Slow => "SLOW",
                DormevanU24UpdateRate.Normal => "NORM",
                DormevanU24UpdateRate.Fast => "FAST",
                _ => throw new ArgumentOutOfRangeException(nameof(status)),
            },
            DeviceSettingKind.LogInterval => Number(status.LogIntervalMinutes),
            DeviceSettingKind.LogStopCondition => Number(status.LogStopCount),
            DeviceSettingKind.LogPowerControl =>
                status.LogPowerControl ? "ON" : "OFF",
            DeviceSettingKind.PrePower => Number(status.PrePowerSeconds),
            DeviceSettingKind.PostPower => Number(status.PostPowerSeconds),
            DeviceSettingKind.ChecksumMode => status.ChecksumMode switch
            {
                DormevanU24ChecksumMode.Off => "OFF",
                DormevanU24ChecksumMode.Check => "CHECK",
                DormevanU24ChecksumMode.Verify => "VERIFY",
                _ => throw new ArgumentOutOfRangeException(nameof(status)),
            },
            _ => throw new ArgumentOutOfRangeException(nameof(kind)),
        };
    }

    /// <summary>
    /// Invariant culture keeps the text independent of the thread's current culture.
    /// </summary>
    private static string Number(int value) =>
        value.ToString(CultureInfo.InvariantCulture);
}

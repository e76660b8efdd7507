/*
 * Pairs a device setting kind with its canonical text, records the outcome of validating a setting
 * and the outcome of applying settings from a dialog, and lists the setting kinds and validation
 * error categories.
 */
using LansaRa.Protocol.Models;

namespace LansaRa.Utility.Models;

public sealed record DeviceSettingValue(
    DeviceSettingKind Kind,
    string CanonicalText);

public sealed record DeviceSettingValidationResult(
    DeviceSettingValue? Value,
    DeviceSettingValidationError Error)
{
    /// <summary>
    /// A result counts as valid only when it carries a value; Error is not consulted.
    /// </summary>
    public bool IsValid => Value is not null;
}

internal sealed record SettingDialogApplyResult(
    DormevanU24Status? Status,
    string ErrorMessage,
    bool ConnectionLost);

public enum DeviceSettingKind
{
    DeviceName,
    ScaleFactor,
    ScaleOffset,
    Unit,
    AverageSamples,
    UpdateRate,
    LogInterval,
    LogStopCondition,
    LogPowerControl,
    PrePower,
    PostPower,
    ChecksumMode
}

public enum DeviceSettingValidationError
{
    None,
    Text,
    Scale,
    Integer,
    Choice
}

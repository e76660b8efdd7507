/*
 * Immutable models for parsed device responses: a measurement, a status with one property per
 * reported setting, and enums that the response parser fills from text tokens or range-checked
 * integers.
 */
namespace LansaRa.Protocol.Models;

public sealed record DormevanU24Measurement(
    string ValueText,
    decimal Value,
    string Unit,
    DormevanU24MeasurementStatus Status,
    DormevanU24DataValidity DataValidity);

public sealed record DormevanU24Status(
    string DeviceName,
    string ScaleFactorText,
    decimal ScaleFactor,
    string ScaleOffsetText,
    decimal ScaleOffset,
    string Unit,
    int AverageSamples,
    DormevanU24UpdateRate UpdateRate,
    int LogIntervalMinutes,
    int LogStopCount,
    bool LogPowerControl,
    int PrePowerSeconds,
    int PostPowerSeconds,
    DormevanU24ChecksumMode ChecksumMode,
    DormevanU24LoggingState LoggingState,
    bool SensorPowerOn);

/// <summary>
/// The status parser casts range-checked integers to this enum and to the update-rate and
/// logging-state enums, so member values must keep matching the numbers on the wire.
/// </summary>
public enum DormevanU24ChecksumMode { Off=0,Check=1,Verify=2 }
public enum DormevanU24DataValidity { Valid,Invalid }
public enum DormevanU24MeasurementStatus { Ok,Under,Over }
public enum DormevanU24LoggingState { NoData,Logging,DataAvailable }
public enum DormevanU24ResponseKind { Ok,Busy,Error,Invalid }
public enum DormevanU24UpdateRate { ExtraSlow=0,Slow=1,Normal=2,Fast=3 }

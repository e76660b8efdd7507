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

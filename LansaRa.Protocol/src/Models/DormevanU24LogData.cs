/*
 * Immutable records for the results of talking to the device: a single command's reply kind, log
 * header settings and measurement entries, with the last two combined in DormevanU24LogData.
 */
namespace LansaRa.Protocol.Models;

public sealed record DormevanU24BasicResponse(string Command, DormevanU24ResponseKind Kind);

/// <summary>
/// The scale factor and offset each appear twice, as text and as decimal, so both forms travel
/// together.
/// </summary>
public sealed record DormevanU24LogMetadata(
    string DeviceName,
    int LogIntervalMinutes,
    string ScaleFactorText,
    decimal ScaleFactor,
    string ScaleOffsetText,
    decimal ScaleOffset,
    int AverageSamples,
    bool LogPowerControl,
    int PrePowerSeconds,
    int PostPowerSeconds);

public sealed record DormevanU24LogRecord(
    int Position,
    string ValueText,
    decimal Value,
    string Unit,
    DormevanU24MeasurementStatus Status,
    DormevanU24DataValidity DataValidity);

/// <summary>
/// Metadata is nullable, so a result can hold records without a header, and Records may be empty.
/// </summary>
public sealed record DormevanU24LogData(
    DormevanU24LogMetadata? Metadata,
    IReadOnlyList<DormevanU24LogRecord> Records);

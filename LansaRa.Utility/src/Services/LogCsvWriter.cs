/*
 * Serialises downloaded log data into a six-column CSV: a header, a META row with the record
 * count, and eight META rows of device settings when metadata is present. One DATA row per record
 * follows, in list order. Each row goes through WriteRowAsync, which quotes fields where needed
 * and ends lines with CRLF, and the text is UTF-8 with a byte order mark. CreateDefaultFileName
 * builds a file name from the device name and the save time.
 */
using System.Globalization;
using System.Text;
using LansaRa.Protocol.Models;

namespace LansaRa.Utility.Services;

/// <summary>
/// ログをCSVへ保存
/// </summary>
public static class LogCsvWriter
{
    /// <summary>
    /// UTF-8 BOMを追加
    /// </summary>
    private static readonly UTF8Encoding Utf8Bom = new(true);

    /// <summary>
    /// CSV出力
    /// </summary>
    /// <param name="stream">出力ストリーム</param>
    /// <param name="data">ログデータ</param>
    /// <param name="cancellationToken">キャンセル</param>
    public static async Task WriteAsync(Stream stream, DormevanU24LogData data, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(data);

        // leaveOpen keeps the caller's stream usable after this writer is disposed, so the caller
        // still owns and closes it.
        await using StreamWriter writer = new(stream, Utf8Bom, leaveOpen: true);
        writer.NewLine = "\r\n";
        await WriteRowAsync(writer, ["RecordType", "Item", "Value", "Unit", "Status", "DataValidity"]).ConfigureAwait(false);
        // Total is written even without metadata and equals the number of DATA rows that follow.
        await WriteRowAsync(writer, ["META", "Total", data.Records.Count.ToString(CultureInfo.InvariantCulture),
            "", "", ""]).ConfigureAwait(false);

        if (data.Metadata is { } metadata)
        {
            await WriteRowAsync(writer, ["META", "DeviceName", metadata.DeviceName, "", "", ""]).ConfigureAwait(false);
            await WriteRowAsync(writer, ["META", "LogInterval", metadata.LogIntervalMinutes.ToString(
                CultureInfo.InvariantCulture), "min", "", ""]).ConfigureAwait(false);
            await WriteRowAsync(writer, ["META", "ScaleFactor", metadata.ScaleFactorText,
                "", "", ""]).ConfigureAwait(false);
            await WriteRowAsync(writer, ["META", "ScaleOffset", metadata.ScaleOffsetText,
                "", "", ""]).ConfigureAwait(false);
            await WriteRowAsync(writer, ["META", "AvgSamples", metadata.AverageSamples.ToString(
                CultureInfo.InvariantCulture), "", "", ""]).ConfigureAwait(false);
            await WriteRowAsync(writer, ["META", "LogPwrCtrl", metadata.LogPowerControl ? "1" : "0",
                "", "", ""]).ConfigureAwait(false);
            await WriteRowAsync(writer, ["META", "PrePwrSec", metadata.PrePowerSeconds.ToString(
                CultureInfo.InvariantCulture), "s", "", ""]).ConfigureAwait(false);
            await WriteRowAsync(writer, ["META", "PostPwrSec", metadata.PostPowerSeconds.ToString(
                CultureInfo.InvariantCulture), "s", "", ""]).ConfigureAwait(false);
        }

        foreach (DormevanU24LogRecord record in data.Records)
        {
            await WriteRowAsync(writer,
            [
                "DATA",
                record.Position.ToString(CultureInfo.InvariantCulture),
                record.ValueText,
                record.Unit,
                StatusText(record.Status),
                DataValidityText(record.DataValidity)
            ]).ConfigureAwait(false);
        }

        // The cancellation token is observed only here. The flush pushes buffered rows into the
        // stream before the method returns.
        await writer.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// 保存対象のファイル名を生成
    /// </summary>
    public static string CreateDefaultFileName(string deviceName, DateTime savedAt)
    {
        ArgumentNullException.ThrowIfNull(deviceName);

        HashSet<char> invalid = [.. Path.GetInvalidFileNameChars()];
        // Characters that are invalid in file names on the running platform, plus '/' and ':' on
        // every platform, become '_'. For example, "A/B:1" yields LANSARA_A_B_1_ followed by the
        // yyyyMMdd_HHmmss time and ".csv".
        string normalized = new([.. deviceName.Select(character =>
            invalid.Contains(character) || character is '/' or ':' ? '_' : character)]);
        return $"LANSARA_{normalized}_{savedAt:yyyyMMdd_HHmmss}.csv";
    }

    private static Task WriteRowAsync(TextWriter writer, IReadOnlyList<string> fields) =>
        writer.WriteLineAsync(string.Join(',', fields.Select(Quote)));

    /// <summary>
    /// A field is quoted only when it holds a comma, quote, CR or LF, with inner quotes doubled, so
    /// a"b is written as "a""b".
    /// </summary>
    private static string Quote(string value) =>
        value.IndexOfAny([',', '"', '\r', '\n']) < 0 ? value : '"' + value.Replace("\"", "\"\"") + '"';

    /// <summary>
    /// Status values outside these cases throw ArgumentOutOfRangeException, which ends the write.
    /// </summary>
    private static string StatusText(DormevanU24MeasurementStatus status) => status switch
    {
        DormevanU24MeasurementStatus.Ok => "OK",
        DormevanU24MeasurementStatus.Under => "UNDER",
        DormevanU24MeasurementStatus.Over => "OVER",
        _ => throw new ArgumentOutOfRangeException(nameof(status))
    };

    private static string DataValidityText(DormevanU24DataValidity validity) => validity switch
    {
        DormevanU24DataValidity.Valid => "VALID",
        DormevanU24DataValidity.Invalid => "INVALID",
        _ => throw new ArgumentOutOfRangeException(nameof(validity))
    };
}

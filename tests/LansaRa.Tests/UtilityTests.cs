/*
 * Checks the utility layer's helpers without a device: setting validation and normalisation, the
 * settings and main-form presentation for a given status and connection, and the CSV export of a
 * downloaded log. Status supplies a fixed DormevanU24Status that varies only in logging state.
 */
using System.Text;
using LansaRa.Protocol.Models;
using LansaRa.Utility.Models;
using LansaRa.Utility.Presentation;
using LansaRa.Utility.Services;
using static LansaRa.Protocol.Models.DormevanU24DataValidity;
using static LansaRa.Protocol.Models.DormevanU24MeasurementStatus;
using static LansaRa.Utility.Models.DeviceSettingKind;
using static LansaRa.Utility.Models.DeviceSettingValidationError;

namespace LansaRa.Tests;

public sealed class UtilityTests
{
    /// <summary>
    /// Offset -0.50000, ExtraSlow rate, a true flag and Verify mode give the XSLOW, ON and VERIFY
    /// texts in SettingsPresentation.
    /// </summary>
    private static DormevanU24Status Status(DormevanU24LoggingState loggingState) => new(
        "LANSARA", "1.00000", 1m, "-0.50000", -0.5m, "mV", 8, DormevanU24UpdateRate.ExtraSlow, 60, 100, true, 30, 0,
        DormevanU24ChecksumMode.Verify, loggingState, true);

    /// <summary>
    /// Traced: an 11-character name and a unit with @ fail as Text; 2.5 pads to 2.50000 and -0.000
    /// loses its sign; 12345.67 has seven digits and 1e3 an exponent, so both fail as Scale instead
    /// of rounding; +007 becomes 7; 1801 is over the interval range; 0 passes for PostPower but not
    /// PrePower; lowercase verify fails as Choice.
    /// </summary>
    [Theory]
    [InlineData(DeviceName, "LANSARA-01", "LANSARA-01", None)]
    [InlineData(DeviceName, "LANSARA-012", null, Text)]
    [InlineData(Unit, "m@V", null, Text)]
    [InlineData(ScaleFactor, "2.5", "2.50000", None)]
    [InlineData(ScaleOffset, "-0.000", "0.00000", None)]
    [InlineData(ScaleFactor, "12345.67", null, Scale)]
    [InlineData(ScaleFactor, "1e3", null, Scale)]
    [InlineData(AverageSamples, "+007", "7", None)]
    [InlineData(LogInterval, "1801", null, Integer)]
    [InlineData(PostPower, "0", "0", None)]
    [InlineData(PrePower, "0", null, Integer)]
    [InlineData(UpdateRate, "XSLOW", "XSLOW", None)]
    [InlineData(ChecksumMode, "verify", null, Choice)]
    public void ValidatorNormalisesOrRejects(DeviceSettingKind kind, string input, string? canonical, DeviceSettingValidationError error)
    {
        DeviceSettingValidationResult result = DeviceSettingValidator.Validate(kind, input);

        Assert.Equal((canonical, error), (result.Value?.CanonicalText, result.Error));
    }

    [Fact]
    public void SettingsPresentation()
    {
        DormevanU24Status status = Status(DormevanU24LoggingState.Logging);

        // The expected texts follow the declaration order of DeviceSettingKind, so reordering that
        // enum breaks this assertion.
        Assert.Equal(
            ["LANSARA", "1.00000", "-0.50000", "mV", "8", "XSLOW", "60", "100", "ON", "30", "0", "VERIFY"],
            Enum.GetValues<DeviceSettingKind>().Select(kind => DeviceSettingsPresentation.CurrentValue(status, kind)));
        // While logging, update rate and checksum mode can still be applied, but the unit cannot.
        Assert.True(DeviceSettingsPresentation.CanApply(UpdateRate, isLogging: true));
        Assert.True(DeviceSettingsPresentation.CanApply(ChecksumMode, isLogging: true));
        Assert.False(DeviceSettingsPresentation.CanApply(Unit, isLogging: true));
        // 1.5 applies; 1.0 normalises to the current 1.00000 and x is invalid, so neither does;
        // flipping either boolean from false, true also blocks it.
        Assert.True(DeviceSettingsPresentation.CanApplyChange(ScaleFactor, "1.00000", "1.5", false, true));
        Assert.False(DeviceSettingsPresentation.CanApplyChange(ScaleFactor, "1.00000", "1.0", false, true));
        Assert.False(DeviceSettingsPresentation.CanApplyChange(ScaleFactor, "1.00000", "x", false, true));
        Assert.False(DeviceSettingsPresentation.CanApplyChange(ScaleFactor, "1.00000", "1.5", true, true));
        Assert.False(DeviceSettingsPresentation.CanApplyChange(ScaleFactor, "1.00000", "1.5", false, false));
    }

    [Fact]
    public void MainFormPresentationFollowsTheConnectionAndTheLog()
    {
        var measurement = new DormevanU24Measurement("1.500", 1.5m, "mV", Over, Valid);
        var state = new AppState { LatestMeasurement = measurement, LatestStatus = Status(DormevanU24LoggingState.DataAvailable) };

        // Disconnected, the view shows none of the stored measurement or status. Connected with
        // data available, it shows the reading and allows download. Logging with an invalid
        // reading, it shows ---- and disables download.
        MainFormViewState disconnected = MainFormPresentation.Create(state, hasSelectedPort: true, loggingDisplayOverride: false);
        state.Connection = ConnectionState.Connected;
        MainFormViewState idle = MainFormPresentation.Create(state, true, false);
        state.LatestStatus = Status(DormevanU24LoggingState.Logging);
        state.LatestMeasurement = measurement with { DataValidity = Invalid };
        MainFormViewState logging = MainFormPresentation.Create(state, true, false);

        Assert.Equal(("", "", null, true, false), (disconnected.MeasurementText, disconnected.DeviceNameText,
            disconnected.MeasurementStatus, disconnected.ConnectEnabled, disconnected.DisconnectEnabled));
        Assert.Equal(("1.500", "mV", false, true, true), (idle.MeasurementText, idle.UnitText, idle.IsLogging,
            idle.LogDownloadEnabled, idle.DisconnectEnabled));
        Assert.Equal(("----", true, false), (logging.MeasurementText, logging.IsLogging, logging.LogDownloadEnabled));
        // No separator goes before the first line; later lines are joined with
        // Environment.NewLine.
        Assert.Equal("a" + Environment.NewLine + "b", MainFormPresentation.AppendRawLine(MainFormPresentation.AppendRawLine("", "a"), "b"));
        Assert.Equal([false, true, true, false],
            new DormevanU24MeasurementStatus?[] { Ok, Under, Over, null }.Select(MainFormPresentation.IsMeasurementStatusVisible));
    }

    [Fact]
    public async Task LogCsvWriterWritesBomCrlfQuotedFieldsAndMetadata()
    {
        var metadata = new DormevanU24LogMetadata("LANSARA", 10, "1.00000", 1m, "0.00000", 0m, 4, true, 5, 0);
        var data = new DormevanU24LogData(metadata, [new(1, "1.500", 1.5m, "m,\"V\"", Under, Invalid)]);
        using var full = new MemoryStream();
        using var empty = new MemoryStream();

        await LogCsvWriter.WriteAsync(full, data);
        await LogCsvWriter.WriteAsync(empty, new DormevanU24LogData(null, []));

        // The export starts with the UTF-8 byte order mark, which the later comparisons slice off
        // as three bytes.
        Assert.Equal(Encoding.UTF8.Preamble.ToArray(), full.ToArray()[..3]);
        // Rows end in CRLF, the interval and power rows carry min and s, and a unit with a comma
        // and quotes is quoted with its quotes doubled.
        Assert.Equal(
            "RecordType,Item,Value,Unit,Status,DataValidity\r\nMETA,Total,1,,,\r\nMETA,DeviceName,LANSARA,,,\r\n" +
            "META,LogInterval,10,min,,\r\nMETA,ScaleFactor,1.00000,,,\r\nMETA,ScaleOffset,0.00000,,,\r\n" +
            "META,AvgSamples,4,,,\r\nMETA,LogPwrCtrl,1,,,\r\nMETA,PrePwrSec,5,s,,\r\nMETA,PostPwrSec,0,s,,\r\n" +
            "DATA,1,1.500,\"m,\"\"V\"\"\",UNDER,INVALID\r\n",
            Encoding.UTF8.GetString(full.ToArray()[3..]));
        // Null metadata writes only the header and a Total of 0.
        Assert.Equal("RecordType,Item,Value,Unit,Status,DataValidity\r\nMETA,Total,0,,,\r\n",
            Encoding.UTF8.GetString(empty.ToArray()[3..]));
        // The / and : in the name become _, followed by the timestamp as date digits and time
        // digits.
        Assert.Equal("LANSARA_a_b_c_20261211_070905.csv",
            LogCsvWriter.CreateDefaultFileName("a/b:c", new DateTime(2026, 12, 11, 7, 9, 5)));
    }
}

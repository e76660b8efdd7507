/*
 * Runs one session with the device on the serial port given as the only argument. It connects,
 * prints every setting from the status returned by the connection, and shows one reading through
 * the main form's presentation code. It then downloads the log to a CSV file and disconnects.
 */
using LansaRa.Protocol.Device;
using LansaRa.Utility.Models;
using LansaRa.Utility.Presentation;
using LansaRa.Utility.Services;

namespace LansaRa.Example;

/// <summary>Connects to a LANSARA device, shows its settings and a measurement, and saves its log as CSV.</summary>
internal static class Program
{
    private static async Task<int> Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: LansaRa.Example <serial port>");
            // Exit code 2 marks wrong usage, and success returns 0.
            return 2;
        }

        await using var device = new DormevanU24Device(args[0]);
        var status = await device.ConnectAsync();
        foreach (var kind in Enum.GetValues<DeviceSettingKind>())
        {
            Console.WriteLine($"{kind}: {DeviceSettingsPresentation.CurrentValue(status, kind)}");
        }

        // A hand-built state, set up as connected and idle, lets the form presentation format the
        // reading with no form shown.
        var state = new AppState
        {
            Connection = ConnectionState.Connected,
            CommunicationMode = CommunicationMode.Normal,
            ForegroundOperation = ForegroundOperation.Idle,
            LatestStatus = status,
            LatestMeasurement = await device.ReadAsync(),
        };
        var view = MainFormPresentation.Create(state, hasSelectedPort: true, loggingDisplayOverride: false);
        Console.WriteLine($"Measurement: {view.MeasurementText} {view.UnitText}");

        var log = await device.DownloadLogAsync();
        // The file name comes from the device name reported at connect and the local clock.
        var fileName = LogCsvWriter.CreateDefaultFileName(status.DeviceName, DateTime.Now);
        await using (var file = File.Create(fileName))
        {
            await LogCsvWriter.WriteAsync(file, log);
        }

        Console.WriteLine($"Saved {fileName} ({log.Records.Count} records)");
        await device.DisconnectAsync();
        return 0;
    }
}

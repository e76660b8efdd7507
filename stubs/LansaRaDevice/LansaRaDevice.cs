// A plain stand-in for the LANSARA device, not the device: there is no hardware here.
// It reads commands on standard input and writes its answers to standard output, so that
// socat can present it as a serial port (see README.md). Values such as averaging and power
// timing are stored and reported, not simulated.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using LansaRa.Protocol.Protocol;

namespace LansaRa.Stubs;

internal static class LansaRaDevice
{
    // The ST fields between the unit and the logging state, in ParseStatus's order.
    private static readonly string[] StatusOrder = ["NM", "SF", "SO", "UN", "AV", "UR", "LI", "LC", "LP", "PR", "PO", "CS"];
    private static readonly Dictionary<string, string> Settings = new()
    {
        ["NM"] = "LANSARA", ["SF"] = "1.00000", ["SO"] = "0.00000", ["UN"] = "mV", ["AV"] = "1", ["UR"] = "2",
        ["LI"] = "1", ["LC"] = "0", ["LP"] = "0", ["PR"] = "1", ["PO"] = "0", ["CS"] = "0"
    };
    private static readonly object Sync = new();
    private static readonly List<string> Records = [];
    private static readonly DateTime Started = DateTime.UtcNow;
    private static readonly Stream Output = Console.OpenStandardOutput();
    private static int loggingState;
    private static bool sensorPower = true;
    private static string logMetadata = string.Empty;
    private static Timer? logTimer;

    private static async Task<int> Main(string[] args)
    {
        if (args is ["--checksum", var mode] && Integer(mode, 0, 2) is { } checksumMode)
        {
            Settings["CS"] = checksumMode;
        }
        else if (args.Length > 0)
        {
            Console.Error.WriteLine("usage: LansaRaDevice [--checksum 0|1|2]");
            return 2;
        }

        using Stream input = Console.OpenStandardInput();
        var line = new StringBuilder();
        var buffer = new byte[256];
        int read;
        while ((read = await input.ReadAsync(buffer)) > 0)
        {
            for (int index = 0; index < read; index++)
            {
                if (buffer[index] == 0)
                {
                    line.Clear();
                }
                else if (buffer[index] == '\r')
                {
                    await HandleAsync(line.ToString());
                    line.Clear();
                }
                else
                {
                    line.Append((char)buffer[index]);
                }
            }
        }

        return 0;
    }

    private static async Task HandleAsync(string line)
    {
        int mode;
        int delay = 0;
        IReadOnlyList<string> answers;
        lock (Sync)
        {
            mode = int.Parse(Settings["CS"], CultureInfo.InvariantCulture);
            string payload = line;
            if (mode > 0 && !DormevanU24Checksum.TrySplit(line, out payload, out _))
            {
                answers = ["UNDEF ERROR"];
            }
            else if (mode == 2 && !DormevanU24Checksum.TryVerify(line, out _))
            {
                answers = ["ERROR"];
            }
            else
            {
                answers = Execute(payload.Split(' ', StringSplitOptions.RemoveEmptyEntries), out delay);
            }
        }

        // A CS answer still goes out in the mode that was active when the command came in.
        for (int index = 0; index < answers.Count; index++)
        {
            if (index > 0)
            {
                await Task.Delay(delay);
            }

            string answer = mode > 0 ? DormevanU24Checksum.Append(answers[index]) : answers[index];
            await Output.WriteAsync(Encoding.ASCII.GetBytes(answer + "\r"));
            await Output.FlushAsync();
        }
    }

    private static IReadOnlyList<string> Execute(string[] fields, out int delay)
    {
        delay = 0;
        string command = fields.Length > 0 ? fields[0] : string.Empty;
        switch (command, fields.Length)
        {
            case ("ST", 1):
                return ["ST " + string.Join(' ', StatusOrder.Select(key => Settings[key])) + $" {loggingState} {(sensorPower ? 1 : 0)}"];
            case ("RD", 1):
                return ["RD " + Reading()];
            case ("PW", 2):
                if (Integer(fields[1], 0, 1) is not { } power)
                {
                    return ["PW INVALID"];
                }

                sensorPower = power == "1";
                return ["PW OK"];
            case ("LS", 1):
                StartLogging();
                return ["LS OK"];
            case ("LE", 1):
                StopLogging();
                return ["LE OK"];
            case ("RS", 1):
                return ["RS OK"];
            case ("LD", 2):
                if (loggingState == 1)
                {
                    return ["LD BUSY"];
                }

                if (Integer(fields[1], 0, 1000) is not { } milliseconds)
                {
                    return ["LD INVALID"];
                }

                delay = int.Parse(milliseconds, CultureInfo.InvariantCulture);
                return Records.Count == 0
                    ? ["LD 0"]
                    : ["LD " + Records.Count, logMetadata, .. Records.Select((record, index) => $"LD {index + 1} {record}"), "LD END"];
            case (_, 2) when Settings.ContainsKey(command):
                if (loggingState == 1 && command is not ("UR" or "CS"))
                {
                    return [command + " BUSY"];
                }

                if (Normalize(command, fields[1]) is not { } value)
                {
                    return [command + " INVALID"];
                }

                Settings[command] = value;
                return [command + " OK"];
            default:
                return ["UNDEF ERROR"];
        }
    }

    /// <summary>Returns the stored text of a setting value, or null where the builder would not send it.</summary>
    private static string? Normalize(string command, string value) => command switch
    {
        "NM" => Token(value, 10),
        "UN" => Token(value, 6),
        "SF" or "SO" => Scale(value),
        "AV" => Integer(value, 1, 200),
        "UR" => Integer(value, 0, 3),
        "LI" => Integer(value, 1, 1800),
        "LC" => Integer(value, 0, 200),
        "LP" => Integer(value, 0, 1),
        "PR" => Integer(value, 1, 60),
        "PO" => Integer(value, 0, 60),
        "CS" => Integer(value, 0, 2),
        _ => null
    };

    private static string? Token(string value, int maximumLength) =>
        value.Length <= maximumLength && value.All(character => character is >= '!' and <= '~') ? value : null;

    private static string? Integer(string value, int minimum, int maximum) =>
        int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out int number) && number >= minimum && number <= maximum
            ? number.ToString(CultureInfo.InvariantCulture)
            : null;

    // The six-digit normalized form: "1.00000", "-12.3456", "99999.0".
    private static string? Scale(string value) =>
        Regex.IsMatch(value, @"^-?(0|[1-9][0-9]{0,4})\.[0-9]+$") && value.Count(char.IsAsciiDigit) == 6 && value != "-0.00000"
            ? value
            : null;

    /// <summary>A simulated raw reading, scaled: "value unit status validity".</summary>
    private static string Reading()
    {
        double raw = 50 + 60 * Math.Sin((DateTime.UtcNow - Started).TotalSeconds * Math.PI / 30);
        decimal value = (decimal)raw * Decimal(Settings["SF"]) + Decimal(Settings["SO"]);
        string status = raw < 0 ? "UNDER" : raw > 100 ? "OVER" : "OK";
        return $"{value.ToString("0.000", CultureInfo.InvariantCulture)} {Settings["UN"]} {status} {(sensorPower ? "VALID" : "INVALID")}";
    }

    private static decimal Decimal(string text) => decimal.Parse(text, NumberStyles.Number, CultureInfo.InvariantCulture);

    private static void StartLogging()
    {
        Records.Clear();
        loggingState = 1;
        logMetadata = "LD 0 " + string.Join(' ', new[] { "NM", "LI", "SF", "SO", "AV", "LP", "PR", "PO" }.Select(key => Settings[key]));
        int interval = int.Parse(Settings["LI"], CultureInfo.InvariantCulture) * 1000;
        logTimer?.Dispose();
        logTimer = new Timer(_ => AddRecord(), null, interval, interval);
    }

    private static void AddRecord()
    {
        lock (Sync)
        {
            if (loggingState != 1)
            {
                return;
            }

            Records.Add(Reading());
            int stopCount = int.Parse(Settings["LC"], CultureInfo.InvariantCulture);
            if (Records.Count >= (stopCount > 0 ? stopCount : 200))
            {
                StopLogging();
            }
        }
    }

    private static void StopLogging()
    {
        logTimer?.Dispose();
        logTimer = null;
        loggingState = Records.Count > 0 ? 2 : 0;
    }
}

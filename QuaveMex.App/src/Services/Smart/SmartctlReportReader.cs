/*
 * Drives are queried one after another once the scan lists them, each with its own timeout, and
 * all share one cancellation token. A scan timeout or a drive answer that does not parse as JSON
 * sets the partial flag, and that drive is left out of Disks. FromSmartctlJson maps one parsed
 * answer, reusing a single health evaluation for the score, the diagnosis and the availability
 * flags.
 */
using System.Text.Json;

namespace QuaveMex.App.Services.Smart;

/// <summary>
/// Builds the PC health report's SMART data: <c>smartctl --scan-open -j</c>, then
/// <c>smartctl -j -a</c> per drive, each answer turned into a <see cref="SmartDiskUiInfo"/>.
/// A missing tool, a failed scan and unreadable answers give a report marked so, never an exception.
/// </summary>
public static class SmartctlReportReader
{
    public static async Task<SmartctlReport> ReadAsync(AppPaths paths, CancellationToken cancellationToken)
    {
        var exe = SmartctlRuntime.FindExecutable(paths);
        // Without the tool, the report has no disks, no ExecutablePath and no partial flag.
        if (string.IsNullOrWhiteSpace(exe))
            return new SmartctlReport { IsMissingExecutable = true };

        var scan = await SmartctlDriveReader.RunAsync(exe, "--scan-open -j", TimeSpan.FromSeconds(8), cancellationToken);
        var disks = new List<SmartDiskUiInfo>();
        // The partial flag starts from the scan's timeout; later, a drive sets it only when its
        // output fails to parse.
        var partial = scan.TimedOut;
        foreach (var device in SmartctlRuntime.ParseScanDevices(scan.StdOut))
        {
            // Queries are sequential, so each listed drive can add up to 5 seconds to the total
            // time.
            var answer = await SmartctlDriveReader.RunAsync(exe, $"-j -a {device}", TimeSpan.FromSeconds(5), cancellationToken);
            try
            {
                // The document is disposed right after mapping, so any JsonElement kept beyond
                // FromSmartctlJson would no longer be usable.
                using var document = JsonDocument.Parse(answer.StdOut);
                disks.Add(FromSmartctlJson(device, document.RootElement));
            }
            catch (JsonException)
            {
                // The drive is dropped from Disks rather than added with empty data.
                partial = true;
            }
        }

        return new SmartctlReport { Disks = disks, ExecutablePath = exe, HasPartialAvailability = partial };
    }

    public static SmartDiskUiInfo FromSmartctlJson(string device, JsonElement root)
    {
        // Health is evaluated once, and the diagnosis, kind and availability flags below all reuse
        // it.
        var health = SmartHealthScoreEngine.Evaluate(root);
        var (warning, critical) = SmartTemperatureAssessor.ReadDriveThresholds(root);
        var temperature = Number(root, "temperature", "current");
        var hours = Number(root, "power_on_time", "hours");
        var written = SmartWrittenDataReader.Read(root);
        var capacity = Number(root, "user_capacity", "bytes");
        // A temperature of 0 or missing leaves the text empty, and a fraction is rounded, so 35.6
        // shows as "36 °C". SMART counts as available when it is not marked unavailable and either
        // gave scorable data or a self-assessment.
        return new SmartDiskUiInfo
        {
            Device = device,
            Model = Text(root, "model_name"),
            ModelFamily = Text(root, "model_family"),
            Serial = Text(root, "serial_number"),
            Temperature = temperature > 0 ? $"{temperature:0} °C" : string.Empty,
            TemperatureWarningCelsius = warning,
            TemperatureCriticalCelsius = critical,
            DriveKind = health.DriveKind,
            SmartHealth = health,
            Diagnosis = DriveDiagnosisFactory.FromSmartctlJson(root, health),
            IsSmartAvailable = !health.SmartUnavailable && (health.HasScorableData || health.SmartPassed is not null),
            IsFailing = health.SmartPassed == false,
            WrittenText = written > 0 ? "Записано: " + DriveDisplayFormatter.FormatDecimal(written.Value) : string.Empty,
            PowerOnHoursText = hours is { } h ? "Наработка: " + DriveDisplayFormatter.FormatPowerOn(h) : string.Empty,
            CapacityBytesValue = capacity > 0 ? capacity : null,
            WrittenBytesValue = written,
            PowerOnHoursValue = hours,
            AttributeRows = SmartAttributeTableBuilder.Build(root)
        };
    }

    /// <summary>
    /// Returns the trimmed string, or empty when the property is missing or not a JSON string.
    /// </summary>
    private static string Text(JsonElement root, string name)
        => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()!.Trim() : string.Empty;

    /// <summary>
    /// Returns null unless the section is an object whose property is a JSON number readable as a
    /// double.
    /// </summary>
    private static double? Number(JsonElement root, string section, string name)
        => root.TryGetProperty(section, out var part) && part.ValueKind == JsonValueKind.Object &&
           part.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var number)
            ? number
            : null;
}

/*
 * Checks drive diagnosis end to end: smartctl JSON answers for a worn NVMe drive and a failing HDD
 * become verdicts, issue lists and drive cards, and the same diagnoses are then read through a
 * snapshot. Card builds a card the same way from one answer, so the status, ring and metric
 * assertions depend on the health evaluation, temperature assessment and attribute table working
 * together. The other tests cover the reader with no tool or a cut-off answer, a virtual disk,
 * temperature limits and fallbacks, and a USB bridge without SMART.
 */
using System.Text.Json;
using QuaveMex.App.Services;
using QuaveMex.App.Services.Smart;

namespace QuaveMex.Tests;

/// <summary>Drive diagnosis from smartctl JSON answers to verdicts and drive cards.</summary>
public sealed class SmartTests
{
    /// <summary>
    /// An NVMe answer with percentage_used 62, a composite temperature limit of 85 and 30000000
    /// data units written. The tests below derive 38 % resource left and the written total from
    /// these values.
    /// </summary>
    private const string NvmeJson = """
        {"device":{"name":"/dev/nvme0","type":"nvme","protocol":"NVMe"},"model_name":"Samsung SSD 970 EVO Plus 1TB",
         "serial_number":"S4EWNX0R123456","smart_support":{"available":true,"enabled":true},"smart_status":{"passed":true},
         "nvme_smart_health_information_log":{"critical_warning":0,"temperature":41,"available_spare":100,
           "available_spare_threshold":10,"percentage_used":62,"data_units_written":30000000,"power_on_hours":9000,
           "media_errors":0,"num_err_log_entries":12},
         "nvme_composite_temperature_threshold":{"warning":85,"critical":85},
         "temperature":{"current":41},"power_on_time":{"hours":9000}}
        """;

    /// <summary>
    /// An HDD answer whose raw counts are the basis of the verdicts below: 24 reallocated sectors
    /// (id 5) and 8 pending sectors (id 197). The other attributes are zero or within their
    /// thresholds.
    /// </summary>
    internal const string HddJson = """
        {"device":{"name":"/dev/sda","type":"sat","protocol":"ATA"},"model_name":"ST2000DM008-2FR102","serial_number":"ZFL0ABCD",
         "rotation_rate":7200,"smart_support":{"available":true,"enabled":true},"smart_status":{"passed":true},
         "ata_smart_attributes":{"table":[
           {"id":5,"name":"Reallocated_Sector_Ct","value":100,"worst":100,"thresh":10,"raw":{"value":24,"string":"24"}},
           {"id":9,"name":"Power_On_Hours","value":76,"worst":76,"thresh":0,"raw":{"value":21000,"string":"21000"}},
           {"id":10,"name":"Spin_Retry_Count","value":100,"worst":100,"thresh":97,"raw":{"value":0,"string":"0"}},
           {"id":197,"name":"Current_Pending_Sector","value":100,"worst":100,"thresh":0,"raw":{"value":8,"string":"8"}},
           {"id":198,"name":"Offline_Uncorrectable","value":100,"worst":100,"thresh":0,"raw":{"value":0,"string":"0"}},
           {"id":199,"name":"UDMA_CRC_Error_Count","value":200,"worst":200,"thresh":0,"raw":{"value":0,"string":"0"}}]},
         "temperature":{"current":38},"power_on_time":{"hours":21000}}
        """;

    private static JsonElement Root(string json) => JsonDocument.Parse(json).RootElement;

    /// <summary>The card as the PC-state window builds it from one smartctl answer.</summary>
    private static PhysicalDriveCardModel Card(JsonElement root, string temperatureText = "")
    {
        // Health is evaluated first because its DriveKind is needed both for the temperature
        // assessment and for the card's Kind.
        var health = SmartHealthScoreEngine.Evaluate(root);
        return PhysicalDriveCardModelBuilder.Build(new PhysicalDriveCardInput
        {
            Name = root.GetProperty("model_name").GetString()!,
            Kind = health.DriveKind,
            Health = health,
            Temperature = SmartTemperatureAssessor.Assess(root, health.DriveKind),
            TemperatureText = temperatureText,
            WrittenBytes = SmartWrittenDataReader.Read(root),
            PowerOnHours = root.GetProperty("power_on_time").GetProperty("hours").GetDouble(),
            Attributes = SmartAttributeTableBuilder.Build(root),
            SystemLabel = string.Empty,
        });
    }

    [Fact]
    public void WornNvmeAndFailingHddGiveVerdictsAndCards()
    {
        // The null-forgiving mark relies on these full answers always giving a diagnosis.
        var nvme = DriveDiagnosisFactory.FromSmartctlJson(Root(NvmeJson))!;
        var hdd = DriveDiagnosisFactory.FromSmartctlJson(Root(HddJson))!;

        // 62 % used leaves 38 %, below the considerable-wear line: a notice, not a fault.
        Assert.Equal((DriveKind.NvmeSsd, DriveVerdict.Notice, (int?)38), (nvme.Kind, nvme.Verdict, nvme.ResourcePercent));
        Assert.Equal("Значительный износ: осталось 38 % ресурса", Assert.Single(nvme.Issues).Title);
        var nvmeCard = Card(Root(NvmeJson), "41 °C");
        // The ring shows the remaining resource, 100 − 62 = 38, and the status follows the Notice
        // verdict.
        Assert.Equal(("Есть замечания", (int?)38, "Ресурс"), (nvmeCard.StatusText, nvmeCard.RingPercent, nvmeCard.RingCaption));
        // Metrics[0] is the temperature; its hint quotes the drive's own limit of 85 from
        // nvme_composite_temperature_threshold.
        Assert.Equal(("41 °C", "Норма · предел 85 °C"), (nvmeCard.Metrics[0].Value, nvmeCard.Metrics[0].Hint));
        // An NVMe data unit is 1000 sectors of 512 bytes, so 30000000 units are 30000000 × 512000
        // = 15 360 000 000 000 bytes, formatted by the same helper the card uses.
        Assert.Equal(DriveDisplayFormatter.FormatDecimal(30000000 * 512000d), nvmeCard.Metrics.Single(m => m.Label == "Записано").Value);
        Assert.Contains(nvmeCard.Indicators, r => r.Label == "Источник определения ресурса" && r.Value == "NVMe: поле percentage_used");

        Assert.Equal((DriveKind.Hdd, DriveVerdict.Problem, DriveLevel.Warning), (hdd.Kind, hdd.Verdict, hdd.VerdictLevel));
        // Sorting the titles makes the check independent of the order in which issues are
        // reported; both sector counts give their own issue.
        Assert.Equal(new[] { "Нестабильные сектора: 8", "Переназначенные сектора: 24" }, hdd.Issues.Select(i => i.Title).Order());
        var hddCard = Card(Root(HddJson), "38 °C");
        // For the HDD the ring caption is the state rather than the resource, and the problem
        // drive gets priority rank 1.
        Assert.Equal(("Есть проблемы", "Состояние", 1), (hddCard.StatusText, hddCard.RingCaption, hddCard.PriorityRank));
        var sectors = hddCard.Metrics.Single(m => m.Label == "Состояние секторов");
        // The sector metric combines both raw counts into one hint: 8 pending and 24 reallocated.
        Assert.Equal(("Есть проблемы", "нестабильных: 8, переназначенных: 24"), (sectors.Value, sectors.Hint));
        Assert.Equal(hdd.Verdict, hddCard.Diagnosis.Verdict);

        // The quick diagnostics read the same diagnoses through the snapshot.
        var snapshot = new SmartctlDriveSnapshot([nvme, hdd], false, false);
        // The summary takes the worst verdict of the two drives, the HDD's Problem over the NVMe
        // Notice.
        Assert.Equal((DriveVerdict.Problem, SmartLineKind.Problems), (snapshot.Summary.Verdict, snapshot.SmartLine));
    }

    [Fact]
    public async Task ReaderGivesPartialSnapshotWithoutSmartctlDrivesOrReadableAnswer()
    {
        var dir = Path.Combine(AppContext.BaseDirectory, "Runtime", "Tools", "smartctl");
        // Nothing has been written into the tool folder yet, so the reader reports a missing
        // executable and a partial snapshot with no drives.
        var missing = await SmartctlDriveReader.ReadAsync(new AppPaths());
        Assert.True(missing.IsMissingExecutable && missing.HasPartialAvailability);
        Assert.Empty(missing.Drives);
        Assert.Equal((DriveVerdict.NoData, SmartLineKind.Unavailable), (missing.Summary.Verdict, missing.SmartLine));

        // A stand-in for the bundled smartctl: its scan prints the given JSON, and every drive's
        // answer is cut off.
        Directory.CreateDirectory(dir);
        // The file keeps the .exe name the reader looks for but holds a shell script, which is why
        // the test needs a Unix host.
        var exe = Path.Combine(dir, "smartctl.exe");
        Task<SmartctlDriveSnapshot> Read(string scan)
        {
            // For --scan-open the script echoes the scan JSON inside single quotes, so the scan
            // text must not contain one. Any other call prints a cut-off fragment; the doubled
            // braces are literal braces in the interpolated string.
            File.WriteAllText(exe, $"#!/bin/sh\nif [ \"$1\" = \"--scan-open\" ]; then echo '{scan}'; else echo '{{\"device\":{{\"name\":'; fi\n");
            // Without the execute bit the script could not be started as a process.
            File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            return SmartctlDriveReader.ReadAsync(new AppPaths());
        }

        // The finally block removes the folder, so the missing-executable case still holds for
        // later runs.
        try
        {
            // The scan form smartctl prints when it finds no drives: no devices, not one per line.
            var none = await Read("""{"json_format_version":[1,0],"smartctl":{"exit_status":0}}""");
            // A scan without a devices array gives zero drives, yet the snapshot is still marked
            // partial even though the tool was found.
            Assert.Equal((false, true, 0), (none.IsMissingExecutable, none.HasPartialAvailability, none.Drives.Count));

            var partial = await Read("""{"devices":[{"name":"/dev/sda"}]}""");
            Assert.False(partial.IsMissingExecutable);
            Assert.True(partial.HasPartialAvailability);
            var drive = Assert.Single(partial.Drives);
            // A drive whose answer cannot be parsed stays in the list with NoData and an info note
            // rather than being dropped.
            Assert.Equal((DriveVerdict.NoData, "Не удалось обработать SMART-данные этого накопителя."), (drive.Verdict, drive.InfoNote));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void VirtualDiskIsNotJudgedOnItsEmulatedSmartOrTemperature()
    {
        // Only the model name changes; the virtual model name alone is enough for the engine to
        // treat the disk as virtual.
        var root = Root(HddJson.Replace("ST2000DM008-2FR102", "QEMU HARDDISK"));
        var health = SmartHealthScoreEngine.Evaluate(root);
        Assert.True(health.IsVirtualDisk);
        // A virtual disk gives no scorable data, so its 24 reallocated and 8 pending sectors are
        // ignored.
        Assert.False(health.HasScorableData);

        var card = Card(root, "38 °C");
        Assert.Equal((DriveVerdict.NoData, DriveLevel.NoData), (card.Diagnosis.Verdict, card.Diagnosis.TemperatureLevel));
        Assert.Equal(SmartHealthScoreEngine.VirtualDiskMessage, card.InfoNote);
        // Every metric shows no data, including the temperature, even though the text "38 °C" is
        // passed in.
        Assert.All(card.Metrics, m => Assert.Equal("Нет данных", m.Value));
    }

    [Fact]
    public void TemperatureLevelsFollowDriveLimitsOrFallbacks()
    {
        // Lowering percentage_used to 3 removes the wear notice, so any issue in this test comes
        // from the temperature alone.
        var healthy = SmartHealthScoreEngine.Evaluate(Root(NvmeJson.Replace("\"percentage_used\":62", "\"percentage_used\":3")));

        // The drive's own limits: warning 70, critical 85; 75 °C is high.
        var high = DriveDiagnosisBuilder.Evaluate(healthy, SmartTemperatureAssessor.Assess(75, 70, 85, DriveKind.NvmeSsd));
        // A reading of 75 lies at or above the warning limit of 70 and below the critical limit of
        // 85, so it gives a warning level and a Notice verdict.
        Assert.Equal((DriveVerdict.Notice, DriveLevel.Warning), (high.Verdict, high.VerdictLevel));
        Assert.Equal("Повышенная температура: 75 °C", Assert.Single(high.Issues).Title);

        // No limits reported: an HDD is critical from 60 °C, which makes the drive a problem.
        var hot = DriveDiagnosisBuilder.Evaluate(healthy, SmartTemperatureAssessor.Assess(61, null, null, DriveKind.Hdd));
        // Without reported limits the HDD fallback applies, and 61 at or above 60 is Serious,
        // which raises the verdict to Problem.
        Assert.Equal((DriveVerdict.Problem, DriveLevel.Serious), (hot.Verdict, hot.TemperatureLevel));

        // An assessment without a reading shows no data, whatever text came with it.
        var card = PhysicalDriveCardModelBuilder.Build(new PhysicalDriveCardInput
        {
            Health = healthy,
            Temperature = new SmartTemperatureAssessment(null, SmartTemperatureLevel.Unknown, SmartTemperatureSource.None, null, null, null),
            TemperatureText = "0 °C",
            SystemLabel = string.Empty,
        });
        // The temperature text is ignored when the reading is null, and an Unknown temperature
        // level leaves the healthy drive Ok.
        Assert.Equal(("Нет данных", DriveVerdict.Ok), (card.Metrics[0].Value, card.Diagnosis.Verdict));
    }

    [Fact]
    public void UsbBridgeWithoutSmartGetsCompactCardAndIsExcluded()
    {
        // The answer holds only a bridge error message and the device entry, with no SMART fields
        // at all.
        var root = Root("""
            {"smartctl":{"messages":[{"string":"/dev/sdb: Unknown USB bridge [0x152d:0x0578 (0x209)]","severity":"error"}],"exit_status":1},
             "device":{"name":"/dev/sdb","type":"scsi"}}
            """);
        var health = SmartHealthScoreEngine.Evaluate(root);
        var diagnosis = DriveDiagnosisFactory.FromSmartctlJson(root, health)!;
        Assert.True(health.SmartUnavailable);
        Assert.Equal(("SMART недоступен", "SMART недоступен через USB-контроллер или переходник."), (diagnosis.VerdictText, diagnosis.InfoNote));

        var display = DiskSmartUiDisplayHelper.BuildDisplay("USB", new DiskSmartDisplayInput { SmartHealth = health });
        // A USB drive without SMART shows no resource text.
        Assert.Equal((DriveKind.UsbExternal, ""), (display.ResolvedKind, display.ResourceText));
        Assert.Equal(DiskSmartUiDisplayHelper.BuildCompactUsbRecommendation(), Assert.Single(display.DetailLines));
        // The compact card is chosen even when the kind is Unknown, as long as the disk is a USB
        // physical disk with SMART unavailable.
        Assert.True(DiskFriendlyNameHelper.IsCompactUsbCard(DriveKind.Unknown, health, isUsbPhysicalDisk: true));
        Assert.True(DiskUserHealthAnalysisHelper.ShouldExcludeFromUserAnalysis(new DiskUserHealthContext
        {
            WindowsModel = "JMicron Generic SCSI Disk Device", BusType = "USB", SmartHealth = health, SmartDevicePath = "/dev/sdb",
        }));
    }
}

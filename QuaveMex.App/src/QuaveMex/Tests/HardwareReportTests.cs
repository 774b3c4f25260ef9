/*
 * Writes PC health reports through HardwareDiagnosticsService from hand-built Windows, inventory,
 * sensor, SMART and service snapshots, reads each one back as text and deletes it. The text is
 * then read with local copies of the summary's rules: a count of critical lines and the lines of
 * the «Рекомендации» section. The remaining tests call HardwareHealthRules directly for free-space
 * and temperature thresholds, number parsing and the "нет данных" formatting. WriteReport feeds
 * every report test, and CriticalCount and Recommendations only read the text it returns, so
 * report wording must stay in step with the markers and the section header used here.
 */
using System.Text.Json;
using QuaveMex.App.Services;
using QuaveMex.App.Services.Hardware;
using QuaveMex.App.Services.Smart;

namespace QuaveMex.Tests;

/// <summary>
/// The PC health report that HardwareDiagnosticsService writes for the diagnostics flows, read the
/// way MainWindow.DiagnosticsSummary reads it, and the rules of the PC health window behind it.
/// </summary>
public sealed class HardwareReportTests
{
    /// <summary>
    /// One gibibyte in bytes as a double, matching the double-typed TotalBytes and FreeBytes; for
    /// example, 20 * Gib is what the report prints as "20 ГБ".
    /// </summary>
    private const double Gib = 1024d * 1024 * 1024;

    /// <summary>MainWindow.DiagnosticsSummary ExtractCriticalIssuesCount: every line holding one of these, unless the report says none
    /// or the line states that nothing was found.</summary>
    private static readonly string[] CriticalMarkers = ["критич", "smart-проблем", "не активирована", "не выполнена", "требует внимания", "риск"];

    /// <summary>
    /// "\r\n" is listed before "\n", so a CRLF pair is removed as one separator and no line keeps a
    /// stray '\r'. Empty entries are kept, and Recommendations then skips them through its length
    /// check.
    /// </summary>
    private static string[] Lines(string text) => text.Split(["\r\n", "\n"], StringSplitOptions.None);

    /// <summary>
    /// The "none found" sentence returns 0 before any line is read. Otherwise each line counts
    /// once, however many markers it holds, and markers match without case, so "Критично:" matches
    /// "критич". Lines that IsNegatedFinding reports as negated are left out.
    /// </summary>
    private static int CriticalCount(string text) => text.Contains("Критичных замечаний не найдено.")
        ? 0
        : Lines(text).Count(line => !QuickDiagnosticsRecommendationBuilder.IsNegatedFinding(line)
            && CriticalMarkers.Any(m => line.Contains(m, StringComparison.OrdinalIgnoreCase)));

    /// <summary>MainWindow.DiagnosticsSummary ExtractHardwareRecommendationLines: the lines of the «Рекомендации» section without their bullet.</summary>
    private static List<string> Recommendations(string text)
    {
        // inSection is recomputed at every "====" header line, so only the lines between a header
        // containing "Рекомендации" and the next header are collected; the header itself is never
        // added.
        var inSection = false;
        var result = new List<string>();
        foreach (var line in Lines(text).Select(x => x.Trim()))
        {
            // Lines are trimmed first, so indented headers still count. Blank lines and the
            // "nothing found" line are skipped, and leading '•' or '-' are stripped before a
            // second trim, so "• RAM ..." becomes "RAM ...".
            if (line.StartsWith("====", StringComparison.Ordinal))
                inSection = line.Contains("Рекомендации");
            else if (inSection && line.Length > 0 && !line.Contains("Критичных замечаний не найдено"))
                result.Add(line.TrimStart('•', '-').Trim());
        }

        return result;
    }

    /// <summary>
    /// The params services become the report's service list. The report goes to disk through a
    /// fresh AppPaths and LiveSensorsService, and the finally block deletes the file even when
    /// reading it throws, so no report is left behind.
    /// </summary>
    private static async Task<string> WriteReport(WindowsStatusSnapshot windows, InventorySnapshot inventory, SensorSnapshot snapshot, SmartctlReport smart, params ServiceCheckInfo[] services)
    {
        var paths = new AppPaths();
        var path = await new HardwareDiagnosticsService(paths, new LiveSensorsService(paths))
            .WriteReportAsync("hardware", windows, inventory, services, snapshot, smart, CancellationToken.None);
        try
        {
            return ReportTextEncoding.ReadText(path);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public async Task PcHealthReportGivesTheSummaryItsWindowsLineCriticalCountAndRecommendations()
    {
        // Activation false yields both a critical line and the first recommendation. Ubr 3007 is
        // joined to the build as 22631.3007 in the Windows line checked below.
        var windows = new WindowsStatusSnapshot { ProductName = "Microsoft Windows 11 Pro", DisplayVersion = "23H2", BuildNumber = "22631", Ubr = 3007, IsActivated = false };
        var inventory = new InventorySnapshot { CpuTopology = "8 / 16", GpuDriver = "31.0.15.5222" };
        // C: has 20 of 200 GiB free (10 %, "мало места"), and D: has 30 of 1000 GiB free (3 %,
        // critical). E: is marked USB or removable and is expected to be left out of the text
        // entirely.
        inventory.LogicalDisks.Add(new LogicalDiskSnapshot { Letter = "C:", TotalBytes = 200 * Gib, FreeBytes = 20 * Gib, PhysicalSourceKnown = true });
        inventory.LogicalDisks.Add(new LogicalDiskSnapshot { Letter = "D:", TotalBytes = 1000 * Gib, FreeBytes = 30 * Gib, PhysicalSourceKnown = true });
        inventory.LogicalDisks.Add(new LogicalDiskSnapshot { Letter = "E:", TotalBytes = 64 * Gib, FreeBytes = 1 * Gib, PhysicalSourceKnown = true, IsUsbOrRemovable = true });
        // Values as LiveSensorsService formats them (ru-RU numbers).
        var snapshot = new SensorSnapshot
        {
            CpuName = "AMD Ryzen 7 5800X",
            GpuName = "NVIDIA GeForce RTX 3070",
            CpuTemperature = SensorMetric.Available("96,5 °C", 96.5),
            CpuLoad = SensorMetric.Available("12%", 12),
            RamUsage = SensorMetric.Available("85%", 85),
            RamTotalGb = 31.75
        };
        // The disk parsed from SmartTests.HddJson as /dev/sda supplies the drive recommendation,
        // the HealthStatus line and the temperature line asserted at the end.
        var smart = new SmartctlReport { Disks = [SmartctlReportReader.FromSmartctlJson("/dev/sda", JsonDocument.Parse(SmartTests.HddJson).RootElement)], ExecutablePath = "smartctl.exe" };
        var wuauserv = new ServiceCheckInfo { Name = "Центр обновления Windows (wuauserv)", Exists = true, IsIssue = true, RemarkText = "Служба Центр обновления Windows (wuauserv) отключена." };

        // wuauserv is an issue with remark text, so it adds a critical line. The second service
        // exists without IsIssue and must add nothing, since the count below stays at four.
        var text = await WriteReport(windows, inventory, snapshot, smart, wuauserv, new ServiceCheckInfo { Name = "BITS", Exists = true });

        // The product name loses its "Microsoft " prefix in the report. The expected text ends in
        // Environment.NewLine, so the line ending is pinned as well.
        Assert.Contains("Windows: Windows 11 Pro, версия 23H2, build 22631.3007" + Environment.NewLine, text);
        // Not activated, the disabled service, the CPU at 96,5 °C and D: at 3 % free.
        Assert.Equal(4, CriticalCount(text));
        // Only the first six recommendations are fixed in order: activation, service, CPU
        // temperature, RAM, system disk C, then D. The drive's SMART lines may follow in any
        // position after them.
        var recommendations = Recommendations(text);
        Assert.Equal(
            [
                "Критично: Windows не активирована.",
                "Критично: Служба Центр обновления Windows (wuauserv) отключена.",
                "Критично: Температура CPU в простое высокая: 96,5 °C. Рекомендуется проверить охлаждение.",
                "RAM сейчас занята на 85%. Если это не связано с вашими задачами, проверьте браузер, монтажные программы и автозагрузку.",
                "На системном диске C осталось только 20 ГБ свободного места. Желательно освободить место заранее.",
                "Критично: На диске D: критично мало свободного места: 3%."
            ],
            recommendations.Take(6));
        // The failing HDD's issues follow, named as the drive cards name it.
        Assert.Contains(recommendations, x => x.StartsWith("Накопитель ST2000DM008-2FR102", StringComparison.Ordinal) && x.Contains("Нестабильные сектора: 8"));
        Assert.Contains("C: — свободно 20 ГБ из 200 ГБ (10%) — мало места", text);
        // E: is removable, so not even its letter may appear anywhere in the report.
        Assert.DoesNotContain("E:", text);
        Assert.Contains("  HealthStatus: Warning", text);
        Assert.Contains("  Температура: 38 °C", text);
    }

    [Fact]
    public async Task ADriveShortOfSpaceReachesTheDrivesRow()
    {
        // MainWindow.DiagnosticsSummary's storage row, read from the report text, and read when healthy drive data
        // replaces that reading.
        static bool FromText(string text) => new[] { "мало места", "критично", "риск" }.Any(x => text.Contains(x, StringComparison.OrdinalIgnoreCase));
        static bool WithDriveData(string text) => text.Contains("мало места", StringComparison.OrdinalIgnoreCase);
        // D: is a non-system disk of 100 GiB, so 12 and 5 GiB free are 12 % and 5 %, while 50 GiB
        // is 50 %. Both readings must agree with the expected flag, which means the report has to
        // print "мало места" itself, not only "критично".
        foreach (var (freeGib, shortOfSpace) in new[] { (12d, true), (5d, true), (50d, false) })
        {
            var inventory = new InventorySnapshot();
            inventory.LogicalDisks.Add(new LogicalDiskSnapshot { Letter = "D:", TotalBytes = 100 * Gib, FreeBytes = freeGib * Gib, PhysicalSourceKnown = true });

            // Empty Windows and sensor snapshots and a missing smartctl keep every other source
            // quiet, so the disk line is the one under test.
            var text = await WriteReport(new WindowsStatusSnapshot(), inventory, new SensorSnapshot(), new SmartctlReport { IsMissingExecutable = true });

            Assert.Equal((shortOfSpace, shortOfSpace), (FromText(text), WithDriveData(text)));
        }
    }

    [Fact]
    public async Task MissingDataIsShownAsUnavailableAndGivesNoRemarks()
    {
        // With every source empty and smartctl missing, each section prints "нет данных" or
        // "недоступен", and no critical line or recommendation is raised.
        var text = await WriteReport(new WindowsStatusSnapshot(), new InventorySnapshot(), new SensorSnapshot(), new SmartctlReport { IsMissingExecutable = true });

        Assert.Contains("Windows: нет данных, build нет данных", text);
        Assert.Contains("Активация: нет данных", text);
        Assert.Contains("Службы Windows: нет данных", text);
        Assert.Contains("Температура CPU: нет данных", text);
        Assert.Contains("RAM: нет данных", text);
        Assert.Contains("Разделы: нет данных", text);
        Assert.Contains("SMART: недоступен", text);
        Assert.Equal((0, 0), (CriticalCount(text), Recommendations(text).Count));
    }

    [Fact]
    public void FreeSpaceAndTemperatureThresholds()
    {
        // A disk built only from letter and sizes, with the remaining LogicalDiskSnapshot fields
        // left at their defaults.
        LogicalDiskSnapshot Disk(string letter, double totalGib, double freeGib) => new() { Letter = letter, TotalBytes = totalGib * Gib, FreeBytes = freeGib * Gib };
        // For D:, 7.9 % free is Critical, 14.9 % is Warning and 15 % is Normal. C: gets a Warning
        // at 24 of 100 GiB, yet C: with 150 of 1000 GiB is Normal. A zero total gives Unknown.
        Assert.Equal(
            [DiagnosticSeverity.Critical, DiagnosticSeverity.Warning, DiagnosticSeverity.Normal, DiagnosticSeverity.Warning, DiagnosticSeverity.Normal, DiagnosticSeverity.Unknown],
            new[] { Disk("D:", 100, 7.9), Disk("D:", 100, 14.9), Disk("D:", 100, 15), Disk("C:", 100, 24), Disk("C:", 1000, 150), Disk("D:", 0, 0) }
                .Select(x => HardwareHealthRules.GetFreeSpaceState(x).Severity));
        Assert.Equal("Свободное место: нет данных", HardwareHealthRules.GetFreeSpaceState(Disk("D:", 0, 0)).Label);

        // A CPU reading of 0 counts as no reading (Unknown). The boundaries belong to the higher
        // band, so 85 itself is a Warning; the GPU steps up at 80 and 90.
        Assert.Equal(
            [DiagnosticSeverity.Unknown, DiagnosticSeverity.Normal, DiagnosticSeverity.Warning, DiagnosticSeverity.Critical],
            new[] { 0d, 84.9, 85, 95 }.Select(HardwareHealthRules.CpuTemperatureSeverity));
        Assert.Equal(
            [DiagnosticSeverity.Normal, DiagnosticSeverity.Warning, DiagnosticSeverity.Critical],
            new[] { 79.9, 80, 90 }.Select(HardwareHealthRules.GpuTemperatureSeverity));
        Assert.Equal(
            ["нет данных", "в норме", "повышенная", "перегрев"],
            new[] { DiagnosticSeverity.Unknown, DiagnosticSeverity.Normal, DiagnosticSeverity.Warning, DiagnosticSeverity.Critical }.Select(HardwareHealthRules.ThermalLabelOf));
    }

    [Fact]
    public void SensorTextsParseAndMissingValuesReadAsUnavailable()
    {
        // ParseNumber reads the leading number with a comma decimal and ignores the unit. "1234 /
        // 8192 МБ" gives 1234, and text with no number gives 0.
        Assert.Equal(
            [67.5, 35, 4650, 45.3, 1234, 0],
            new[] { "67,5 °C", "35%", "4650 МГц", "45,3 Вт", "1234 / 8192 МБ", "нет данных" }.Select(HardwareHealthRules.ParseNumber));
        // The GHz value is scaled to MHz: 3,2 × 1000 = 3200.
        Assert.Equal(3200, HardwareHealthRules.ParseFrequencyMHz("3,2 ГГц"));
        // A rejected metric, a zero size or temperature, and text made only of replacement
        // characters all fall back to "нет данных".
        Assert.Equal(
            ["нет данных", "нет данных", "нет данных", "нет данных", "нет данных"],
            new[]
            {
                HardwareHealthRules.SafeMetric(SensorMetric.Rejected("выброс")),
                HardwareHealthRules.FormatGb(0),
                HardwareHealthRules.FormatTemperature(0),
                HardwareHealthRules.FormatBytes(0),
                HardwareHealthRules.NormalizeText("\uFFFD\uFFFD")
            });
        // FormatBytes uses binary units with one decimal: 1.5 × 1024 GiB shows as "1,5 ТБ", and
        // 512e9 / 1024³ ≈ 476.84 shows as "476,8 ГБ". A bare "35" gains " °C".
        Assert.Equal(("1,5 ТБ", "476,8 ГБ", "35 °C"), (HardwareHealthRules.FormatBytes(1.5 * 1024 * Gib), HardwareHealthRules.FormatBytes(512e9), HardwareHealthRules.NormalizeTemperatureText("35")));
    }
}

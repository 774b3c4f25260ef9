using System.Globalization;
using System.Text;
using QuaveMex.App.Localization;
using QuaveMex.App.Services.Hardware;
using QuaveMex.App.Services.Smart;
using static QuaveMex.App.Services.Hardware.HardwareHealthRules;

namespace QuaveMex.App.Services;

/// <summary>
/// The PC health check as a text report for the diagnostics flows: the Windows inventory,
/// activation, key services, sensors and SMART data that the PC health window shows, with the
/// same remarks. The report stays in Russian whatever the UI language, because the diagnostics
/// summary reads it by its Russian lines: «Windows:», the «==== Рекомендации ====» section
/// (critical remarks marked «Критично:», or «Критичных замечаний не найдено.»), «HealthStatus:» per
/// drive and the partitions' «свободно … (N%)».
/// </summary>
public sealed class HardwareDiagnosticsService
{
    private readonly AppPaths _paths;
    private readonly LiveSensorsService _liveSensors;

    public HardwareDiagnosticsService(AppPaths paths, LiveSensorsService liveSensors)
    {
        _paths = paths;
        _liveSensors = liveSensors;
    }

    /// <summary>Collects everything and returns the path of the report written to the reports folder.</summary>
    public async Task<string> RunAsync(string mode, IProgress<string>? progress, CancellationToken cancellationToken = default)
    {
        var windows = new WindowsStatusSnapshot();
        var inventory = await HardwareCollectors.ReadInventoryAsync(windows, cancellationToken);
        (windows.ActivationText, windows.IsActivated, _) = await HardwareCollectors.ReadActivationStatusAsync(cancellationToken);

        progress?.Report(LocalizationService.Get("Msg_Hw_Progress_Services"));
        List<ServiceCheckInfo> services;
        try
        {
            services = await HardwareCollectors.ReadWindowsServicesAsync(cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // the report shows the services as «нет данных»
            services = new List<ServiceCheckInfo>();
        }

        progress?.Report(LocalizationService.Get("Msg_Hw_Progress_Sensors"));
        // A running live session (the stress test) already holds a fresh snapshot.
        var snapshot = _liveSensors.GetLatestStressSnapshot();
        if (snapshot.Timestamp == default || (DateTime.Now - snapshot.Timestamp).TotalSeconds > 5d)
            snapshot = await _liveSensors.ReadSnapshotAsync(cancellationToken);

        progress?.Report(LocalizationService.Get("Msg_Hw_Progress_Smart"));
        var smart = await SmartctlReportReader.ReadAsync(_paths, cancellationToken);

        progress?.Report(LocalizationService.Get("Msg_Hw_Progress_Report"));
        return await WriteReportAsync(mode, windows, inventory, services, snapshot, smart, cancellationToken);
    }

    internal async Task<string> WriteReportAsync(
        string mode,
        WindowsStatusSnapshot windows,
        InventorySnapshot inventory,
        IReadOnlyList<ServiceCheckInfo> services,
        SensorSnapshot snapshot,
        SmartctlReport smart,
        CancellationToken cancellationToken)
    {
        var drives = smart.Disks.Where(IsUserDrive).ToList();
        var logical = inventory.LogicalDisks
            .Where(x => !DiskUserHealthAnalysisHelper.ShouldExcludeLogicalVolume(x.IsUsbOrRemovable, x.PhysicalSourceKnown))
            .OrderBy(x => x.Letter)
            .ToList();
        var gpu = DisplayTextSanitizer.SanitizeGpuName(snapshot.GpuName, inventory.GpuDriver);
        var remarks = BuildRemarks(windows, services, snapshot, gpu.DriverNote, logical, drives);

        var sb = new StringBuilder();
        sb.AppendLine("LorvoLio Center — проверка состояния ПК");
        sb.AppendLine("Дата: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        sb.AppendLine("Режим: " + mode);
        sb.AppendLine();
        var version = string.IsNullOrWhiteSpace(windows.DisplayVersion) ? string.Empty : ", версия " + windows.DisplayVersion;
        var caption = SanitizeWindowsCaption(windows.ProductName);
        sb.AppendLine($"Windows: {(caption.Length > 0 ? caption : NoData)}{version}, build {BuildWindowsBuildDisplay(windows.BuildNumber, windows.Ubr)}");
        sb.AppendLine("Активация: " + windows.IsActivated switch { true => "да", false => "нет", null => NoData });
        sb.AppendLine("Службы Windows: " + (services.Count == 0 ? NoData : $"проверено {services.Count}, проблемных {services.Count(x => x.IsIssue)}"));
        sb.AppendLine("CPU: " + NormalizeText(snapshot.CpuName) + ", ядра / потоки: " + inventory.CpuTopology);
        sb.AppendLine("RAM: " + FormatGb(snapshot.RamTotalGb) + ", модулей: " + inventory.RamModuleCount);
        sb.AppendLine("GPU: " + gpu.DisplayName + ", драйвер: " + inventory.GpuDriver);

        AddSection(sb, "Температуры и загрузка");
        sb.AppendLine("Температура CPU: " + SafeMetric(snapshot.CpuTemperature));
        sb.AppendLine("Загрузка CPU: " + SafeMetric(snapshot.CpuLoad));
        sb.AppendLine("Температура GPU: " + SafeMetric(snapshot.GpuTemperature));
        sb.AppendLine("Загрузка GPU: " + SafeMetric(snapshot.GpuLoad));
        sb.AppendLine("Загрузка RAM: " + SafeMetric(snapshot.RamUsage));

        AddSection(sb, "Разделы и свободное место");
        if (logical.Count == 0)
            sb.AppendLine("Разделы: " + NoData);
        // A partition short of space is marked with the words the diagnostics summary's Drives row
        // looks for (MainWindow.DiagnosticsSummary); "критично" stays out, as every line holding it counts as one
        // more critical remark.
        foreach (var disk in logical)
            sb.AppendLine($"{disk.Letter} — свободно {disk.FreeText} из {disk.TotalText} ({disk.FreePercentText})"
                          + (GetFreeSpaceState(disk).Severity >= DiagnosticSeverity.Warning ? " — мало места" : string.Empty));

        AddSection(sb, "Накопители");
        sb.AppendLine("SMART: " + (smart.IsMissingExecutable ? "недоступен" : smart.HasPartialAvailability ? "частично доступен" : drives.Count > 0 ? "доступен" : NoData));
        foreach (var drive in drives)
        {
            sb.AppendLine("Накопитель: " + DriveName(drive));
            sb.AppendLine("  HealthStatus: " + (drive.Diagnosis?.Verdict switch
            {
                DriveVerdict.Critical => "Critical",
                DriveVerdict.Problem => "Warning",
                DriveVerdict.Ok or DriveVerdict.Notice => "Healthy",
                _ => NoData
            }));
            if (drive.SmartHealth?.SmartPassed is { } passed)
                sb.AppendLine("  SmartStatus: " + (passed ? "passed" : "failed"));
            sb.AppendLine("  Температура: " + NormalizeTemperatureText(drive.Temperature));
        }

        AddSection(sb, "Рекомендации");
        if (!remarks.Any(x => x.Critical))
            sb.AppendLine("Критичных замечаний не найдено.");
        foreach (var (text, critical) in remarks)
            sb.AppendLine("• " + (critical ? "Критично: " : string.Empty) + text);

        Directory.CreateDirectory(_paths.ReportsDir);
        var path = Path.Combine(_paths.ReportsDir, $"LorvoLio_PC_Health_{mode}_{DateTime.Now.ToString("yyyyMMdd_HHmmss_fff", CultureInfo.InvariantCulture)}.txt");
        await File.WriteAllTextAsync(path, sb.ToString(), ReportTextEncoding.Utf8WithBom, cancellationToken);
        return path;
    }

    /// <summary>The window's remark rules (HardwareVisualReportWindow.BuildRemarks) on the collected data.</summary>
    private static List<(string Text, bool Critical)> BuildRemarks(
        WindowsStatusSnapshot windows,
        IReadOnlyList<ServiceCheckInfo> services,
        SensorSnapshot snapshot,
        string? gpuDriverNote,
        IReadOnlyList<LogicalDiskSnapshot> logical,
        IReadOnlyList<SmartDiskUiInfo> drives)
    {
        var remarks = new List<(string Text, bool Critical)>();
        void Add(string? text, bool critical = false)
        {
            if (!string.IsNullOrWhiteSpace(text) && remarks.All(x => x.Text != text))
                remarks.Add((text, critical));
        }

        if (windows.IsActivated == false)
            Add("Windows не активирована.", critical: true);
        Add(gpuDriverNote);
        foreach (var service in services.Where(x => x.IsIssue))
            Add(service.RemarkText, critical: true);

        var cpuTemp = CpuTemperatureSeverity(ParseTemperature(snapshot.CpuTemperature.Value));
        if (cpuTemp >= DiagnosticSeverity.Warning)
            Add($"Температура CPU в простое высокая: {SafeMetric(snapshot.CpuTemperature)}. Рекомендуется проверить охлаждение.", cpuTemp >= DiagnosticSeverity.Critical);
        var gpuTemp = GpuTemperatureSeverity(ParseTemperature(snapshot.GpuTemperature.Value));
        if (gpuTemp >= DiagnosticSeverity.Warning)
            Add($"Температура GPU повышена: {SafeMetric(snapshot.GpuTemperature)}.", gpuTemp >= DiagnosticSeverity.Critical);

        var ramUsage = ParsePercent(snapshot.RamUsage.Value);
        if (ramUsage >= 80d)
            Add($"RAM сейчас занята на {ramUsage.ToString("0.#", Ru)}%. Если это не связано с вашими задачами, проверьте браузер, монтажные программы и автозагрузку.");
        var cpuLoad = ParsePercent(snapshot.CpuLoad.Value);
        if (cpuLoad >= 75d)
            Add($"CPU сейчас активно используется: {cpuLoad.ToString("0.#", Ru)}%. Если вы не запускали тяжёлые задачи, проверьте фоновые процессы.");
        var gpuLoad = ParsePercent(snapshot.GpuLoad.Value);
        if (gpuLoad >= 40d)
            Add($"GPU сейчас активно используется: {gpuLoad.ToString("0.#", Ru)}%. Если вы ничего не запускали, проверьте браузер, монтажные программы или фоновые приложения.");

        foreach (var disk in logical)
        {
            var free = GetFreeSpaceState(disk).Severity;
            if (free < DiagnosticSeverity.Warning)
                continue;
            if (IsSystemDisk(disk) && disk.FreeBytes > 0d && disk.FreeBytes < SystemDiskLowBytes && disk.FreePercent >= 8d)
                Add($"На системном диске C осталось только {FormatBytes(disk.FreeBytes)} свободного места. Желательно освободить место заранее.");
            else if (free >= DiagnosticSeverity.Critical)
                Add($"На диске {disk.Letter} критично мало свободного места: {disk.FreePercent.ToString("0.#", Ru)}%.", critical: true);
            else
                Add($"На диске {disk.Letter} мало свободного места: {disk.FreePercent.ToString("0.#", Ru)}%.");
        }

        foreach (var drive in drives)
        {
            foreach (var issue in drive.Diagnosis?.Issues.Where(x => x.Level >= DriveLevel.Warning) ?? Enumerable.Empty<DriveIssue>())
            {
                Add($"Накопитель {DriveName(drive)}: {issue.Title}", issue.Level >= DriveLevel.Critical);
                Add(issue.Action);
            }
        }

        if (drives.Any(x => x.Diagnosis is null || x.Diagnosis.Verdict == DriveVerdict.NoData))
            Add("Для части накопителей нет данных SMART: их состояние не проверено.");
        return remarks;
    }

    /// <summary>Internal drives only, by the same rules as the window's drive cards.</summary>
    private static bool IsUserDrive(SmartDiskUiInfo drive)
        => DiskUserHealthAnalysisHelper.IsInternalUserRelevantDisk(new DiskUserHealthContext
        {
            DriveKind = drive.DriveKind,
            SmartModel = drive.Model,
            SmartDevicePath = drive.Device,
            Serial = drive.Serial,
            Temperature = drive.Temperature,
            SmartHealth = drive.SmartHealth,
            IsSmartAvailable = drive.IsSmartAvailable,
            IsFailing = drive.IsFailing
        });

    private static string DriveName(SmartDiskUiInfo drive)
        => DiskFriendlyNameHelper.Resolve(new DiskFriendlyNameContext
        {
            SmartModel = drive.Model,
            SmartModelFamily = drive.ModelFamily,
            SmartDevicePath = drive.Device,
            SmartUnavailable = drive.SmartHealth?.SmartUnavailable == true
        });

    private static void AddSection(StringBuilder sb, string title)
    {
        sb.AppendLine();
        sb.AppendLine("==== " + title + " ====");
    }
}

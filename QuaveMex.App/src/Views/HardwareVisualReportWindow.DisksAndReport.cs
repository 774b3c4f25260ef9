/*
 * Builds the physical-disk side of the hardware report window and writes the detailed text report.
 * Windows inventory disks, sensor readings and smartctl results are matched to each other by
 * normalized serial or by overlapping model names. The matches are combined into a
 * `DiskUserHealthContext`, which `DiskUserHealthAnalysisHelper` uses to decide whether a disk is
 * internal and relevant to the user. `RewriteDetailedReportAsync` reads the same window fields
 * (`_snapshot`, `_inventory`, `_smartctlReport`, `_excludedUserDisks`, `_uiHiddenSmartDisks`) to
 * assemble the report, then localizes the whole text and saves it to `_reportPath`. The remaining
 * methods open that report or its folder through the shell.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using QuaveMex.App.Localization;
using QuaveMex.App.Models;
using QuaveMex.App.Services;
using QuaveMex.App.Services.Hardware;
using QuaveMex.App.Services.Smart;
using Button = System.Windows.Controls.Button;
using static QuaveMex.App.Services.Hardware.HardwareHealthRules;

namespace QuaveMex.App.Views;

public partial class HardwareVisualReportWindow : Window
{
    /// <summary>
    /// Writes two timing notes: one with the disk's identity and the error type and message, and
    /// one with the stack trace. Model, serial and smartctl device text are cut to 80, 40 and 60
    /// characters, and the stack to 500, so a single card failure cannot flood the log.
    /// </summary>
    private void LogDiskCardBuildFailure(int index, string model, string serial, string smartctlDevice, Exception ex)
    {
        LogTimingNote(
            "DiskCard_Build_Failed: " +
            $"index={index}; model=\"{ShortenForLog(model, 80)}\"; serial=\"{ShortenForLog(serial, 40)}\"; " +
            $"smartctl=\"{ShortenForLog(smartctlDevice, 60)}\"; error={ex.GetType().Name}: {ex.Message}");
        LogTimingNote("DiskCard_Build_Failed_Stack: " + ShortenForLog(ex.StackTrace, 500));
    }

    /// <summary>
    /// Returns a label and hex colour, and the first matching rule wins. A SMART failure beats
    /// everything, then temperature (80 or more is "риск", 70 or more is "внимание"), then a
    /// scorable SMART status. For example, a disk at 75 with good SMART still shows "внимание",
    /// because temperature is checked before SMART health.
    /// </summary>
    private (string Status, string Color) BuildDiskOverallStatus(
        string tempText,
        SmartDiskUiInfo? smartDisk)
    {
        if (smartDisk?.IsFailing == true)
        {
            return ("проблема", "#B42318");
        }

        var tempValue = ParseTemperature(tempText);
        if (tempValue >= 80)
        {
            return ("риск", "#D92D20");
        }

        if (tempValue >= 70)
        {
            return ("внимание", "#B76006");
        }

        // Only SMART data that can be scored is mapped to a status, so partial data falls through
        // to the "no data" checks below.
        if (smartDisk?.SmartHealth?.HasScorableData == true)
        {
            return (
                SmartHealthStatusMapper.MapStatusToSummary(smartDisk.SmartHealth.Status),
                SmartHealthStatusMapper.MapStatusToColor(smartDisk.SmartHealth.Status));
        }

        if (smartDisk?.SmartHealth?.SmartUnavailable == true)
        {
            return ("нет данных", "#667085");
        }

        // This also covers a null `smartDisk`, so a disk that smartctl never matched is never
        // reported as "здоров".
        if (smartDisk?.IsSmartAvailable != true)
        {
            return ("нет данных", "#667085");
        }

        return ("здоров", "#237A3B");
    }

    /// <summary>
    /// Copies the SMART fields the display helper needs. A null `smartDisk` becomes a null input,
    /// which leaves the helper to work from the detected display type alone. `compactUsb` asks for
    /// the shorter USB card layout.
    /// </summary>
    private static DiskSmartDisplayResult BuildDiskSmartDisplay(
        DiskTypeDetection? detection,
        SmartDiskUiInfo? smartDisk,
        bool compactUsb = false)
    {
        var input = smartDisk == null
            ? null
            : new DiskSmartDisplayInput
            {
                ResourceText = smartDisk.ResourceText,
                WrittenText = smartDisk.WrittenText,
                DriveKind = smartDisk.DriveKind,
                SmartHealth = smartDisk.SmartHealth,
                CompactUsbCard = compactUsb
            };

        return DiskSmartUiDisplayHelper.BuildDisplay(detection?.DisplayType, input);
    }

    /// <summary>
    /// Merges the three sources for one disk; any of them may be null. The serial prefers the
    /// Windows value over smartctl. The temperature prefers the sensor reading when it is available
    /// and otherwise falls back to smartctl.
    /// </summary>
    private DiskUserHealthContext BuildDiskUserHealthContext(
        PhysicalDiskSnapshot? inventoryDisk,
        DiskSensorSnapshot? sensorDisk,
        SmartDiskUiInfo? smartDisk,
        bool isMatchedToWindows = true)
    {
        return new DiskUserHealthContext
        {
            DriveKind = smartDisk?.DriveKind ?? DriveKind.Unknown,
            WindowsModel = inventoryDisk?.Model,
            WindowsFriendlyName = inventoryDisk?.FriendlyName,
            OhmSensorName = sensorDisk?.Name,
            SmartModel = smartDisk?.Model,
            Serial = inventoryDisk?.Serial ?? smartDisk?.Serial,
            SmartDevicePath = smartDisk?.Device,
            Temperature = sensorDisk?.Temperature.IsAvailable == true
                ? sensorDisk.Temperature.Value
                : smartDisk?.Temperature,
            SmartHealth = smartDisk?.SmartHealth,
            IsSmartAvailable = smartDisk?.IsSmartAvailable == true,
            IsFailing = smartDisk?.IsFailing == true,
            BusType = inventoryDisk?.BusType,
            InterfaceType = inventoryDisk?.InterfaceType,
            MediaType = inventoryDisk?.MediaType,
            SpindleSpeed = inventoryDisk?.SpindleSpeed ?? 0,
            IsRemovable = inventoryDisk != null && IsRemovablePhysicalDisk(inventoryDisk),
            IsMatchedToWindows = isMatchedToWindows && inventoryDisk != null
        };
    }

    /// <summary>
    /// Checks by case-insensitive substring. For example, a media type of "Removable Media" or an
    /// interface type of "USB" is enough, and either one alone returns true.
    /// </summary>
    private static bool IsRemovablePhysicalDisk(PhysicalDiskSnapshot disk)
    {
        return disk.MediaType.Contains("Removable", StringComparison.OrdinalIgnoreCase) ||
               disk.InterfaceType.Contains("USB", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Records an excluded disk only once per friendly name and smartctl device path pair, compared
    /// without case. The log line is written only on that first registration, so repeated builds do
    /// not repeat it.
    /// </summary>
    private void RegisterExcludedUserDisk(DiskUserHealthContext context)
    {
        var info = DiskUserHealthAnalysisHelper.DescribeExclusion(context);
        if (_excludedUserDisks.Any(x =>
                x.FriendlyName.Equals(info.FriendlyName, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(x.SmartDevicePath, info.SmartDevicePath, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        _excludedUserDisks.Add(info);
        LogTimingNote(
            $"{info.LogTag}: name=\"{ShortenForLog(info.FriendlyName, 80)}\"; " +
            $"device=\"{ShortenForLog(info.SmartDevicePath, 60)}\"; reason={info.ExclusionReason}");
    }

    /// <summary>
    /// Runs in two passes, lazily, each time the result is enumerated. The first pass walks Windows
    /// inventory disks in order and yields their matched smartctl disk when it is relevant. The
    /// second pass picks up smartctl disks that no inventory disk claimed, looking for an inventory
    /// match in reverse. The `yielded` set of SMART keys stops a disk from appearing twice, for
    /// instance when two inventory entries resolve to the same smartctl disk.
    /// </summary>
    private IEnumerable<SmartDiskUiInfo> EnumerateUserRelevantSmartDisks()
    {
        var yielded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var inventoryDisk in _inventory.PhysicalDisks)
        {
            var smartDisk = FindSmartDisk(inventoryDisk);
            if (smartDisk == null)
            {
                continue;
            }

            var context = BuildDiskUserHealthContext(inventoryDisk, FindSensorDisk(inventoryDisk), smartDisk);
            if (!DiskUserHealthAnalysisHelper.IsInternalUserRelevantDisk(context))
            {
                continue;
            }

            var key = BuildSmartDiskKey(smartDisk);
            if (yielded.Add(key))
            {
                yield return smartDisk;
            }
        }

        foreach (var smartDisk in _smartctlReport.Disks)
        {
            var key = BuildSmartDiskKey(smartDisk);
            // The key is claimed before the relevance check, so a disk rejected here is not tested
            // again later in this pass.
            if (!yielded.Add(key))
            {
                continue;
            }

            var inventoryDisk = FindPhysicalDiskForSmart(smartDisk);
            var context = BuildDiskUserHealthContext(
                inventoryDisk,
                inventoryDisk != null ? FindSensorDisk(inventoryDisk) : null,
                smartDisk,
                inventoryDisk != null);

            if (DiskUserHealthAnalysisHelper.IsInternalUserRelevantDisk(context))
            {
                yield return smartDisk;
            }
        }
    }

    /// <summary>
    /// Mirrors `FindSmartDisk` in the other direction. It tries an exact normalized serial match
    /// first, then the first inventory disk whose model or friendly name overlaps the smartctl
    /// model.
    /// </summary>
    private PhysicalDiskSnapshot? FindPhysicalDiskForSmart(SmartDiskUiInfo smartDisk)
    {
        var serial = NormalizeKey(smartDisk.Serial);
        if (!string.IsNullOrWhiteSpace(serial))
        {
            var bySerial = _inventory.PhysicalDisks.FirstOrDefault(x =>
                NormalizeKey(x.Serial).Equals(serial, StringComparison.OrdinalIgnoreCase));
            if (bySerial != null)
            {
                return bySerial;
            }
        }

        var modelKey = NormalizeKey(smartDisk.Model);
        return _inventory.PhysicalDisks.FirstOrDefault(x =>
            KeysMatch(modelKey, NormalizeKey(x.Model)) ||
            KeysMatch(modelKey, NormalizeKey(x.FriendlyName)));
    }

    /// <summary>
    /// Keeps the volumes that the helper does not exclude, based on USB or removable state and
    /// whether the physical source is known, and sorts them by drive letter.
    /// </summary>
    private IEnumerable<LogicalDiskSnapshot> GetUserRelevantLogicalDisks()
    {
        return _inventory.LogicalDisks
            .Where(d => !DiskUserHealthAnalysisHelper.ShouldExcludeLogicalVolume(d.IsUsbOrRemovable, d.PhysicalSourceKnown))
            .OrderBy(x => x.Letter);
    }

    /// <summary>
    /// Sensor disks are matched only by model name against the sensor name, using the same overlap
    /// rule as the SMART lookups. The first match in `_snapshot.Disks` wins.
    /// </summary>
    private DiskSensorSnapshot? FindSensorDisk(PhysicalDiskSnapshot disk)
    {
        var key = NormalizeKey(disk.Model);
        return _snapshot.Disks.FirstOrDefault(x => KeysMatch(key, NormalizeKey(x.Name)));
    }

    /// <summary>
    /// A serial match takes priority because model names can overlap between disks. After that, the
    /// first smartctl disk whose model overlaps either the Windows model or the friendly name is
    /// returned, so the order of `_smartctlReport.Disks` settles ties.
    /// </summary>
    private SmartDiskUiInfo? FindSmartDisk(PhysicalDiskSnapshot disk)
    {
        var serial = NormalizeKey(disk.Serial);
        if (!string.IsNullOrWhiteSpace(serial))
        {
            var bySerial = _smartctlReport.Disks.FirstOrDefault(x =>
                NormalizeKey(x.Serial).Equals(serial, StringComparison.OrdinalIgnoreCase));
            if (bySerial != null)
            {
                return bySerial;
            }
        }

        var modelKey = NormalizeKey(disk.Model);
        var friendlyKey = NormalizeKey(disk.FriendlyName);
        return _smartctlReport.Disks.FirstOrDefault(x =>
            KeysMatch(modelKey, NormalizeKey(x.Model)) ||
            KeysMatch(friendlyKey, NormalizeKey(x.Model)));
    }

    /// <summary>
    /// Matches when either key contains the other, ignoring case. For example, "ABC1" and "XABC12"
    /// match because the second contains the first. Blank keys never match, so disks with unknown
    /// names are not paired with everything.
    /// </summary>
    private static bool KeysMatch(string left, string right)
    {
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
        {
            return false;
        }

        return left.Contains(right, StringComparison.OrdinalIgnoreCase) ||
               right.Contains(left, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Detects the disk type and logs it through `LogDiskTypeDetectionOnce` before returning only
    /// the icon path.
    /// </summary>
    private string GetDiskIconPath(PhysicalDiskSnapshot inventoryDisk, string title, SmartDiskUiInfo? smartDisk)
    {
        var detection = DetectDiskType(inventoryDisk, title, smartDisk);
        LogDiskTypeDetectionOnce(inventoryDisk, detection);
        return detection.IconPath;
    }

    /// <summary>
    /// In disk-only mode the window opens scrolled to the physical disks section; otherwise it
    /// opens at the summary cards.
    /// </summary>
    private void ApplyInitialScroll()
    {
        if (IsDiskOnlyMode)
        {
            PhysicalDisksSectionBorder.BringIntoView();
            return;
        }

        SummaryCardsPanel.BringIntoView();
    }

    /// <summary>
    /// Everything before the final write runs synchronously on the calling thread. Because it reads
    /// the WPF control `OverallBadgeText`, it must run on the window's dispatcher thread. The
    /// cancellation token only affects the file write. The hardware-only CPU, RAM and GPU sections
    /// are skipped in disk-only mode.
    /// </summary>
    private async Task RewriteDetailedReportAsync(CancellationToken cancellationToken)
    {
        // The `!` assumes `_reportPath` includes a directory part. Creating the directory lets the
        // write succeed on the first run.
        Directory.CreateDirectory(Path.GetDirectoryName(_reportPath)!);
        var sb = new StringBuilder();
        sb.AppendLine("LorvoLio Center — подробный технический отчёт");
        sb.AppendLine("Дата: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        sb.AppendLine("Режим: " + (IsDiskOnlyMode ? "disks" : "hardware"));
        sb.AppendLine();

        AddReportSection(sb, "Сводка");
        // Copies the badge text currently shown, so the report matches whatever status the UI last
        // rendered.
        sb.AppendLine("Общий статус: " + OverallBadgeText.Text);
        sb.AppendLine("Windows: " + BuildWindowsTitle());
        sb.AppendLine("Службы Windows: " + BuildServicesStatusLabel());
        sb.AppendLine("CPU: " + NormalizeText(_snapshot.CpuName));
        sb.AppendLine("RAM: " + FormatGb(_snapshot.RamTotalGb));
        sb.AppendLine("GPU: " + NormalizeText(_snapshot.GpuName));
        sb.AppendLine("SMART: " + BuildSmartAvailabilityText());

        AddReportSection(sb, "Что требует внимания");
        if (_remarks.Count == 0)
        {
            sb.AppendLine("Критичных замечаний не найдено.");
        }
        else
        {
            foreach (var remark in _remarks)
            {
                sb.AppendLine("• " + remark);
            }
        }

        AddReportSection(sb, "Службы Windows");
        foreach (var service in _serviceChecks)
        {
            // A missing service is reported as "отсутствует" before the issue flag is considered.
            // The remark text is added only for existing services that have an issue.
            var status = !service.Exists
                ? "отсутствует"
                : service.IsIssue
                    ? "требует внимания"
                    : "нормально";
            sb.AppendLine($"{service.Name}: {status}");
            if (service.IsIssue && !string.IsNullOrWhiteSpace(service.RemarkText))
            {
                sb.AppendLine("  " + service.RemarkText);
            }
        }

        if (!IsDiskOnlyMode)
        {
            AddReportSection(sb, "CPU");
            sb.AppendLine("Модель: " + NormalizeText(_snapshot.CpuName));
            sb.AppendLine("Ядра / потоки: " + _inventory.CpuTopology);
            sb.AppendLine("Загрузка: " + SafeMetric(_snapshot.CpuLoad));
            sb.AppendLine("Температура: " + SafeMetric(_snapshot.CpuTemperature));
            sb.AppendLine("Текущая частота: " + SafeMetric(_snapshot.CpuClock));
            sb.AppendLine("Базовая частота: " + _inventory.CpuBaseClockText);
            sb.AppendLine("Мощность CPU Package: " + SafeMetric(_snapshot.CpuPackagePower));

            AddReportSection(sb, "RAM");
            sb.AppendLine("Всего: " + FormatGb(_snapshot.RamTotalGb));
            sb.AppendLine("Занято: " + FormatGb(_snapshot.RamUsedGb));
            sb.AppendLine("Свободно: " + FormatGb(_snapshot.RamAvailableGb));
            sb.AppendLine("Загрузка RAM: " + SafeMetric(_snapshot.RamUsage));
            sb.AppendLine("Частота RAM: " + SafeMetric(_snapshot.RamFrequency));
            foreach (var module in _inventory.RamModules)
            {
                sb.AppendLine("Модуль: " + module);
            }

            AddReportSection(sb, "GPU");
            sb.AppendLine("Модель: " + NormalizeText(_snapshot.GpuName));
            sb.AppendLine("Температура: " + SafeMetric(_snapshot.GpuTemperature));
            sb.AppendLine("Загрузка: " + SafeMetric(_snapshot.GpuLoad));
            sb.AppendLine("VRAM: " + SafeMetric(_snapshot.GpuMemory));
            sb.AppendLine("Мощность GPU: " + SafeMetric(_snapshot.GpuPower));
            sb.AppendLine("Драйвер: " + _inventory.GpuDriver);
        }

        AddReportSection(sb, "Физические накопители");
        // The cards are built without the refresh statistics log, which the loaders already wrote.
        foreach (var disk in BuildDiskCards(logRefreshStats: false))
        {
            sb.AppendLine("Накопитель: " + disk.Name);
            sb.AppendLine("  Температура: " + disk.TemperatureText);
            sb.AppendLine("  Состояние: " + disk.OverallStatus);
            if (!string.IsNullOrWhiteSpace(disk.SmartText))
            {
                sb.AppendLine("  " + disk.SmartText);
            }

            if (!string.IsNullOrWhiteSpace(disk.ResourceText))
            {
                sb.AppendLine("  " + disk.ResourceText);
            }

            if (!string.IsNullOrWhiteSpace(disk.HoursText))
            {
                sb.AppendLine("  " + disk.HoursText);
            }

            if (!string.IsNullOrWhiteSpace(disk.WrittenText))
            {
                sb.AppendLine("  " + disk.WrittenText);
            }

            foreach (var detail in disk.DetailLines)
            {
                sb.AppendLine("  " + detail);
            }

            foreach (var detail in disk.ExtendedReportLines)
            {
                sb.AppendLine("  " + detail);
            }
        }

        if (_excludedUserDisks.Count > 0)
        {
            AddReportSection(sb, "Исключённые внешние накопители");
            foreach (var excluded in _excludedUserDisks)
            {
                sb.AppendLine("Накопитель: " + excluded.FriendlyName);
                if (!string.IsNullOrWhiteSpace(excluded.SmartDevicePath))
                {
                    sb.AppendLine("  smartctl device path: " + excluded.SmartDevicePath);
                }

                sb.AppendLine("  причина исключения: " + excluded.ExclusionReason);
            }
        }

        // Prefers the list of hidden disks recorded by the UI build. When that list is empty, it
        // falls back to scanning smartctl disks whose device or model looks like a raw smartctl
        // name. The fallback lists the same fields except the hidden-reason line.
        if (_uiHiddenSmartDisks.Count > 0)
        {
            AddReportSection(sb, "Скрытые smartctl-устройства (не показаны в UI)");
            foreach (var hidden in _uiHiddenSmartDisks)
            {
                sb.AppendLine("smartctl device path: " + hidden.Device);
                sb.AppendLine("  model: " + (string.IsNullOrWhiteSpace(hidden.Model) ? "нет данных" : hidden.Model));
                sb.AppendLine("  serial: " + (string.IsNullOrWhiteSpace(hidden.Serial) ? "нет данных" : hidden.Serial));
                sb.AppendLine("  mapping status: не сопоставлено с Windows/OHM");
                sb.AppendLine("  reason why hidden from UI: raw smartctl device без модели, SMART, температуры и серийника");
            }
        }
        else
        {
            var uiHiddenDisks = _smartctlReport.Disks
                .Where(d =>
                    DiskFriendlyNameHelper.IsRawSmartctlDeviceName(d.Device) ||
                    DiskFriendlyNameHelper.IsRawSmartctlDeviceName(d.Model))
                .ToList();

            if (uiHiddenDisks.Count > 0)
            {
                AddReportSection(sb, "Скрытые smartctl-устройства (не показаны в UI)");
                foreach (var hidden in uiHiddenDisks)
                {
                    sb.AppendLine("smartctl device path: " + hidden.Device);
                    sb.AppendLine("  model: " + (string.IsNullOrWhiteSpace(hidden.Model) ? "нет данных" : hidden.Model));
                    sb.AppendLine("  serial: " + (string.IsNullOrWhiteSpace(hidden.Serial) ? "нет данных" : hidden.Serial));
                    sb.AppendLine("  mapping status: не сопоставлено с Windows/OHM");
                }
            }
        }

        AddReportSection(sb, "Разделы и свободное место");
        foreach (var logical in GetUserRelevantLogicalDisks())
        {
            sb.AppendLine($"{logical.Letter} — свободно {logical.FreeText} из {logical.TotalText} ({logical.FreePercentText})");
        }

        AddReportSection(sb, "Техническая информация");
        sb.AppendLine("Backend датчиков: " + NormalizeText(_snapshot.BackendName));
        sb.AppendLine("Статус backend: " + NormalizeText(_snapshot.BackendStatus));
        sb.AppendLine("smartctl.exe: " + SmartctlRuntime.ToReportRelativePath(_smartctlReport.ExecutablePath));
        sb.AppendLine("SMART-статус: " + BuildSmartAvailabilityText());
        sb.AppendLine("Windows-накопители: " + _physicalDisksStats.WindowsCount +
                      (_physicalDisksStats.WindowsTimedOut ? " (timeout)" : string.Empty));
        sb.AppendLine("smartctl-накопители: " + _smartctlReport.Disks.Count);
        sb.AppendLine("OHM-накопители: " + _physicalDisksStats.OhmDiskCount);
        sb.AppendLine("Проверка Windows: " + (_physicalDisksStats.WindowsQueryAttempted ? "да" : "нет"));
        sb.AppendLine("Повторная проверка Windows: " + (_physicalDisksStats.RetryUsed ? "да" : "нет"));

        if (_snapshot.Notes.Count > 0)
        {
            sb.AppendLine("Недоступные или резервные данные:");
            foreach (var note in _snapshot.Notes)
            {
                sb.AppendLine("  - " + NormalizeText(note));
            }
        }

        // The whole text is localized at once just before saving. It is written as UTF-8 with a
        // byte order mark, replacing any earlier report at that path.
        await File.WriteAllTextAsync(
            _reportPath,
            LocalizationService.LocalizeStructuredLines(sb.ToString()),
            ReportTextEncoding.Utf8WithBom,
            cancellationToken);
    }

    /// <summary>
    /// Each section starts with a blank line so that headers stay visually separated from the
    /// preceding block.
    /// </summary>
    private static void AddReportSection(StringBuilder sb, string title)
    {
        sb.AppendLine();
        sb.AppendLine("==== " + title + " ====");
    }

    /// <summary>
    /// Opens the report with the file's associated application through the shell. If no report has
    /// been written yet, it shows an information message instead.
    /// </summary>
    private void OpenReport()
    {
        if (!File.Exists(_reportPath))
        {
            LocalizedMessageBox.Show(this, "Отчёт пока не создан.", "Состояние ПК", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        Process.Start(new ProcessStartInfo
        {
            FileName = _reportPath,
            UseShellExecute = true
        });
    }

    /// <summary>
    /// Falls back to `_paths.ReportsDir` when `_reportPath` has no directory part. It creates the
    /// folder first so the shell always has an existing folder to open.
    /// </summary>
    private void OpenReportsFolder()
    {
        var reportsDir = Path.GetDirectoryName(_reportPath) ?? _paths.ReportsDir;
        Directory.CreateDirectory(reportsDir);
        Process.Start(new ProcessStartInfo
        {
            FileName = reportsDir,
            UseShellExecute = true
        });
    }

    /// <summary>Texts of the window are written in Russian and shown in the UI language.</summary>
    private static string L(string text) => LocalizationService.LocalizeStructured(text);
}

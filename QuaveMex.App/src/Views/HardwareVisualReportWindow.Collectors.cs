/*
 * Collects physical-disk and SMART data, writes diagnostic log lines, and redraws every panel and
 * status label of the hardware report window. Disk data comes from a PowerShell script that prints
 * JSON, which is parsed into PhysicalDiskSnapshot records. SMART reports go through the static
 * s_smartctlCache, which all windows share. Render redraws each panel in a fixed order. The
 * summary texts change while any of the _servicesLoading, _liveHardwareLoading or
 * _smartDataLoading flags is set. Drive cards are memoised in _driveCardsCache, which
 * RenderPhysicalDisks clears and GetUserDriveCards refills.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using QuaveMex.App.Localization;
using QuaveMex.App.Services;
using QuaveMex.App.Services.Hardware;
using QuaveMex.App.Services.Smart;
using static QuaveMex.App.Services.DisplayTextSanitizer;
using static QuaveMex.App.Services.Hardware.HardwareCollectors;
using static QuaveMex.App.Services.Hardware.HardwareHealthRules;

namespace QuaveMex.App.Views;

public partial class HardwareVisualReportWindow
{
    /// <summary>
    /// Returns the disks found plus a flag telling a timeout apart from a machine where no disks
    /// were reported; in both cases the list is empty.
    /// </summary>
    private async Task<(List<PhysicalDiskSnapshot> Disks, bool TimedOut)> ReadPhysicalDisksCoreAsync(string stageName, TimeSpan timeout, CancellationToken cancellationToken)
    {
        // Timing starts before the script runs, so the logged duration includes PowerShell
        // startup.
        var stopwatch = Stopwatch.StartNew();
        // The script joins Get-PhysicalDisk entries to Win32_DiskDrive rows, matching on serial
        // number first and otherwise on FriendlyName equal to the WMI model. If Get-PhysicalDisk
        // fails, $storage stays empty and every disk falls back to the WMI model, the WMI media
        // type, an empty bus type and spindle speed 0. The system disk is found from the partition
        // holding SystemDrive. For example, "C:" gives letter "C"; if that partition sits on disk
        // number 0, only the row with Index 0 gets IsSystem true and SystemLetter "C".
        var result = await RunPowerShellAsync(
            """
$ErrorActionPreference = 'SilentlyContinue'
$storage = @()
try {
  $storage = @(Get-PhysicalDisk -ErrorAction Stop | ForEach-Object {
    [pscustomobject]@{
      FriendlyName = [string]$_.FriendlyName
      Serial = [string]$_.SerialNumber
      BusType = [string]$_.BusType
      MediaType = [string]$_.MediaType
      SpindleSpeed = if ($_.SpindleSpeed) { [int]$_.SpindleSpeed } else { 0 }
    }
  })
}
catch {
}
$sysLetter = ([string]$env:SystemDrive).TrimEnd(':')
$sysNumber = -1
try {
  if ($sysLetter) {
    $sysPart = Get-Partition -DriveLetter $sysLetter -ErrorAction Stop | Select-Object -First 1
    if ($sysPart) { $sysNumber = [int]$sysPart.DiskNumber }
  }
}
catch {
}
$physical = @(Get-CimInstance Win32_DiskDrive)
@($physical | ForEach-Object {
  $model = [string]$_.Model
  $serial = [string]$_.SerialNumber
  $match = $storage | Where-Object {
    ($_.Serial -and $serial -and $_.Serial -eq $serial) -or
    ($_.FriendlyName -and $model -and $_.FriendlyName -eq $model)
  } | Select-Object -First 1
  [pscustomobject]@{
    Model = $model
    FriendlyName = if ($match) { [string]$match.FriendlyName } else { $model }
    Serial = $serial
    DiskNumber = [int]$_.Index
    IsSystem = ($sysNumber -ge 0 -and [int]$_.Index -eq $sysNumber)
    SystemLetter = if ($sysNumber -ge 0 -and [int]$_.Index -eq $sysNumber) { $sysLetter } else { '' }
    SizeBytes = [double]$_.Size
    InterfaceType = [string]$_.InterfaceType
    MediaType = if ($match) { [string]$match.MediaType } else { [string]$_.MediaType }
    BusType = if ($match) { [string]$match.BusType } else { '' }
    SpindleSpeed = if ($match) { [int]$match.SpindleSpeed } else { 0 }
  }
}) | ConvertTo-Json -Depth 4 -Compress
""",
            timeout,
            cancellationToken);

        // The timing is logged on every outcome, including a timeout, before the output is
        // examined.
        LogTiming(stageName, stopwatch.ElapsedMilliseconds, result.TimedOut);
        // Blank output is treated like a failed run, because the script prints nothing parseable
        // when Win32_DiskDrive returns no rows.
        if (result.TimedOut || string.IsNullOrWhiteSpace(result.StandardOutput))
        {
            return (new List<PhysicalDiskSnapshot>(), result.TimedOut);
        }

        // Entries with a blank Model are dropped. FriendlyName falls back to Model, and a zero or
        // negative size shows the "нет данных" text while SizeBytes keeps the raw value. TimedOut
        // is false here because the script finished.
        return (DeserializeJsonList<PhysicalDiskRaw>(result.StandardOutput)
            .Where(x => !string.IsNullOrWhiteSpace(x.Model))
            .Select(disk => new PhysicalDiskSnapshot
            {
                Model = NormalizeText(disk.Model),
                FriendlyName = NormalizeText(string.IsNullOrWhiteSpace(disk.FriendlyName) ? disk.Model : disk.FriendlyName),
                Serial = (disk.Serial ?? string.Empty).Trim(),
                SizeText = disk.SizeBytes > 0 ? FormatBytes(disk.SizeBytes) : "нет данных",
                SizeBytes = disk.SizeBytes,
                DiskNumber = disk.DiskNumber,
                IsSystemDisk = disk.IsSystem,
                SystemDriveLetter = (disk.SystemLetter ?? string.Empty).Trim(),
                InterfaceType = NormalizeOptionalText(disk.InterfaceType),
                MediaType = NormalizeOptionalText(disk.MediaType),
                BusType = NormalizeOptionalText(disk.BusType),
                SpindleSpeed = disk.SpindleSpeed
            })
            .ToList(), false);
    }

    /// <summary>
    /// The fast Windows inventory; the Windows version lands in the window's status, whose
    /// activation text («проверяем») is left as it is.
    /// </summary>
    private Task<InventorySnapshot> ReadInventoryAsync(CancellationToken cancellationToken)
        => HardwareCollectors.ReadInventoryAsync(_windowsStatus, cancellationToken);

    /// <summary>
    /// SMART data of every drive; with allowCache a complete report another window read within
    /// the cache lifetime is reused instead of running smartctl again.
    /// </summary>
    private async Task<SmartctlReport> ReadSmartctlReportAsync(CancellationToken cancellationToken, bool allowCache)
    {
        // The static field is copied to a local, so the age check and the returned report use the
        // same entry even if another window replaces the field meanwhile.
        var cached = s_smartctlCache;
        // The cache is used only when the caller allows it and the entry is younger than
        // SmartctlCacheLifetime, measured with local clock time.
        if (allowCache && cached != null && DateTime.Now - cached.ReadAt < SmartctlCacheLifetime)
        {
            LogTimingNote("Smartctl_Cache_Used: disks=" + cached.Report.Disks.Count);
            return cached.Report;
        }

        // A fresh read; its outcome also decides the cache below, so an incomplete result clears
        // even an older complete entry.
        var report = await SmartctlReportReader.ReadAsync(_paths, cancellationToken);
        // Only a complete answer is kept, so a missing tool or a partial read is tried again next time.
        s_smartctlCache = report.Disks.Count > 0 && !report.HasPartialAvailability
            ? new SmartctlCacheEntry { Report = report, ReadAt = DateTime.Now }
            : null;
        return report;
    }

    /// <summary>
    /// Appends one tagged line to the timing log as UTF-8 without a byte order mark. The logs
    /// folder is created on every call, and any exception is swallowed so a logging problem cannot
    /// stop loading or rendering.
    /// </summary>
    private void LogTimingNote(string message)
    {
        try
        {
            Directory.CreateDirectory(_paths.LogsDir);
            var line = "[PC_STATE_TIMING] " + message;
            File.AppendAllText(_timingLogPath, line + Environment.NewLine, new UTF8Encoding(false));
        }
        catch
        {
            // ignore diagnostics failures
        }
    }

    /// <summary>
    /// Appends a block with process and assembly details, then each visible header text and
    /// computed label, each followed by its LooksBroken result, so garbled text can be traced to a
    /// specific field.
    /// </summary>
    private void WriteEncodingDebugLog(string phase)
    {
        try
        {
            Directory.CreateDirectory(_paths.LogsDir);
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            var processPath = Environment.ProcessPath ?? assembly.Location;
            // fileInfo stays null when there is no process path or the file is gone, and the "Дата
            // exe" line then reads "нет данных".
            var fileInfo = string.IsNullOrWhiteSpace(processPath) || !File.Exists(processPath) ? null : new FileInfo(processPath);
            var lines = new List<string>
            {
                "==== PC STATE ENCODING DEBUG ===="
            };
            lines.Add("Время: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            lines.Add("Фаза: " + phase);
            lines.Add("EXE: " + (processPath ?? "нет данных"));
            lines.Add("AppContext.BaseDirectory: " + AppContext.BaseDirectory);
            lines.Add("Assembly.Location: " + assembly.Location);
            lines.Add("Window.Type: " + typeof(HardwareVisualReportWindow).FullName);
            lines.Add("Версия сборки: " + (assembly.GetName().Version?.ToString() ?? "нет данных"));
            lines.Add("Дата exe: " + (fileInfo?.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) ?? "нет данных"));
            lines.Add(string.Empty);
            // Shown control texts are listed alongside freshly built labels, so the log captures
            // both what is on screen and what the builders return now.
            var checks = new[]
            {
                new { Key = "HeaderTitle", Text = HeaderTitleText.Text ?? string.Empty },
                new { Key = "HeaderSubtitle", Text = HeaderSubtitleText.Text ?? string.Empty },
                new { Key = "OverallBadge", Text = OverallBadgeText.Text ?? string.Empty },
                new { Key = "ShowRemarksButton", Text = ShowRemarksButton.Content?.ToString() ?? string.Empty },
                new { Key = "SummarySectionTitle", Text = SummarySectionTitleText.Text ?? string.Empty },
                new { Key = "AttentionSectionTitle", Text = AttentionSectionTitleText.Text ?? string.Empty },
                new { Key = "PhysicalDisksTitle", Text = PhysicalDisksTitleText.Text ?? string.Empty },
                new { Key = "PhysicalDisksSubtitle", Text = PhysicalDisksSubtitleText.Text ?? string.Empty },
                new { Key = "LogicalDisksTitle", Text = LogicalDisksTitleText.Text ?? string.Empty },
                new { Key = "LogicalDisksSubtitle", Text = LogicalDisksSubtitleText.Text ?? string.Empty },
                new { Key = "ReportPath", Text = ReportPathText.Text ?? string.Empty },
                new { Key = "BuildWindowsTitle", Text = BuildWindowsTitle() },
                new { Key = "BuildServicesSummary", Text = BuildServicesSummary() },
                new { Key = "BuildRemarksSummary", Text = BuildRemarksSummary() },
                new { Key = "BuildHardwareSummary", Text = BuildHardwareSummary() },
                new { Key = "BuildServicesStatusLabel", Text = BuildServicesStatusLabel() },
                new { Key = "BuildRemarksStatusLabel", Text = BuildRemarksStatusLabel() },
                new { Key = "BuildHardwareStatusLabel", Text = BuildHardwareStatusLabel() },
                new { Key = "LoadingStage", Text = LoadingStageText.Text ?? string.Empty },
                new { Key = "FirstRemark", Text = _remarks.FirstOrDefault() ?? string.Empty }
            };

            // Each check adds two lines: the text itself, then the LooksBroken verdict for that
            // same text.
            foreach (var check in checks)
            {
                var text = check.Text ?? string.Empty;
                lines.Add(check.Key + ": " + text);
                lines.Add($"LooksBroken({check.Key})={LooksBroken(text)}");
            }

            // Blocks are separated by a blank line, and the text is written with a BOM-emitting
            // UTF-8 encoding, unlike the timing log.
            File.AppendAllText(_encodingDebugLogPath, string.Join(Environment.NewLine, lines) + Environment.NewLine + Environment.NewLine, new UTF8Encoding(true));
        }
        catch
        {
            // ignore diagnostics failures
        }
    }

    /// <summary>
    /// Each renderer clears and rebuilds its own panel, so Render can run again whenever a loading
    /// flag changes. The overall badge is set last, after the panels it summarises.
    /// </summary>
    private void Render()
    {
        RenderSummaryCards();
        RenderAttention();
        RenderCpuCard();
        RenderRamCard();
        RenderGpuCard();
        RenderPhysicalDisks();
        RenderLogicalDisks();
        RenderOverallStatus();
    }

    private void RenderSummaryCards()
    {
        // The four cards are rebuilt in a fixed order, and each gets a summary text and a status
        // label from the matching builders.
        SummaryCardsPanel.Children.Clear();
        AddSummaryCard("Система", BuildWindowsTitle(), BuildSystemStatusLabel());
        AddSummaryCard("Службы Windows", BuildServicesSummary(), BuildServicesStatusLabel());
        AddSummaryCard("Замечания", BuildRemarksSummary(), BuildRemarksStatusLabel());
        AddSummaryCard("Железо и накопители", BuildHardwareSummary(), BuildHardwareStatusLabel());
    }

    private void RenderAttention()
    {
        AttentionPanel.Children.Clear();

        // While any of the three loading flags is set, a single placeholder block replaces the
        // remarks, because the remark list may still grow.
        if (_servicesLoading || _liveHardwareLoading || _smartDataLoading)
        {
            AttentionPanel.Children.Add(CreateInfoBlock("Собираем рекомендации и проверяем дополнительные данные. Этот блок обновится автоматически.", "#FFF7EC", "#F3D0A6", "#B76006"));
            return;
        }

        // An empty remark list after loading is reported as a positive result rather than an empty
        // panel.
        if (_remarks.Count == 0)
        {
            AttentionPanel.Children.Add(CreateInfoBlock("Критичных замечаний не найдено.", "#F7FBF7", "#CDE9D0", "#237A3B"));
            return;
        }

        foreach (var remark in _remarks)
        {
            // Every remark bullet takes one shared colour: red when the overall status is
            // Critical, amber otherwise.
            AttentionPanel.Children.Add(CreateBulletRow(remark, _overallStatus == DiagnosticStatus.Critical ? "#B42318" : "#B76006"));
        }
    }

    private void RenderCpuCard()
    {
        CpuPanel.Children.Clear();
        // The header uses the live snapshot's CPU name, while topology and base clock come from
        // the inventory.
        AddResourceCardHeader(CpuPanel, "CPU", _snapshot.CpuName, PcStateCpuIcon);
        var cpuTiles = new List<MetricTile>
        {
            new("Ядра / потоки", _inventory.CpuTopology),
            new("Загрузка", SafeMetric(_snapshot.CpuLoad)),
            new("Температура", SafeMetric(_snapshot.CpuTemperature)),
            new("Текущая частота", SafeMetric(_snapshot.CpuClock)),
            new("Мощность CPU Package", SafeMetric(_snapshot.CpuPackagePower))
        };
        // The base clock tile is added only when the inventory has a real value, so the card shows
        // five or six tiles.
        if (!string.IsNullOrWhiteSpace(_inventory.CpuBaseClockText) && !_inventory.CpuBaseClockText.Equals("нет данных", StringComparison.OrdinalIgnoreCase))
        {
            cpuTiles.Add(new("Базовая частота", _inventory.CpuBaseClockText));
        }
        AddMetricTiles(CpuPanel, cpuTiles, 2);
        // The copy menu receives delegates, so the copied text is built from the current snapshot
        // at the moment of copying.
        AttachCopyMenu(CpuPanel, () => NormalizeText(_snapshot.CpuName), BuildCpuCopyDetails);
    }

    private void RenderRamCard()
    {
        RamPanel.Children.Clear();
        AddResourceCardHeader(RamPanel, "RAM", BuildRamHeader(), PcStateRamIcon);
        var ramTiles = new List<MetricTile>
        {
            new("Всего", FormatGb(_snapshot.RamTotalGb)),
            new("Занято", FormatGb(_snapshot.RamUsedGb)),
            new("Свободно", FormatGb(_snapshot.RamAvailableGb)),
            new("Загрузка RAM", SafeMetric(_snapshot.RamUsage)),
            new("Частота RAM", SafeMetric(_snapshot.RamFrequency))
        };
        if (_inventory.RamModules.Count > 0)
        {
            // At most two module descriptions are shown, joined by a bullet; with four modules,
            // only the first two appear.
            var modules = string.Join(" • ", _inventory.RamModules.Take(2));
            ramTiles.Add(new("Модули", modules));
        }
        AddMetricTiles(RamPanel, ramTiles, 2);
        // BuildRamHeader is passed as a delegate, so the copied title matches the header logic.
        AttachCopyMenu(RamPanel, BuildRamHeader, BuildRamCopyDetails);
    }

    private void RenderGpuCard()
    {
        GpuPanel.Children.Clear();
        // The GPU name is normalised here for the header as well as in the copy delegate below.
        AddResourceCardHeader(GpuPanel, "GPU", NormalizeText(_snapshot.GpuName), PcStateGpuIcon);
        var gpuTiles = new List<MetricTile>
        {
            new("Температура", SafeMetric(_snapshot.GpuTemperature)),
            new("Загрузка", SafeMetric(_snapshot.GpuLoad)),
            new("VRAM", SafeMetric(_snapshot.GpuMemory)),
            new("Мощность GPU", SafeMetric(_snapshot.GpuPower)),
            new("Драйвер", _inventory.GpuDriver)
        };
        AddMetricTiles(GpuPanel, gpuTiles, 2);
        AttachCopyMenu(GpuPanel, () => NormalizeText(_snapshot.GpuName), BuildGpuCopyDetails);
    }

    private void RenderPhysicalDisks()
    {
        // Clearing the memoised cards forces the next GetUserDriveCards call to rebuild them from
        // the current data.
        _driveCardsCache = null;
        PhysicalDisksPanel.Children.Clear();

        // Any of the three disk-related loading flags shows the placeholder card instead of
        // partial results.
        if (_physicalDisksLoading || _smartDataLoading || _physicalDisksRefreshing)
        {
            PhysicalDisksPanel.Children.Add(CreateEmptyCard("Определяем накопители…"));
            return;
        }

        // No cards after loading is shown as a detection failure with a suggestion to refresh.
        var cards = BuildDiskCards(false);

        if (cards.Count == 0)
        {
            PhysicalDisksPanel.Children.Add(CreateEmptyCard("Накопители не удалось определить. Windows могла не ответить на запрос. Попробуйте обновить проверку."));
            return;
        }

        var index = 0;
        foreach (var disk in cards)
        {
            // Cards get keys "d0", "d1" and so on. The index advances even when
            // CreatePhysicalDiskCard returns null, so each key stays tied to the disk's position
            // in the list.
            var card = CreatePhysicalDiskCard(disk, "d" + index.ToString(CultureInfo.InvariantCulture));
            if (card != null)
            {
                PhysicalDisksPanel.Children.Add(card);
            }

            index++;
        }
    }

    private void RenderLogicalDisks()
    {
        LogicalDisksPanel.Children.Clear();

        // The empty check uses the full inventory. If GetUserRelevantLogicalDisks filters
        // everything out, the panel is left with no children.
        if (_inventory.LogicalDisks.Count == 0)
        {
            LogicalDisksPanel.Children.Add(CreateEmptyCard("Разделы Windows не найдены."));
            return;
        }

        var shownDisks = GetUserRelevantLogicalDisks();
        foreach (var drive in shownDisks)
        {
            LogicalDisksPanel.Children.Add(CreateLogicalDiskCard(drive));
        }
    }

    private void RenderOverallStatus()
    {
        // Disk-only mode takes its badge from the drive verdict, but the remarks button follows
        // the same rule as the full view.
        if (IsDiskOnlyMode)
        {
            RenderDisksOnlyStatus();
            ShowRemarksButton.Visibility = _remarks.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            return;
        }

        // In the full view, the badge colours and text follow _overallStatus alone: Critical, then
        // Warning, and anything else counts as normal.
        if (_overallStatus == DiagnosticStatus.Critical)
        {
            OverallBadge.Background = BrushFrom("#FFF0F0");
            OverallBadge.BorderBrush = BrushFrom("#F2B8B5");
            OverallBadgeText.Foreground = BrushFrom("#B42318");
            OverallBadgeText.Text = LocalizationService.LocalizeStructured("Требует внимания");
        }
        else if (_overallStatus == DiagnosticStatus.Warning)
        {
            OverallBadge.Background = BrushFrom("#FFF7EC");
            OverallBadge.BorderBrush = BrushFrom("#F3D0A6");
            OverallBadgeText.Foreground = BrushFrom("#B76006");
            OverallBadgeText.Text = LocalizationService.LocalizeStructured("Есть замечания");
        }
        else
        {
            OverallBadge.Background = BrushFrom("#F7FBF7");
            OverallBadge.BorderBrush = BrushFrom("#CDE9D0");
            OverallBadgeText.Foreground = BrushFrom("#237A3B");
            OverallBadgeText.Text = LocalizationService.LocalizeStructured("Нормально");
        }

        // The remarks button is hidden when there is nothing to show.
        ShowRemarksButton.Visibility = _remarks.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void RenderDisksOnlyStatus()
    {
        string text;
        string background;
        string border;
        string foreground;

        // While SMART or live hardware data is still loading, the badge stays neutral grey.
        if (_smartDataLoading || _liveHardwareLoading)
        {
            text = "Проверяем накопители…";
            background = "#F4F5F7";
            border = "#E2E5E9";
            foreground = "#667085";
        }
        else
        {
            // The verdict starts from the drive summary and is then adjusted by the worst
            // free-space state.
            var summary = GetDrivesSummary();
            var verdict = summary.Verdict;
            var spaceSeverity = GetWorstFreeSpaceState().Severity;
            // Free-space severity can only raise the SMART verdict. A critical one turns Ok or
            // Notice into Problem; a warning turns NoData or Ok into Notice. Critical and Problem
            // are never lowered.
            if (spaceSeverity >= DiagnosticSeverity.Critical && (summary.Verdict == DriveVerdict.Notice || summary.Verdict == DriveVerdict.Ok))
            {
                verdict = DriveVerdict.Problem;
            }
            else if (spaceSeverity >= DiagnosticSeverity.Warning && (verdict == DriveVerdict.NoData || verdict == DriveVerdict.Ok))
            {
                verdict = DriveVerdict.Notice;
            }

            // For example, Ok with critical free space becomes Problem, and NoData with critical
            // free space becomes Notice through the second branch. The label and colours are taken
            // from the adjusted verdict, and any unlisted verdict gets grey.
            text = DrivesSummary.LabelOf(verdict);
            (background, border, foreground) = verdict switch
            {
                DriveVerdict.Critical => ("#FDECEA", "#E8A19B", "#912018"),
                DriveVerdict.Problem => ("#FFF0F0", "#F2B8B5", "#B42318"),
                DriveVerdict.Notice => ("#FFF7EC", "#F3D0A6", "#B76006"),
                DriveVerdict.Ok => ("#F7FBF7", "#CDE9D0", "#237A3B"),
                _ => ("#F4F5F7", "#E2E5E9", "#667085")
            };
        }

        OverallBadge.Background = BrushFrom(background);
        OverallBadge.BorderBrush = BrushFrom(border);
        OverallBadgeText.Foreground = BrushFrom(foreground);
        OverallBadgeText.Text = LocalizationService.LocalizeStructured(text);
    }

    private string BuildSystemStatusLabel()
    {
        // ActivationText is checked against the two placeholder texts, ignoring case, before
        // IsActivated is trusted. Only an IsActivated of false reports "не выполнена"; any other
        // value reports activated.
        if (_windowsStatus.ActivationText.Equals("проверяем", StringComparison.OrdinalIgnoreCase))
        {
            return "Проверяем активацию";
        }

        if (_windowsStatus.ActivationText.Equals("нет данных", StringComparison.OrdinalIgnoreCase))
        {
            return "Активация: нет данных";
        }

        return _windowsStatus.IsActivated == false ? "Активация: не выполнена" : "Активация: выполнена";
    }

    private string BuildServicesSummary()
    {
        if (_servicesLoading)
        {
            return "Проверяем ключевые службы Windows…";
        }

        if (_serviceChecks.Count == 0)
        {
            return "Ключевые службы: нет данных";
        }

        // Issue counts map to three levels: 0 is fine, 1 or 2 means remarks, and 3 or more needs
        // attention. BuildServicesStatusLabel uses the same limits, and both must change together.
        int issues = _serviceChecks.Count(x => x.IsIssue);
        if (issues == 0)
        {
            return "Ключевые службы: в порядке\nОсновные службы работают";
        }

        return issues < 3
            ? $"Ключевые службы: есть замечания\nПроблемных: {issues}"
            : $"Ключевые службы: требует внимания\nПроблемных: {issues}";
    }

    private string BuildServicesStatusLabel()
    {
        if (_servicesLoading)
        {
            return "Проверяем";
        }

        if (_serviceChecks.Count == 0)
        {
            return "Нет данных";
        }

        int issues = _serviceChecks.Count(x => x.IsIssue);
        // Same limits as BuildServicesSummary, so the card text and its status label always agree.
        return issues == 0 ? "В порядке" : issues < 3 ? "Есть замечания" : "Требует внимания";
    }

    private string BuildRemarksSummary()
    {
        if (_servicesLoading || _liveHardwareLoading || _smartDataLoading)
        {
            return "Критичных: —\nРекомендаций: собираем";
        }

        // Recommendations are the remarks left after removing the critical ones, clamped at zero.
        // For example, 5 remarks with 2 critical gives 3.
        var critical = _criticalRemarksCount;
        var recommendations = Math.Max(0, _remarks.Count - critical);
        return $"Критичных: {critical}\nРекомендаций: {recommendations}";
    }

    private string BuildRemarksStatusLabel()
    {
        if (_servicesLoading || _liveHardwareLoading || _smartDataLoading)
        {
            return "Сбор данных";
        }

        if (_remarks.Count == 0)
        {
            return "Замечаний нет";
        }

        // Any critical remark outranks plain remarks in the label.
        return _criticalRemarksCount > 0 ? "Есть критичные" : "Есть замечания";
    }

    private IReadOnlyList<DriveDiagnosis> GetUserDriveDiagnoses()
    {
        return GetUserDriveCards().Select(x => x.Diagnosis).ToList();
    }

    private IReadOnlyList<PhysicalDriveCardModel> GetUserDriveCards()
    {
        // The cache is valid only while the inventory, snapshot and SMART report are the same
        // object instances used to build it. Replacing any of them rebuilds the cards; changing
        // one in place does not.
        if (_driveCardsCache != null
            && ReferenceEquals(_driveDiagnosesInventory, _inventory)
            && ReferenceEquals(_driveDiagnosesSnapshot, _snapshot)
            && ReferenceEquals(_driveDiagnosesSmart, _smartctlReport))
        {
            return _driveCardsCache;
        }

        // Entries without a card model are dropped, so diagnoses and summaries count only disks
        // that produced a card.
        var cards = BuildDiskCards(false)
            .Where(x => x.Card != null)
            .Select(x => x.Card!)
            .ToList();

        // The three source references are recorded together with the cards, so the check above can
        // detect a replacement.
        _driveDiagnosesInventory = _inventory;
        _driveDiagnosesSnapshot = _snapshot;
        _driveDiagnosesSmart = _smartctlReport;
        _driveCardsCache = cards;
        return cards;
    }

    private DrivesSummary GetDrivesSummary()
    {
        // Diagnoses come through the card cache, so several labels built in one render pass share
        // one card build.
        return DrivesSummary.Build(GetUserDriveDiagnoses());
    }

    private string BuildHardwareSummary()
    {
        if (_liveHardwareLoading)
        {
            return "Железо: собираем данные\nНакопители: собираем данные\nSMART: ожидаем";
        }

        // Hardware severity, the drive summary and the SMART label each add one line of the
        // three-line tile.
        var severity = GetHardwareSeverity();
        var drivesSummary = GetDrivesSummary();
        var hardwareText = MapHardwareSummaryLabel(severity);
        // At Normal severity or below, the label notes that the CPU temperature sensor gave no value
        // rather than claiming everything is fully fine.
        if (severity <= DiagnosticSeverity.Normal && !_snapshot.CpuTemperature.IsAvailable)
        {
            // For example, Normal severity with no CPU temperature value reads "в порядке,
            // температура процессора не измерена".
            hardwareText = "в порядке, температура процессора не измерена";
        }

        return string.Join(Environment.NewLine,
            "Железо: " + hardwareText,
            "Накопители: " + drivesSummary.TileText,
            "SMART: " + BuildSmartSummaryLabel());
    }

    private string BuildSmartSummaryLabel()
    {
        var diagnoses = GetUserDriveDiagnoses();
        // A technical fault on any drive takes priority over how much SMART data was available.
        if (diagnoses.Any(x => x.HasTechnicalFault))
        {
            return "есть проблемы";
        }

        // SMART counts as unavailable when smartctl is missing, no drives were diagnosed, or no
        // diagnosis is scorable. When some but not all are scorable, it is partial; for example, 3
        // drives with one unscorable give "частично доступен".
        if (_smartctlReport.IsMissingExecutable || diagnoses.Count == 0 || diagnoses.All(x => !x.Scorable))
        {
            return "недоступен";
        }

        return diagnoses.Any(x => !x.Scorable) ? "частично доступен" : "доступен";
    }

    private string BuildHardwareStatusLabel()
    {
        // Unlike BuildHardwareSummary, this label also waits for SMART data, because disk severity
        // depends on it.
        if (_liveHardwareLoading || _smartDataLoading)
        {
            return "Сбор данных";
        }

        // Both severities are computed before comparing, so the worse of disk and hardware sets
        // the label.
        var diskSeverity = GetDiskSeverity();
        var hardwareSeverity = GetHardwareSeverity();
        // Critical severity on either side means attention, and Warning means remarks; the worse of
        // disk and hardware wins.
        if (diskSeverity >= DiagnosticSeverity.Critical || hardwareSeverity >= DiagnosticSeverity.Critical)
        {
            return "Требует внимания";
        }

        if (diskSeverity >= DiagnosticSeverity.Warning || hardwareSeverity >= DiagnosticSeverity.Warning)
        {
            return "Есть замечания";
        }

        return "В порядке";
    }
}

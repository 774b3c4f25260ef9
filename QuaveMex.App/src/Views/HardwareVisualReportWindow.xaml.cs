/*
 * Builds the text and WPF content of a hardware report from fields shared across the class: a live
 * metrics snapshot, a hardware inventory, Windows status, service checks and SMART results.
 * BuildRemarks compares those fields with fixed thresholds and passes each finding to AddRemark.
 * AddRemark drops duplicates and only ever raises a shared overall status from Normal to Warning
 * or Critical. The Build…Label and Build…Summary methods turn the same data into short multi-line
 * texts and status words, while the Create… and Add… methods build borders, panels and text blocks
 * in code, sending each visible string through L. The copy helpers assemble plain-text details
 * that a context menu puts on the clipboard.
 */
using QuaveMex.App.Services;
using Microsoft.Win32;
using System.Management;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using QuaveMex.App.Services.Smart;
using QuaveMex.App.Localization;
using QuaveMex.App.Services.Hardware;
using static QuaveMex.App.Services.Hardware.HardwareHealthRules;
using QuaveMex.App.Views.Controls;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
namespace QuaveMex.App.Views;

public partial class HardwareVisualReportWindow : Window
{
    /// <summary>
    /// Rebuilds the remark list from scratch. The list, the critical count and the status must be
    /// reset first, because AddRemark only ever raises the status; without the reset, a Critical
    /// status from an earlier run would persist. The drive card cache field is also cleared so it
    /// is not carried over into this run.
    /// </summary>
    private void BuildRemarks()
    {
        _driveCardsCache = null;
        _remarks.Clear();
        _criticalRemarksCount = 0;
        _overallStatus = DiagnosticStatus.Normal;

        // Only an explicit false counts, so if the property allows null, an unknown activation
        // state adds no remark.
        if (_windowsStatus.IsActivated == false)
            AddRemark("Windows не активирована.", critical: true);

        // The sanitizer returns the GPU name together with an optional driver note, and only a
        // non-blank note becomes a remark, always non-critical.
        var gpu = DisplayTextSanitizer.SanitizeGpuName(_snapshot.GpuName, _inventory.GpuDriver);
        if (!string.IsNullOrWhiteSpace(gpu.DriverNote))
            AddRemark(gpu.DriverNote!, false);

        // Every flagged service check is critical, so a single failing check is enough to set the
        // overall status to Critical.
        foreach (var check in _serviceChecks.Where(x => x.IsIssue))
            AddRemark(check.RemarkText, critical: true);

        // CPU temperature gives a remark from 85 degrees and becomes critical from 95: a reading
        // of 90 adds a warning remark, while 96 adds a critical one.
        var cpuTemp = ParseTemperature(_snapshot.CpuTemperature.Value);
        if (cpuTemp >= 85d)
            AddRemark($"Температура CPU в простое высокая: {SafeMetric(_snapshot.CpuTemperature)}. Рекомендуется проверить охлаждение.", cpuTemp >= 95d);

        // GPU temperature uses lower cut-offs than the CPU: a remark from 80 degrees, critical
        // from 90.
        var gpuTemp = ParseTemperature(_snapshot.GpuTemperature.Value);
        if (gpuTemp >= 80d)
            AddRemark($"Температура GPU повышена: {SafeMetric(_snapshot.GpuTemperature)}.", gpuTemp >= 90d);

        // RAM use from 80 % adds a remark that is never critical. The 0.# format drops a zero
        // decimal, so 80 prints as "80" and 83.24 as "83.2".
        var ramUsage = ParsePercent(_snapshot.RamUsage.Value);
        if (ramUsage >= 80d)
            AddRemark($"RAM сейчас занята на {ramUsage:0.#}%. Если это не связано с вашими задачами, проверьте браузер, монтажные программы и автозагрузку.");

        // CPU load adds a non-critical remark from 75 %.
        var cpuLoad = ParsePercent(_snapshot.CpuLoad.Value);
        if (cpuLoad >= 75d)
            AddRemark($"CPU сейчас активно используется: {cpuLoad:0.#}%. Если вы не запускали тяжёлые задачи, проверьте фоновые процессы.");

        // GPU load triggers at the much lower level of 40 %, and is also never critical.
        var gpuLoad = ParsePercent(_snapshot.GpuLoad.Value);
        if (gpuLoad >= 40d)
            AddRemark($"GPU сейчас активно используется: {gpuLoad:0.#}%. Если вы ничего не запускали, проверьте браузер, монтажные программы или фоновые приложения.");

        foreach (var drive in GetUserRelevantLogicalDisks())
        {
            // GetFreeSpaceState grades each partition, and anything below Warning is skipped, so
            // only low-space partitions reach the three messages below. The system-disk message is
            // tested first and wins even at Critical, as long as at least 8 % remains and the free
            // bytes are above zero. For example, a system disk with 20 GB free at 10 % gets the
            // soft message, while one below 8 % falls through to the percent-based critical
            // message.
            var free = GetFreeSpaceState(drive);
            if (free.Severity < DiagnosticSeverity.Warning)
                continue;

            // Системный диск с менее чем 25 ГБ — предупреждение
            if (IsSystemDisk(drive) && drive.FreeBytes > 0d && drive.FreeBytes < SystemDiskLowBytes && drive.FreePercent >= 8d)
                AddRemark($"На системном диске C осталось только {FormatBytes(drive.FreeBytes)} свободного места. Желательно освободить место заранее.");
            else if (free.Severity >= DiagnosticSeverity.Critical)
                AddRemark($"На диске {drive.Letter} критично мало свободного места: {drive.FreePercent:0.#}%.", critical: true);
            else
                AddRemark($"На диске {drive.Letter} мало свободного места: {drive.FreePercent:0.#}%.");
        }

        // Drive health remarks are held back while SMART or live hardware data is still loading,
        // so a half-loaded state raises no drive warnings. They appear only when this method runs
        // with both flags cleared.
        if (!_smartDataLoading && !_liveHardwareLoading)
        {
            var drives = GetUserDriveCards();

            foreach (var drive in drives)
            {
                // Each issue at Warning or above yields two remarks: the titled finding and its
                // action text. Only the finding can be critical. Because AddRemark drops exact
                // duplicates, an action text shared by several drives is listed once.
                foreach (var issue in drive.Issues.Where(x => x.Level >= DriveLevel.Warning))
                {
                    AddRemark($"Накопитель {drive.Name}: {issue.Title}", issue.Level >= DriveLevel.Critical);
                    AddRemark(issue.Action);
                }
            }

            // A single drive without SMART data is enough to add this note. Like every
            // non-critical remark, it lifts the status to at least Warning.
            if (drives.Any(x => x.Diagnosis.Verdict == DriveVerdict.NoData))
                AddRemark("Для части накопителей нет данных SMART: их состояние не проверено.");
        }
    }

    /// <summary>
    /// Blank text is ignored, and an exact ordinal duplicate is dropped together with its critical
    /// flag, so a repeated remark never counts twice. The status moves only upward: a critical
    /// remark sets Critical, and any other remark sets Warning unless Critical is already set.
    /// </summary>
    private void AddRemark(string text, bool critical = false)
    {
        if (string.IsNullOrWhiteSpace(text))
            return;

        if (_remarks.Any(x => string.Equals(x, text, StringComparison.Ordinal)))
            return;

        _remarks.Add(text);
        if (critical)
        {
            _criticalRemarksCount++;
            _overallStatus = DiagnosticStatus.Critical;
        }
        else if (_overallStatus != DiagnosticStatus.Critical)
        {
            _overallStatus = DiagnosticStatus.Warning;
        }
    }

    /// <summary>
    /// Maps the combined CPU, GPU and drive temperature severity through ThermalLabelOf, the same
    /// helper the temperature summary uses for the hottest drive.
    /// </summary>
    private string BuildHardwareThermalLabel()
    {
        return ThermalLabelOf(GetThermalSeverity());
    }

    /// <summary>
    /// Depends on the drive verdict alone. Critical or above reads "needs attention", Warning reads
    /// "has remarks", and any lower severity reads "normal".
    /// </summary>
    private string BuildDiskHealthLabel()
    {
        var disk = GetDiskSeverity();
        if (disk >= DiagnosticSeverity.Critical)
            return "требует внимания";
        if (disk >= DiagnosticSeverity.Warning)
            return "есть замечания";
        return "нормально";
    }

    /// <summary>
    /// A blank version, or the literal "no data" placeholder, is treated as absent, and its line is
    /// omitted. A blank caption falls back to "Windows 11". The build and activation lines are
    /// always present; a null activation text shows "no data".
    /// </summary>
    private string BuildWindowsTitle()
    {
        var caption = SanitizeWindowsCaption(_windowsStatus.ProductName);
        var version = string.IsNullOrWhiteSpace(_windowsStatus.DisplayVersion) || _windowsStatus.DisplayVersion.Equals("нет данных", StringComparison.OrdinalIgnoreCase)
            ? string.Empty
            : _windowsStatus.DisplayVersion;
        var build = BuildWindowsBuildDisplay(_windowsStatus.BuildNumber, _windowsStatus.Ubr);

        if (string.IsNullOrWhiteSpace(caption))
            caption = "Windows 11";

        var lines = new List<string> { caption };
        if (!string.IsNullOrWhiteSpace(version))
            lines.Add("Версия: " + version);
        lines.Add("Build: " + build);
        lines.Add("Активация: " + (_windowsStatus.ActivationText ?? "нет данных"));
        return string.Join(Environment.NewLine, lines);
    }

    private string BuildTemperatureSummary()
    {
        // A drive temperature of 0 or less counts as no reading. GetMaxDiskTemperature returns 0
        // when no SMART disk is listed, so the line then shows "no data" instead of a zero-degree
        // label.
        var diskTemp = GetMaxDiskTemperature();
        var diskState = diskTemp > 0
            ? $"{FormatTemperature(diskTemp)} — {ThermalLabelOf(GetDiskTemperatureSeverity())}"
            : "нет данных";

        return string.Join(Environment.NewLine,
        [
            $"CPU: {SafeMetric(_snapshot.CpuTemperature)} — {BuildTemperatureStateLabel(ParseTemperature(_snapshot.CpuTemperature.Value))}",
            $"GPU: {SafeMetric(_snapshot.GpuTemperature)} — {BuildTemperatureStateLabel(ParseTemperature(_snapshot.GpuTemperature.Value))}",
            $"Самый горячий диск: {diskState}"
        ]);
    }

    /// <summary>
    /// Only a severity exactly equal to Warning gives "heating"; anything else below Critical reads
    /// Normal.
    /// </summary>
    private string BuildTemperatureStatusLabel()
    {
        var thermal = GetThermalSeverity();
        if (thermal >= DiagnosticSeverity.Critical)
            return "Требует внимания";

        if (thermal == DiagnosticSeverity.Warning)
            return "Есть нагрев";

        return "Нормально";
    }

    /// <summary>
    /// Only CPU load gets a worded label through BuildLoadLabel. RAM and GPU show the raw
    /// percentage, with one optional decimal: 62.5 prints as "62.5%" and 40 as "40%".
    /// </summary>
    private string BuildResourcesSummary()
    {
        var cpuLoad = ParsePercent(_snapshot.CpuLoad.Value);
        var ramUsage = ParsePercent(_snapshot.RamUsage.Value);
        var gpuLoad = ParsePercent(_snapshot.GpuLoad.Value);

        return string.Join(Environment.NewLine,
        [
            $"CPU: {BuildLoadLabel(cpuLoad)}",
            $"RAM: {ramUsage:0.#}% занято",
            $"GPU: {gpuLoad:0.#}% активность"
        ]);
    }

    /// <summary>
    /// Driven by RAM alone, with stricter cut-offs than the remarks: above 75 % needs attention and
    /// above 60 % a remark. So 70 % shows a remark here while BuildRemarks, starting at 80 %, adds
    /// nothing.
    /// </summary>
    private string BuildResourcesStatusLabel()
    {
        var ramUsage = ParsePercent(_snapshot.RamUsage.Value);
        if (ramUsage > 75d)
            return "Требует внимания";

        if (ramUsage > 60d)
            return "Есть замечание";

        return "Нормально";
    }

    /// <summary>
    /// Counts the cards returned by BuildDiskCards(false), and the same user-relevant partitions
    /// that the free-space remarks walk through.
    /// </summary>
    private string BuildDiskSummary()
    {
        var physicalDiskCount = BuildDiskCards(false).Count;
        var logicalDiskCount = GetUserRelevantLogicalDisks().Count();

        return string.Join(Environment.NewLine,
        [
            $"{physicalDiskCount} физических дисков",
            $"{logicalDiskCount} разделов",
            $"SMART {BuildSmartAvailabilityText()}",
            "Свободное место: " + BuildFreeSpaceSummaryLabel()
        ]);
    }

    /// <summary>
    /// Free space affects this label only at Critical. A mere low-space warning does not produce
    /// "has remarks"; that text follows the drive verdict alone.
    /// </summary>
    private string BuildDiskStatusLabel()
    {
        if (GetDiskSeverity() >= DiagnosticSeverity.Critical || GetWorstFreeSpaceState().Severity >= DiagnosticSeverity.Critical)
            return "Требует внимания";

        if (GetDiskSeverity() == DiagnosticSeverity.Warning)
            return "Есть замечания";

        return "Нормально";
    }

    /// <summary>
    /// Checks run in priority order: still loading, then a missing executable, then partial
    /// availability. Only after those does the disk count decide, so a report with no disks and
    /// neither flag reads as unavailable.
    /// </summary>
    private string BuildSmartAvailabilityText()
    {
        if (_smartDataLoading) return "проверяем";
        if (_smartctlReport.IsMissingExecutable) return "недоступен";
        if (_smartctlReport.HasPartialAvailability) return "частично доступен";
        return _smartctlReport.Disks.Count > 0 ? "доступен" : "недоступен";
    }

    /// <summary>
    /// Blank and "no data" module strings are discarded first. One valid string with a higher
    /// module count gives "2 модуля — X". Several valid strings that are all equal, ignoring case,
    /// collapse to "N× X"; two identical strings give "2× X". Otherwise the first two distinct
    /// strings are joined with a bullet. With no valid strings, only the module count or a no-data
    /// text remains.
    /// </summary>
    private string BuildRamHeader()
    {
        var validModules = _inventory.RamModules
            .Select(NormalizeText)
            .Where(x => !string.IsNullOrWhiteSpace(x) && !x.Equals("нет данных", StringComparison.OrdinalIgnoreCase))
            .ToList();

        if (validModules.Count == 1)
            return _inventory.RamModuleCount > 1 ? $"{_inventory.RamModuleCount} модуля — {validModules[0]}" : validModules[0];

        if (validModules.Count > 1)
        {
            var groups = validModules.GroupBy(x => x, StringComparer.OrdinalIgnoreCase).OrderByDescending(x => x.Count()).ToList();
            return groups.Count == 1
                ? $"{groups[0].Count()}× {groups[0].Key}"
                : string.Join(" • ", validModules.Distinct(StringComparer.OrdinalIgnoreCase).Take(2));
        }

        if (_inventory.RamModuleCount == 1)
            return "1 модуль памяти";

        return _inventory.RamModuleCount > 0 ? $"{_inventory.RamModuleCount} модуля памяти" : "Модули памяти: нет данных";
    }

    /// <summary>
    /// Returns the inventory's maximum clock text only when both it and the live clock parse to
    /// positive MHz and the live clock does not exceed it. For example, a maximum of 4600 with a
    /// current 4800 returns null, so callers never receive a maximum that the live reading already
    /// beats.
    /// </summary>
    private string? BuildReliableMaxClock()
    {
        var maxClock = ParseFrequencyMHz(_inventory.CpuMaxClockText);
        var currentClock = ParseFrequencyMHz(_snapshot.CpuClock.Value);
        if (maxClock <= 0 || currentClock <= 0)
            return null;

        return maxClock < currentClock ? null : _inventory.CpuMaxClockText;
    }

    /// <summary>
    /// Each card is a fixed 270 wide and stacks title, value and subtitle, each passed through L.
    /// Cards are appended to SummaryCardsPanel in the order this method is called.
    /// </summary>
    private void AddSummaryCard(string title, string value, string subtitle)
    {
        var border = new Border
        {
            Width = 270,
            MinHeight = 118,
            CornerRadius = new CornerRadius(12),
            Background = Brushes.White,
            BorderBrush = BrushFrom("#E4E6E9"),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(14),
            Margin = new Thickness(0, 0, 12, 12)
        };

        var stack = new StackPanel();
        stack.Children.Add(new TextBlock
        {
            Text = L(title),
            FontWeight = FontWeights.SemiBold,
            Foreground = BrushFrom("#151515"),
            FontSize = 14
        });
        stack.Children.Add(new TextBlock
        {
            Text = L(value),
            Foreground = BrushFrom("#151515"),
            FontSize = 13.5,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 0)
        });
        stack.Children.Add(new TextBlock
        {
            Text = L(subtitle),
            Foreground = BrushFrom("#60646B"),
            FontSize = 12,
            Margin = new Thickness(0, 5, 0, 0)
        });

        border.Child = stack;
        SummaryCardsPanel.Children.Add(border);
    }

    /// <summary>
    /// Places the icon and title side by side, with the wrapping subtitle below. High-quality
    /// bitmap scaling makes the image resample smoothly when it is drawn at 38×38.
    /// </summary>
    private void AddResourceCardHeader(Panel panel, string title, string subtitle, string iconPath)
    {
        var header = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
        var row = new StackPanel { Orientation = Orientation.Horizontal };

        var icon = new Image
        {
            Source = LoadImage(iconPath),
            Width = 38,
            Height = 38,
            Margin = new Thickness(0, 0, 10, 0),
            Stretch = Stretch.Uniform
        };
        RenderOptions.SetBitmapScalingMode(icon, BitmapScalingMode.HighQuality);
        row.Children.Add(icon);

        row.Children.Add(new TextBlock
        {
            Text = L(title),
            FontSize = 22,
            FontWeight = FontWeights.SemiBold,
            Foreground = BrushFrom("#151515"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 0, 0)
        });

        header.Children.Add(row);
        header.Children.Add(new TextBlock
        {
            Text = L(subtitle),
            Foreground = BrushFrom("#6B7280"),
            Margin = new Thickness(0, 8, 0, 0),
            TextWrapping = TextWrapping.Wrap
        });

        panel.Children.Add(header);
    }

    /// <summary>
    /// Tiles with a blank value are skipped, so an unavailable metric leaves no empty box. A
    /// columns value of 2 gives 156-wide tiles, and any other value gives 112. The WrapPanel then
    /// fits as many tiles per row as the panel width allows, and it is added to the panel even when
    /// no tile remains.
    /// </summary>
    private void AddMetricTiles(Panel panel, IEnumerable<MetricTile> tiles, int columns)
    {
        var wrap = new WrapPanel();
        var width = columns == 2 ? 156 : 112;

        foreach (var tile in tiles.Where(x => !string.IsNullOrWhiteSpace(x.Value)))
        {
            var border = new Border
            {
                Width = width,
                MinHeight = 82,
                Margin = new Thickness(0, 0, 10, 10),
                Padding = new Thickness(12),
                Background = BrushFrom("#F7F9FB"),
                BorderBrush = BrushFrom("#E2E5E9"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10)
            };

            var stack = new StackPanel();
            stack.Children.Add(new TextBlock
            {
                Text = L(tile.Label),
                Foreground = BrushFrom("#6B7280"),
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap
            });
            stack.Children.Add(new TextBlock
            {
                Text = L(tile.Value),
                Foreground = BrushFrom("#151515"),
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 6, 0, 0),
                TextWrapping = TextWrapping.Wrap
            });

            border.Child = stack;
            wrap.Children.Add(border);
        }

        panel.Children.Add(wrap);
    }

    /// <summary>
    /// Returns null when the disk has no card model, so callers must handle a missing card. The
    /// expanded state is keyed by the normalized name plus the card key and kept in
    /// _expandedDriveCards. A rebuilt card therefore reopens if the user had expanded it, and each
    /// toggle updates that set.
    /// </summary>
    private PhysicalDriveCardView? CreatePhysicalDiskCard(DiskUiInfo disk, string cardKey)
    {
        if (disk.Card is null)
            return null;

        var stableKey = NormalizeKey(disk.Name + "|" + cardKey);

        var card = new PhysicalDriveCardView(disk.Card, L, cardKey, _expandedDriveCards.Contains(stableKey));

        card.DetailsToggled += (_, expanded) =>
        {
            if (expanded)
                _expandedDriveCards.Add(stableKey);
            else
                _expandedDriveCards.Remove(stableKey);
        };

        // Both delegates run when a menu item is clicked, so the copied text reflects the disk at
        // that moment rather than at card creation.
        AttachCopyMenu(card, () => disk.Name, () => BuildDiskCopyDetails(disk));
        return card;
    }

    /// <summary>
    /// Used percent is 100 minus the free percent, clamped to 0–100, so 23.4 % free shows 76.6 %
    /// used. Used bytes are total minus free, never below zero. The free-space state supplies the
    /// bar color, the label text and the label color.
    /// </summary>
    private Border CreateLogicalDiskCard(LogicalDiskSnapshot disk)
    {
        var state = GetFreeSpaceState(disk);
        var usagePercent = Math.Clamp(100d - disk.FreePercent, 0d, 100d);
        var usedBytes = Math.Max(0d, disk.TotalBytes - disk.FreeBytes);
        var usedText = FormatBytes(usedBytes);

        var stack = new StackPanel();
        stack.Children.Add(new TextBlock
        {
            Text = L("Диск " + disk.Letter),
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            Foreground = BrushFrom("#151515")
        });
        stack.Children.Add(new TextBlock
        {
            Text = L($"Свободно: {disk.FreeText} из {disk.TotalText}"),
            Foreground = BrushFrom("#60646B"),
            Margin = new Thickness(0, 6, 0, 0)
        });
        stack.Children.Add(new TextBlock
        {
            Text = L($"Занято: {usedText} из {disk.TotalText}"),
            Foreground = BrushFrom("#151515"),
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 10, 0, 0)
        });

        var bar = new ProgressBar
        {
            Minimum = 0,
            Maximum = 100,
            Value = usagePercent,
            Height = 10,
            Margin = new Thickness(0, 8, 0, 0),
            Foreground = BrushFrom(state.BarColor),
            Background = BrushFrom("#EEF1F4")
        };
        stack.Children.Add(bar);
        stack.Children.Add(new TextBlock
        {
            Text = L($"{disk.FreePercent:0.#}% свободно • {usagePercent:0.#}% занято"),
            Foreground = BrushFrom("#60646B"),
            Margin = new Thickness(0, 8, 0, 0)
        });
        stack.Children.Add(new TextBlock
        {
            Text = L(state.Label),
            Foreground = BrushFrom(state.TextColor),
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 8, 0, 0)
        });

        return new Border
        {
            Width = 320,
            Margin = new Thickness(0, 0, 12, 12),
            Padding = new Thickness(16),
            Background = Brushes.White,
            BorderBrush = BrushFrom("#E2E5E9"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Child = stack
        };
    }

    /// <summary>
    /// Takes the three colors as hex text and converts each through BrushFrom; the message text is
    /// localized and wraps.
    /// </summary>
    private Border CreateInfoBlock(string text, string background, string border, string foreground)
    {
        return new Border
        {
            Background = BrushFrom(background),
            BorderBrush = BrushFrom(border),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(14),
            Child = new TextBlock
            {
                Text = L(text),
                Foreground = BrushFrom(foreground),
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap
            }
        };
    }

    /// <summary>
    /// The auto-width column holds the bullet, and the star column takes the remaining width so
    /// long text wraps beside it.
    /// </summary>
    private UIElement CreateBulletRow(string text, string bulletColor)
    {
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        grid.Children.Add(new TextBlock
        {
            Text = "•",
            FontWeight = FontWeights.SemiBold,
            Foreground = BrushFrom(bulletColor),
            Margin = new Thickness(0, 0, 10, 0)
        });
        var textBlock = new TextBlock
        {
            Text = L(text),
            TextWrapping = TextWrapping.Wrap,
            Foreground = BrushFrom("#151515")
        };
        Grid.SetColumn(textBlock, 1);
        grid.Children.Add(textBlock);

        return grid;
    }

    /// <summary>
    /// Placeholder card with the same 320 width as the partition cards, so it lines up with them in
    /// the same panel.
    /// </summary>
    private Border CreateEmptyCard(string text)
    {
        return new Border
        {
            Width = 320,
            Padding = new Thickness(16),
            Background = BrushFrom("#F9FAFB"),
            BorderBrush = BrushFrom("#E2E5E9"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Child = new TextBlock
            {
                Text = L(text),
                Foreground = BrushFrom("#60646B"),
                TextWrapping = TextWrapping.Wrap
            }
        };
    }

    /// <summary>
    /// ColorConverter.ConvertFromString throws on text it cannot parse. A new brush is created on
    /// every call.
    /// </summary>
    private static SolidColorBrush BrushFrom(string hex) => new((Color)ColorConverter.ConvertFromString(hex));

    /// <summary>The worst of the CPU, the GPU and the hottest of the user's drives.</summary>
    private int GetThermalSeverity()
        => Math.Max(GetDiskTemperatureSeverity(), Math.Max(
            CpuTemperatureSeverity(ParseTemperature(_snapshot.CpuTemperature.Value)),
            GpuTemperatureSeverity(ParseTemperature(_snapshot.GpuTemperature.Value))));

    /// <summary>Hardware is the CPU and GPU temperature and RAM use, at 80 % or more a warning as in the remarks.</summary>
    private int GetHardwareSeverity()
    {
        // An unavailable RAM metric yields Unknown rather than Normal, and RAM never yields
        // Critical. The final Math.Max takes the worst of the RAM severity and the two temperature
        // severities.
        var ram = !_snapshot.RamUsage.IsAvailable ? DiagnosticSeverity.Unknown
            : ParsePercent(_snapshot.RamUsage.Value) >= 80d ? DiagnosticSeverity.Warning
            : DiagnosticSeverity.Normal;
        return Math.Max(ram, Math.Max(
            CpuTemperatureSeverity(ParseTemperature(_snapshot.CpuTemperature.Value)),
            GpuTemperatureSeverity(ParseTemperature(_snapshot.GpuTemperature.Value))));
    }

    /// <summary>The drives' common verdict; free space is judged on its own.</summary>
    private int GetDiskSeverity() => GetDrivesSummary().Verdict switch
    {
        DriveVerdict.Critical or DriveVerdict.Problem => DiagnosticSeverity.Critical,
        DriveVerdict.Notice => DiagnosticSeverity.Warning,
        DriveVerdict.Ok => DiagnosticSeverity.Normal,
        _ => DiagnosticSeverity.Unknown
    };

    /// <summary>
    /// Drives without a temperature reading are excluded, and if none remain the result is Unknown.
    /// Serious or worse maps to Critical, and Warning up to Serious maps to Warning, so one Warning
    /// drive plus one Serious drive gives Critical.
    /// </summary>
    private int GetDiskTemperatureSeverity()
    {
        var levels = GetUserDriveDiagnoses().Select(x => x.TemperatureLevel).Where(x => x != DriveLevel.NoData).ToList();
        if (levels.Count == 0)
            return DiagnosticSeverity.Unknown;

        var worst = levels.Max();
        return worst >= DriveLevel.Serious ? DiagnosticSeverity.Critical
            : worst >= DriveLevel.Warning ? DiagnosticSeverity.Warning
            : DiagnosticSeverity.Normal;
    }

    /// <summary>
    /// Parses each relevant SMART disk's temperature. With no disks, DefaultIfEmpty yields 0, which
    /// the temperature summary treats as no data.
    /// </summary>
    private double GetMaxDiskTemperature()
        => EnumerateUserRelevantSmartDisks().Select(x => ParseTemperature(x.Temperature)).DefaultIfEmpty(0d).Max();

    /// <summary>
    /// MaxBy returns null for an empty sequence, so with no relevant partitions the state of a
    /// default LogicalDiskSnapshot is used instead.
    /// </summary>
    private FreeSpaceState GetWorstFreeSpaceState()
        => GetUserRelevantLogicalDisks().Select(GetFreeSpaceState).MaxBy(x => x.Severity)
           ?? GetFreeSpaceState(new LogicalDiskSnapshot());

    /// <summary>
    /// Any severity outside the three listed ones falls to NoData.
    /// </summary>
    private string BuildFreeSpaceSummaryLabel() => GetWorstFreeSpaceState().Severity switch
    {
        DiagnosticSeverity.Critical => "критично мало",
        DiagnosticSeverity.Warning => "мало места",
        DiagnosticSeverity.Normal => "достаточно",
        _ => NoData
    };

    /// <summary>Right-click menu of a card: copy its name or its details (in the UI language).</summary>
    private static void AttachCopyMenu(FrameworkElement element, Func<string> title, Func<string> details)
    {
        // The headers are localized once, when the menu is built, while the title and details
        // delegates run only on click.
        var copyTitle = new MenuItem { Header = L("Копировать название") };
        copyTitle.Click += (_, _) => CopyText(title());
        var copyDetails = new MenuItem { Header = L("Копировать подробности") };
        copyDetails.Click += (_, _) => CopyText(details());
        element.ContextMenu = new ContextMenu { Items = { copyTitle, copyDetails } };
    }

    /// <summary>
    /// Lines are localized before copying. Clipboard.SetText throws ExternalException when the
    /// clipboard cannot be opened, and catching it keeps a failed copy from reaching the caller.
    /// </summary>
    private static void CopyText(string text)
    {
        try
        {
            Clipboard.SetText(LocalizationService.LocalizeStructuredLines(text));
        }
        catch (System.Runtime.InteropServices.ExternalException)
        {
            // another program holds the clipboard
        }
    }

    /// <summary>
    /// Each line is a "label: value" pair. Live metrics go through SafeMetric, while inventory
    /// texts are used as they are.
    /// </summary>
    private string BuildCpuCopyDetails() => string.Join(Environment.NewLine,
        "CPU: " + NormalizeText(_snapshot.CpuName),
        "Ядра / потоки: " + _inventory.CpuTopology,
        "Загрузка: " + SafeMetric(_snapshot.CpuLoad),
        "Температура: " + SafeMetric(_snapshot.CpuTemperature),
        "Текущая частота: " + SafeMetric(_snapshot.CpuClock),
        "Базовая частота: " + _inventory.CpuBaseClockText,
        "Мощность CPU Package: " + SafeMetric(_snapshot.CpuPackagePower));

    /// <summary>
    /// The fixed lines come first, followed by one "Модуль" line per raw inventory entry. Unlike
    /// BuildRamHeader, this list does not filter out blank or "no data" entries.
    /// </summary>
    private string BuildRamCopyDetails() => string.Join(Environment.NewLine,
        new[]
        {
            "RAM: " + BuildRamHeader(),
            "Всего: " + FormatGb(_snapshot.RamTotalGb),
            "Занято: " + FormatGb(_snapshot.RamUsedGb),
            "Свободно: " + FormatGb(_snapshot.RamAvailableGb),
            "Загрузка RAM: " + SafeMetric(_snapshot.RamUsage),
            "Частота RAM: " + SafeMetric(_snapshot.RamFrequency)
        }.Concat(_inventory.RamModules.Select(x => "Модуль: " + x)));

    /// <summary>
    /// Follows the CPU layout: name and live metrics from the snapshot, and the driver text from
    /// the inventory as it is.
    /// </summary>
    private string BuildGpuCopyDetails() => string.Join(Environment.NewLine,
        "GPU: " + NormalizeText(_snapshot.GpuName),
        "Температура: " + SafeMetric(_snapshot.GpuTemperature),
        "Загрузка: " + SafeMetric(_snapshot.GpuLoad),
        "VRAM: " + SafeMetric(_snapshot.GpuMemory),
        "Мощность GPU: " + SafeMetric(_snapshot.GpuPower),
        "Драйвер: " + _inventory.GpuDriver);
}

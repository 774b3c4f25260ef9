/*
 * Builds the drive cards for the hardware report window by merging Windows physical-disk
 * inventory, sensor readings and smartctl SMART entries. BuildDiskCards runs two passes. The first
 * pass handles Windows disks matched to their sensor and SMART data. The second handles smartctl
 * entries that no Windows disk claimed. Shared key sets keep the passes from producing the same
 * card twice and record which SMART entries were consumed. Each card goes through name resolution,
 * type detection, status text and a card model, and an exception on one disk yields a placeholder
 * card instead of aborting the list.
 */
using System.Globalization;
using System.Management;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using QuaveMex.App.Models;
using QuaveMex.App.Services;
using QuaveMex.App.Services.Hardware;
using QuaveMex.App.Services.Smart;
using static QuaveMex.App.Services.Hardware.HardwareHealthRules;

namespace QuaveMex.App.Views;

public partial class HardwareVisualReportWindow : Window
{
    /// <summary>
    /// Returns the full card list for one refresh; when logRefreshStats is set it also records
    /// source counts into _physicalDisksStats and writes timing notes, including one note per
    /// unmatched smartctl entry.
    /// </summary>
    private List<DiskUiInfo> BuildDiskCards(bool logRefreshStats = false)
    {
        var disks = new List<DiskUiInfo>();
        // Both hidden and excluded collections are rebuilt from scratch on every call, so they
        // always describe only the latest card list.
        _uiHiddenSmartDisks.Clear();
        _excludedUserDisks.Clear();
        var cardKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var matchedSmartKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Inventory disks without a model are dropped, and disks sharing the same normalized model
        // and serial collapse to the first one seen.
        var inventoryDisks = _inventory.PhysicalDisks
            .Where(x => !string.IsNullOrWhiteSpace(x.Model))
            .GroupBy(x => NormalizeKey(x.Model + "|" + x.Serial))
            .Select(x => x.First())
            .ToList();

        // cardIndex only advances for disks that produced a card or failed with an exception; a
        // false return skips the increment through continue, so indexes in debug logs count
        // attempted cards, not inventory entries.
        var cardIndex = 0;
        foreach (var inventoryDisk in inventoryDisks)
        {
            try
            {
                // A false return means the disk was a duplicate key or was excluded as not
                // user-relevant; neither adds a card.
                if (!TryBuildWindowsDiskCard(inventoryDisk, cardKeys, matchedSmartKeys, disks, cardIndex))
                {
                    continue;
                }
            }
            catch (Exception ex)
            {
                // The fallback lookups here repeat the sensor and SMART search so the placeholder
                // still carries the best available display name.
                LogDiskCardBuildFailure(cardIndex, inventoryDisk.Model, inventoryDisk.Serial, null, ex);
                var sensor = FindSensorDisk(inventoryDisk);
                var smart = FindSmartDisk(inventoryDisk);
                var title = ResolveDiskDisplayName(inventoryDisk, sensor, smart);
                disks.Add(CreateFailedDiskCard(title));
            }

            cardIndex++;
        }

        // matchedSmartKeys is final at this point, since only the Windows pass adds to it.
        if (logRefreshStats)
        {
            _physicalDisksStats.SmartctlCount = _smartctlReport.Disks.Count;
            _physicalDisksStats.OhmDiskCount = _snapshot.Disks.Count(d => d.Temperature.IsAvailable);
            LogTimingNote("PhysicalDisks_Windows_Count: " + inventoryDisks.Count);
            LogTimingNote("PhysicalDisks_Smartctl_Count: " + _smartctlReport.Disks.Count);
            LogTimingNote("PhysicalDisks_OHM_Count: " + _physicalDisksStats.OhmDiskCount);
            LogTimingNote("PhysicalDisks_Windows_Timeout: " + (_physicalDisksStats.WindowsTimedOut ? "yes" : "no"));
            LogTimingNote("PhysicalDisks_Windows_Retry: " + (_physicalDisksStats.RetryUsed ? "yes" : "no"));
            LogTimingNote("PhysicalDisks_Matched_Count: " + matchedSmartKeys.Count);

            // Uses the once-per-key log helper, so an unmatched drive that stays unmatched across
            // refreshes is reported only the first time.
            foreach (var smartDisk in _smartctlReport.Disks.Where(x => !matchedSmartKeys.Contains(BuildSmartDiskKey(x))))
            {
                LogExternalDiskMismatchOnce(smartDisk, "not matched to current Windows disks");
            }
        }

        // The index restarts at zero, so indexes logged for smartctl-only cards are counted
        // separately from Windows cards.
        cardIndex = 0;
        // Same filter as the logging loop above; entries whose key a Windows card consumed are
        // skipped, including those consumed by excluded Windows disks.
        foreach (var smartDisk in _smartctlReport.Disks.Where(x => !matchedSmartKeys.Contains(BuildSmartDiskKey(x))))
        {
            try
            {
                if (!TryBuildUnmatchedSmartDiskCard(smartDisk, cardKeys, disks, cardIndex))
                {
                    continue;
                }
            }
            catch (Exception ex)
            {
                // smartDisk is null-checked here because the reports list may hold null entries,
                // which TryBuildUnmatchedSmartDiskCard rejects.
                LogDiskCardBuildFailure(cardIndex, smartDisk?.Model, smartDisk?.Serial, smartDisk?.Device, ex);
                disks.Add(CreateFailedDiskCard(ResolveDiskDisplayName(null, null, smartDisk)));
            }

            cardIndex++;
        }

        // LINQ OrderBy is stable, so the second sort decides the order by PriorityRank and keeps
        // the alphabetical order from the first sort among cards of equal rank.
        return disks
            .OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x.PriorityRank)
            .ToList();
    }

    /// <summary>
    /// Builds a card for one Windows inventory disk and appends it to result; returns false without
    /// adding when the key was already used or the disk is not user-relevant.
    /// </summary>
    private bool TryBuildWindowsDiskCard(
        PhysicalDiskSnapshot inventoryDisk,
        HashSet<string> cardKeys,
        HashSet<string> matchedSmartKeys,
        List<DiskUiInfo> result,
        int index)
    {
        var key = NormalizeKey(inventoryDisk.Model + "|" + inventoryDisk.Serial);
        // The cardKeys set is shared with the unmatched pass. A Windows card added here blocks a
        // later smartctl-only card only if its key happens to match, because that pass builds keys
        // from title, serial and device.
        if (!cardKeys.Add(key))
        {
            return false;
        }

        // Sensor and SMART matches are each optional; every later step accepts null for them.
        var sensor = FindSensorDisk(inventoryDisk);
        var smart = FindSmartDisk(inventoryDisk);
        var userHealthContext = BuildDiskUserHealthContext(inventoryDisk, sensor, smart, isMatchedToWindows: true);
        // An excluded disk still marks its SMART entry as matched below, otherwise the same drive
        // would come back as a smartctl-only card in the second pass.
        if (!DiskUserHealthAnalysisHelper.IsInternalUserRelevantDisk(userHealthContext))
        {
            RegisterExcludedUserDisk(userHealthContext);

            if (smart != null)
            {
                matchedSmartKeys.Add(BuildSmartDiskKey(smart));
            }

            return false;
        }

        if (smart != null)
        {
            matchedSmartKeys.Add(BuildSmartDiskKey(smart));
        }

        // USB state comes from the inventory names, bus and interface first, falling back to the
        // SMART drive kind.
        var isUsbPhysicalDisk = IsUsbPhysicalDisk(inventoryDisk, smart);
        var title = ResolveDiskDisplayName(inventoryDisk, sensor, smart);
        // Temperature precedence: an available sensor reading, then the smartctl temperature text,
        // then the no-data placeholder.
        var tempText = sensor?.Temperature.IsAvailable == true ? sensor.Temperature.Value : !string.IsNullOrWhiteSpace(smart?.Temperature) ? smart.Temperature : "нет данных";
        // A compact USB card replaces the type with a fixed USB label, swaps the icon, and blanks
        // the power-on hours.
        var compactUsbCard = DiskFriendlyNameHelper.IsCompactUsbCard(smart?.DriveKind ?? DriveKind.Unknown, smart?.SmartHealth, isUsbPhysicalDisk);
        var statusText = BuildSmartStatusText(smart, compactUsbCard);
        var typeDetection = DetectDiskType(inventoryDisk, title, smart);
        var smartDisplay = BuildDiskSmartDisplay(typeDetection, smart, compactUsbCard);
        LogDiskCardBuildDebug(index, title, "Windows+smartctl", typeDetection, smart, smartDisplay.ResolvedKind);
        // The kind passed on is the one resolved by the SMART display unless that is Unknown, in
        // which case the raw smartctl kind is used, defaulting to Unknown without SMART data.
        var card = BuildDriveCardModel(
            title,
            compactUsbCard ? "USB / External" : typeDetection.DisplayType,
            smartDisplay.ResolvedKind != DriveKind.Unknown ? smartDisplay.ResolvedKind : smart?.DriveKind ?? DriveKind.Unknown,
            smart,
            tempText,
            inventoryDisk,
            BuildSystemDriveLabel(inventoryDisk, smart));
        // Hours text is empty for compact USB cards or when the SMART health asks to hide that
        // line; otherwise it falls back to a no-data placeholder when blank.
        result.Add(new DiskUiInfo
        {
            Card = card,
            Name = title,
            TypeText = compactUsbCard ? "USB / External" : typeDetection.DisplayType,
            IconPath = compactUsbCard ? PcStateHddIcon : typeDetection.IconPath,
            TemperatureText = NormalizeTemperatureText(tempText),
            SmartText = statusText,
            ResourceText = smartDisplay.ResourceText,
            HoursText = compactUsbCard
                ? string.Empty
                : (smart?.SmartHealth?.HideWrittenLine == true
                        ? string.Empty
                        : (string.IsNullOrWhiteSpace(smart?.PowerOnHoursText) ? "Наработка: нет данных" : smart!.PowerOnHoursText)),
            WrittenText = smartDisplay.WrittenText,
            DetailLines = BuildDiagnosisReportLines(card),
            ExtendedReportLines = StripLegacyConclusions(smartDisplay.ReportLines),
            OverallStatus = card.StatusText,
            StatusColor = LevelColorHex(card.StatusLevel)
        });
        return true;
    }

    /// <summary>
    /// Builds a card for a smartctl entry with no Windows counterpart; such a card has no inventory
    /// data and no system-drive label.
    /// </summary>
    private bool TryBuildUnmatchedSmartDiskCard(
        SmartDiskUiInfo smartDisk,
        HashSet<string> cardKeys,
        List<DiskUiInfo> result,
        int index)
    {
        if (smartDisk == null)
        {
            return false;
        }

        // Not user-relevant entries are both registered as excluded and added to the hidden list.
        var userHealthContext = BuildDiskUserHealthContext(null, null, smartDisk, isMatchedToWindows: false);
        if (!DiskUserHealthAnalysisHelper.IsInternalUserRelevantDisk(userHealthContext))
        {
            RegisterExcludedUserDisk(userHealthContext);
            _uiHiddenSmartDisks.Add(smartDisk);
            return false;
        }

        // The duplicate check compares against every card already in result, which covers the
        // Windows cards and earlier smartctl-only cards of this refresh.
        if (DiskFriendlyNameHelper.ShouldHideUnmatchedSmartDiskFromUi(
                smartDisk.Model,
                smartDisk.Device,
                smartDisk.Serial,
                smartDisk.Temperature,
                smartDisk.SmartHealth,
                smartDisk.IsSmartAvailable) ||
            DiskFriendlyNameHelper.ShouldHideDuplicateRawSmartctlEntry(
                smartDisk.Model,
                smartDisk.Device,
                result.Select(x => (x.Name, x.TypeText))))
        {
            _uiHiddenSmartDisks.Add(smartDisk);
            LogTimingNote(
                "DiskCard_Hidden_Smartctl: device=\"" + ShortenForLog(smartDisk.Device, 60) +
                "\"; model=\"" + ShortenForLog(smartDisk.Model, 60) +
                "\"; reason=raw smartctl device without useful SMART/UI data or duplicate USB card");
            return false;
        }

        var title = ResolveDiskDisplayName(null, null, smartDisk);
        // Unlike the Windows pass, the key includes the resolved title and device path, so two
        // serial-less entries with the same title still get separate cards when their devices
        // differ.
        var key = NormalizeKey(title + "|" + smartDisk.Serial + "|" + smartDisk.Device);
        if (!cardKeys.Add(key))
        {
            return false;
        }

        // An empty snapshot stands in for inventory, so type detection here relies on the SMART
        // kind and the title.
        var typeDetection = DetectDiskType(new PhysicalDiskSnapshot(), title, smartDisk);
        var tempText = !string.IsNullOrWhiteSpace(smartDisk.Temperature) ? smartDisk.Temperature : "нет данных";
        // The USB flag comes from the detected type text, since no inventory bus information
        // exists for these drives.
        var compactUsb = DiskFriendlyNameHelper.IsCompactUsbCard(
            smartDisk.DriveKind,
            smartDisk.SmartHealth,
            typeDetection.DisplayType.Contains("USB", StringComparison.OrdinalIgnoreCase));
        var statusText = compactUsb
            ? DiskSmartUiDisplayHelper.BuildCompactUsbSmartText()
            : BuildSmartStatusText(smartDisk, false);
        var smartDisplay = BuildDiskSmartDisplay(typeDetection, smartDisk, compactUsb);
        LogDiskCardBuildDebug(index, title, "smartctl-only", typeDetection, smartDisk, smartDisplay.ResolvedKind);
        var card = BuildDriveCardModel(
            title,
            compactUsb ? "USB / External" : typeDetection.DisplayType,
            smartDisplay.ResolvedKind != DriveKind.Unknown ? smartDisplay.ResolvedKind : smartDisk.DriveKind,
            smartDisk,
            tempText,
            inventoryDisk: null,
            systemLabel: null);
        // MatchNote tells the user the drive could not be tied to Windows partitions; compact USB
        // cards leave it empty.
        result.Add(new DiskUiInfo
        {
            Card = card,
            Name = title,
            TypeText = compactUsb ? "USB / External" : typeDetection.DisplayType,
            MatchNote = compactUsb ? string.Empty : "Сопоставление с разделами Windows недоступно",
            IconPath = compactUsb ? PcStateHddIcon : typeDetection.IconPath,
            TemperatureText = NormalizeTemperatureText(tempText),
            SmartText = statusText,
            ResourceText = smartDisplay.ResourceText,
            HoursText = compactUsb
                ? string.Empty
                : (string.IsNullOrWhiteSpace(smartDisk.PowerOnHoursText) ? "Наработка: нет данных" : smartDisk.PowerOnHoursText),
            WrittenText = smartDisplay.WrittenText,
            DetailLines = BuildDiagnosisReportLines(card),
            ExtendedReportLines = StripLegacyConclusions(smartDisplay.ReportLines),
            OverallStatus = card.StatusText,
            StatusColor = LevelColorHex(card.StatusLevel)
        });
        return true;
    }

    /// <summary>
    /// True if the inventory model or friendly name looks like USB storage, the bus or interface
    /// mentions USB, or either SMART kind is UsbExternal.
    /// </summary>
    private static bool IsUsbPhysicalDisk(PhysicalDiskSnapshot disk, SmartDiskUiInfo? smartDisk)
    {
        if (DiskFriendlyNameHelper.IsUsbStorageName(disk.Model) ||
            DiskFriendlyNameHelper.IsUsbStorageName(disk.FriendlyName) ||
            disk.BusType.Contains("USB", StringComparison.OrdinalIgnoreCase) ||
            disk.InterfaceType.Contains("USB", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return smartDisk?.DriveKind == DriveKind.UsbExternal ||
               smartDisk?.SmartHealth?.DriveKind == DriveKind.UsbExternal;
    }

    /// <summary>
    /// Accepts any combination of nulls, which the failed-card paths rely on; all naming decisions
    /// are delegated to DiskFriendlyNameHelper.Resolve.
    /// </summary>
    private static string ResolveDiskDisplayName(
        PhysicalDiskSnapshot? inventoryDisk,
        DiskSensorSnapshot? sensorDisk,
        SmartDiskUiInfo? smartDisk)
    {
        // isUsb checks names and bus type, while isExternal checks interface and bus type, so a
        // USB bus sets both.
        var isUsb = inventoryDisk is not null &&
                    (DiskFriendlyNameHelper.IsUsbStorageName(inventoryDisk.Model) ||
                     DiskFriendlyNameHelper.IsUsbStorageName(inventoryDisk.FriendlyName) ||
                     inventoryDisk.BusType.Contains("USB", StringComparison.OrdinalIgnoreCase));
        var isExternal = inventoryDisk?.InterfaceType.Contains("USB", StringComparison.OrdinalIgnoreCase) == true ||
                         inventoryDisk?.BusType.Contains("USB", StringComparison.OrdinalIgnoreCase) == true;

        var context = new DiskFriendlyNameContext
        {
            SmartModel = smartDisk?.Model,
            SmartModelFamily = smartDisk?.ModelFamily,
            SmartDevicePath = smartDisk?.Device,
            WindowsModel = inventoryDisk?.Model,
            WindowsFriendlyName = inventoryDisk?.FriendlyName,
            OhmSensorName = sensorDisk?.Name,
            IsUsb = isUsb || smartDisk?.DriveKind == DriveKind.UsbExternal,
            IsExternal = isExternal,
            SmartUnavailable = smartDisk?.SmartHealth?.SmartUnavailable == true
        };

        return DiskFriendlyNameHelper.Resolve(context);
    }

    /// <summary>
    /// The checks run in a fixed order and the first match wins; the compact USB text takes
    /// precedence over every other state.
    /// </summary>
    private string BuildSmartStatusText(SmartDiskUiInfo? smartDisk, bool compactUsb)
    {
        if (compactUsb)
        {
            return DiskSmartUiDisplayHelper.BuildCompactUsbSmartText();
        }

        // While SMART collection is still running, a missing entry is reported as pending instead
        // of unavailable.
        if (smartDisk == null && _smartDataLoading)
        {
            return "SMART: собираем данные…";
        }

        if (smartDisk == null && _smartctlReport.IsMissingExecutable)
        {
            return "SMART-данные недоступны. Компонент проверки SMART не найден.";
        }

        if (smartDisk == null)
        {
            return "SMART: недоступен для этого накопителя.";
        }

        // A drive whose SMART is flagged unavailable gets the same text as a compact USB card.
        if (smartDisk.SmartHealth?.SmartUnavailable == true)
        {
            return DiskSmartUiDisplayHelper.BuildCompactUsbSmartText();
        }

        var diagnosis = smartDisk.Diagnosis;
        // Only a scorable diagnosis supplies its own status text; otherwise IsFailing decides
        // between a warning and a no-data message.
        if (diagnosis is { Scorable: true })
        {
            return $"SMART: {diagnosis.SmartStatusText}";
        }

        if (smartDisk.IsFailing)
        {
            return "SMART: есть предупреждения";
        }

        return "SMART: нет данных";
    }

    /// <summary>
    /// Maps a drive level to its hex color; any unlisted level falls to the same gray used by
    /// failed cards.
    /// </summary>
    private static string LevelColorHex(DriveLevel level) => level switch
    {
        DriveLevel.Good => "#237A3B",
        DriveLevel.Notice => "#8A6500",
        DriveLevel.Warning => "#B54708",
        DriveLevel.Serious => "#B42318",
        DriveLevel.Critical => "#912018",
        _ => "#667085"
    };

    /// <summary>
    /// Turns a card diagnosis into display lines: the verdict first, then an optional info note,
    /// then either a no-problems line or an indented issue list.
    /// </summary>
    private static List<string> BuildDiagnosisReportLines(PhysicalDriveCardModel card)
    {
        var d = card.Diagnosis;
        var lines = new List<string> { "Заключение: " + d.VerdictText };

        if (!string.IsNullOrWhiteSpace(d.InfoNote))
        {
            lines.Add(d.InfoNote);
        }

        // With no issues, the no-problems line appears only for a scorable diagnosis, so an
        // unscored drive shows just the verdict and note.
        if (d.Issues.Count == 0)
        {
            if (d.Scorable)
            {
                lines.Add("Проблем не обнаружено. Дополнительных действий не требуется.");
            }

            return lines;
        }

        lines.Add("Обнаруженные проблемы:");
        // Each issue gives one severity and title line, followed by optional indented action and
        // explanation lines.
        foreach (var issue in d.Issues)
        {
            lines.Add("  - " + DriveDiagnosisBuilder.SeverityWordOf(issue.Level) + ": " + issue.Title);
            if (!string.IsNullOrWhiteSpace(issue.Action))
            {
                lines.Add("    Что делать: " + issue.Action);
            }

            if (!string.IsNullOrWhiteSpace(issue.Explanation))
            {
                lines.Add("    Пояснение: " + issue.Explanation);
            }
        }

        return lines;
    }

    /// <summary>
    /// Copies lines until the first one starting with either conclusion header, dropping that
    /// header and everything after it; matching is ordinal and case-sensitive.
    /// </summary>
    private static List<string> StripLegacyConclusions(IEnumerable<string> lines)
    {
        var result = new List<string>();
        foreach (var line in lines)
        {
            if (line.StartsWith("Найденные проблемы:", StringComparison.Ordinal))
            {
                break;
            }

            if (line.StartsWith("Итоговые рекомендации:", StringComparison.Ordinal))
            {
                break;
            }

            result.Add(line);
        }

        return result;
    }

    /// <summary>
    /// Gathers SMART, temperature and inventory values into a card input; processingFailed removes
    /// SMART health so the builder works without it.
    /// </summary>
    private static PhysicalDriveCardModel BuildDriveCardModel(
        string title,
        string typeText,
        DriveKind kind,
        SmartDiskUiInfo? smartDisk,
        string tempText,
        PhysicalDiskSnapshot? inventoryDisk,
        string? systemLabel,
        bool processingFailed = false)
    {
        // A parsed temperature of zero or less is treated as missing, giving an Unknown assessment
        // with empty temperature text.
        var tempC = ParseTemperature(tempText);
        var temperature = tempC > 0
            ? SmartTemperatureAssessor.Assess(
                tempC,
                smartDisk?.TemperatureWarningCelsius,
                smartDisk?.TemperatureCriticalCelsius,
                kind)
            : new SmartTemperatureAssessment(null, SmartTemperatureLevel.Unknown, SmartTemperatureSource.None, null, null, string.Empty);

        // Capacity prefers SMART bytes, then a positive inventory size; the fallback text uses the
        // inventory size string unless it is empty or the no-data placeholder.
        return PhysicalDriveCardModelBuilder.Build(new PhysicalDriveCardInput
        {
            Name = title,
            TypeText = typeText,
            Kind = kind,
            Health = processingFailed ? null : smartDisk?.SmartHealth,
            Temperature = temperature,
            TemperatureText = tempC > 0 ? FormatTemperature(tempC) : string.Empty,
            CapacityBytes = smartDisk?.CapacityBytesValue ?? (inventoryDisk is { SizeBytes: > 0 } inv ? inv.SizeBytes : (double?)null),
            CapacityFallbackText = inventoryDisk is { SizeText: { Length: > 0 } size } && !size.Equals("нет данных", StringComparison.OrdinalIgnoreCase) ? size : string.Empty,
            WrittenBytes = smartDisk?.WrittenBytesValue,
            PowerOnHours = smartDisk?.PowerOnHoursValue,
            SystemLabel = systemLabel,
            Attributes = smartDisk?.AttributeRows ?? Array.Empty<DriveAttributeRow>(),
            ProcessingFailed = processingFailed
        });
    }

    /// <summary>
    /// Returns a label only for a system disk with a drive letter whose SMART pairing is
    /// unambiguous, so the label is never attached to a wrongly matched drive.
    /// </summary>
    private string? BuildSystemDriveLabel(PhysicalDiskSnapshot inventoryDisk, SmartDiskUiInfo? smartDisk)
    {
        if (!inventoryDisk.IsSystemDisk || string.IsNullOrWhiteSpace(inventoryDisk.SystemDriveLetter))
        {
            return null;
        }

        if (!IsDiskIdentityUnambiguous(inventoryDisk, smartDisk))
        {
            return null;
        }

        // The letter is trimmed, stripped of a trailing colon and upper-cased, so " c: " becomes
        // "Системный (C:)".
        var letter = inventoryDisk.SystemDriveLetter.Trim().TrimEnd(':').ToUpperInvariant();
        return $"Системный ({letter}:)";
    }

    /// <summary>
    /// Decides whether this inventory disk and its SMART entry can be trusted to be the same drive.
    /// </summary>
    private bool IsDiskIdentityUnambiguous(PhysicalDiskSnapshot inventoryDisk, SmartDiskUiInfo? smartDisk)
    {
        var inventoryModel = NormalizeKey(inventoryDisk.Model);
        // Counts every inventory disk, before deduplication, whose normalized model matches this
        // one.
        var inventoryModelCount = _inventory.PhysicalDisks.Count(x => KeysMatch(inventoryModel, NormalizeKey(x.Model)));

        // Without SMART data, the identity holds when the model is unique or the disk has a
        // serial.
        if (smartDisk == null)
        {
            return inventoryModelCount <= 1 || !string.IsNullOrWhiteSpace(inventoryDisk.Serial);
        }

        // Equal non-empty serials settle it: two identical models with matching serials still
        // return true.
        var serial = NormalizeKey(inventoryDisk.Serial);
        if (!string.IsNullOrWhiteSpace(serial) &&
            NormalizeKey(smartDisk.Serial).Equals(serial, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Without a serial match, the model must occur exactly once on both sides; two inventory
        // disks of one model give false.
        var smartModel = NormalizeKey(smartDisk.Model);
        var smartModelCount = _smartctlReport.Disks.Count(x => KeysMatch(smartModel, NormalizeKey(x.Model)));
        return inventoryModelCount == 1 && smartModelCount == 1;
    }

    /// <summary>
    /// Placeholder card for a disk whose processing threw; its gray color and no-data texts match
    /// the default level color.
    /// </summary>
    private static DiskUiInfo CreateFailedDiskCard(string title) =>
        new()
        {
            Card = BuildDriveCardModel(title, "Накопитель", DriveKind.Unknown, null, string.Empty, null, null, processingFailed: true),
            Name = title,
            TypeText = "Накопитель",
            TemperatureText = "нет данных",
            SmartText = "Не удалось обработать SMART-данные этого накопителя.",
            ResourceText = "SMART: нет данных",
            HoursText = "Наработка: нет данных",
            OverallStatus = "нет данных",
            StatusColor = "#667085"
        };

    /// <summary>
    /// Writes one timing note per card with its index, source, null flags, resolved kind and SMART
    /// health counts, with name and device shortened.
    /// </summary>
    private void LogDiskCardBuildDebug(
        int index,
        string? displayName,
        string source,
        DiskTypeDetection? detection,
        SmartDiskUiInfo? smartDisk,
        DriveKind resolvedKind)
    {
        var health = smartDisk?.SmartHealth;
        LogTimingNote(
            "DiskCard_Build: " +
            $"index={index}; name=\"{ShortenForLog(displayName, 80)}\"; source={source}; " +
            $"detectionNull={(detection is null ? "yes" : "no")}; smartDiskNull={(smartDisk is null ? "yes" : "no")}; " +
            $"resolvedKind={resolvedKind}; health={(health?.HealthPercent?.ToString(CultureInfo.InvariantCulture) ?? "null")}; " +
            $"recommendations={health?.Recommendations?.Count ?? 0}; problems={health?.Problems?.Count ?? 0}; " +
            $"smartctl=\"{ShortenForLog(smartDisk?.Device, 60)}\"");
    }

    /// <summary>
    /// The SMART kind wins, then USB, then what Windows reports about media and bus, then the name;
    /// a drive nothing describes is shown as a plain drive.
    /// </summary>
    private static DiskTypeDetection DetectDiskType(PhysicalDiskSnapshot inventoryDisk, string title, SmartDiskUiInfo? smartDisk)
    {
        // The SMART top-level kind is used when known, otherwise the kind inside the SMART health,
        // otherwise Unknown.
        var smartKind = smartDisk?.DriveKind is { } kind && kind != DriveKind.Unknown ? kind : smartDisk?.SmartHealth?.DriveKind ?? DriveKind.Unknown;
        var hints = DriveInventoryHints.From(inventoryDisk.MediaType, inventoryDisk.BusType, inventoryDisk.InterfaceType, inventoryDisk.SpindleSpeed);
        if (smartKind == DriveKind.UsbExternal || IsUsbPhysicalDisk(inventoryDisk, smartDisk) || hints.IsUsbBus())
            return new DiskTypeDetection("USB / External", PcStateHddIcon, "usb");
        if (smartKind == DriveKind.NvmeSsd)
            return new DiskTypeDetection("NVMe SSD", PcStateNvmeIcon, "smartctl");
        if (smartKind == DriveKind.SataSsd)
            return new DiskTypeDetection("SATA SSD", PcStateSsdIcon, "smartctl");
        if (smartKind == DriveKind.Hdd)
            return new DiskTypeDetection("HDD", PcStateHddIcon, "smartctl");
        // Name matching on the title only applies when neither SMART nor USB decided the type.
        if (hints.IsNvmeBus() || title.Contains("NVMe", StringComparison.OrdinalIgnoreCase))
            return new DiskTypeDetection("NVMe SSD", PcStateNvmeIcon, "windows");
        if (hints.IsSsdMedia() || title.Contains("SSD", StringComparison.OrdinalIgnoreCase))
            return new DiskTypeDetection("SATA SSD", PcStateSsdIcon, "windows");
        if (hints.IsHddMedia())
            return new DiskTypeDetection("HDD", PcStateHddIcon, "windows");
        return new DiskTypeDetection("Накопитель", PcStateHddIcon, "unknown");
    }

    /// <summary>One SMART entry: model with serial, or with the device path when there is no serial.</summary>
    private static string BuildSmartDiskKey(SmartDiskUiInfo smartDisk)
    {
        // An empty serial falls back to the device path, so two serial-less drives of the same
        // model keep distinct keys; both the matched set and the mismatch log use this key.
        var serial = NormalizeKey(smartDisk.Serial);
        return NormalizeKey(smartDisk.Model) + "|" + (serial.Length > 0 ? serial : NormalizeKey(smartDisk.Device));
    }

    /// <summary>
    /// Logs a detection once per model, serial and type combination; if the detected type changes,
    /// the new combination is logged again.
    /// </summary>
    private void LogDiskTypeDetectionOnce(PhysicalDiskSnapshot inventoryDisk, DiskTypeDetection detection)
    {
        if (_diskTypeDetectionLogged.Add(NormalizeKey(inventoryDisk.Model + "|" + inventoryDisk.Serial) + "|" + detection.DisplayType))
        {
            LogTimingNote($"DiskType_Detected: model=\"{ShortenForLog(inventoryDisk.Model, 80)}\"; type={detection.DisplayType}; source={detection.Reason}");
        }
    }

    /// <summary>
    /// _externalDiskLogKeys is not cleared here, so each unmatched SMART key is logged only once
    /// while the window lives.
    /// </summary>
    private void LogExternalDiskMismatchOnce(SmartDiskUiInfo smartDisk, string reason)
    {
        if (_externalDiskLogKeys.Add(BuildSmartDiskKey(smartDisk)))
        {
            LogTimingNote($"PhysicalDisks_Smartctl_Unmatched: device=\"{ShortenForLog(smartDisk.Device, 60)}\"; model=\"{ShortenForLog(smartDisk.Model, 80)}\"; reason={reason}");
        }
    }

    /// <summary>
    /// Joins the card's main texts and diagnosis lines into newline-separated text, skipping blank
    /// entries such as empty hours text on USB cards.
    /// </summary>
    private static string BuildDiskCopyDetails(DiskUiInfo disk)
        => string.Join(Environment.NewLine, new[]
            {
                "Накопитель: " + disk.Name,
                disk.TypeText,
                "Температура: " + disk.TemperatureText,
                "Состояние: " + disk.OverallStatus,
                disk.SmartText,
                disk.ResourceText,
                disk.HoursText,
                disk.WrittenText
            }
            .Concat(disk.DetailLines)
            .Where(x => !string.IsNullOrWhiteSpace(x)));
}

namespace QuaveMex.App.Services.Smart;

/// <summary>
/// Оценка здоровья одного накопителя по ответу smartctl: счётчики, износ, находки и рекомендации.
/// Null в счётчике означает «накопитель его не сообщил», а не ноль.
/// </summary>
public sealed class SmartHealthResult
{
    public DriveKind DriveKind { get; init; }

    /// <summary>SMART не читается: USB-мост, отключённая поддержка или устройство без SMART.</summary>
    public bool SmartUnavailable { get; init; }

    public bool IsVirtualDisk { get; init; }

    /// <summary>Есть ли показатели, по которым можно оценить состояние.</summary>
    public bool HasScorableData { get; init; }

    /// <summary>Почему состояние не оценивается; null, если причина только в недоступности SMART.</summary>
    public string? InsufficientDataMessage { get; init; }

    public bool? SmartPassed { get; init; }

    /// <summary>Для SSD с известным износом — остаток ресурса, иначе оценка по счётчикам.</summary>
    public int? HealthPercent { get; init; }

    public SmartHealthStatus Status { get; init; }

    public SmartInterfaceStatus InterfaceStatus { get; init; }

    /// <summary>Износ SSD известен из проверенного показателя.</summary>
    public bool ResourceKnown { get; init; }

    public int? WearPercentUsed { get; init; }

    public string? WearSource { get; init; }

    public long? ReallocatedSectors { get; init; }
    public long? CurrentPendingSectors { get; init; }
    public long? OfflineUncorrectable { get; init; }
    public long? ReportedUncorrectable { get; init; }
    public long? CommandTimeout { get; init; }
    public long? SpinRetryCount { get; init; }
    public long? EndToEndErrors { get; init; }
    public long? ReallocationEventCount { get; init; }
    public long? UdmaCrcErrors { get; init; }
    public long? MediaErrors { get; init; }
    public int? AvailableSparePercent { get; init; }
    public int? AvailableSpareThresholdPercent { get; init; }
    public int? NvmeCriticalWarning { get; init; }

    /// <summary>Ключи показателей, без которых оценка неполна (reallocated_sectors, nvme.media_errors …).</summary>
    public IReadOnlyList<string> MissingIndicators { get; init; } = Array.Empty<string>();

    public bool IsDataIncomplete => MissingIndicators.Count > 0;

    public IReadOnlyList<SmartFinding> Findings { get; init; } = Array.Empty<SmartFinding>();

    public IReadOnlyList<string> Recommendations { get; init; } = Array.Empty<string>();

    /// <summary>Тексты находок, которые требуют внимания (без примечаний к интерпретации).</summary>
    public IReadOnlyList<string> Problems { get; init; } = Array.Empty<string>();

    /// <summary>Наработка и объём записи не относятся к носителю, когда SMART недоступен или диск виртуальный.</summary>
    public bool HideWrittenLine => SmartUnavailable || IsVirtualDisk;

    /// <summary>«Ресурс: 87 %» для SSD, «Здоровье: 87 %» для остальных; «нет данных», если оценки нет.</summary>
    public string BuildPrimaryMetricLine()
    {
        var isSsd = DriveKind is DriveKind.SataSsd or DriveKind.NvmeSsd;
        var caption = isSsd ? "Ресурс" : "Здоровье";
        return HasScorableData && HealthPercent is { } percent && (!isSsd || ResourceKnown)
            ? $"{caption}: {percent} %"
            : $"{caption}: нет данных";
    }
}

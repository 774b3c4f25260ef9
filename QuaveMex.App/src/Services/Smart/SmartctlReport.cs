namespace QuaveMex.App.Services.Smart;

/// <summary>Один накопитель из ответа smartctl в виде, который читает отчёт о состоянии ПК.</summary>
public sealed class SmartDiskUiInfo
{
    /// <summary>Имя устройства smartctl, например /dev/sda.</summary>
    public string Device { get; init; } = string.Empty;

    public string Model { get; init; } = string.Empty;

    public string ModelFamily { get; init; } = string.Empty;

    public string Serial { get; init; } = string.Empty;

    /// <summary>Температура текстом («35 °C»); пустая, если накопитель её не сообщил.</summary>
    public string Temperature { get; init; } = string.Empty;

    public int? TemperatureWarningCelsius { get; init; }

    public int? TemperatureCriticalCelsius { get; init; }

    public DriveKind DriveKind { get; init; }

    public SmartHealthResult? SmartHealth { get; init; }

    public DriveDiagnosis? Diagnosis { get; init; }

    /// <summary>smartctl ответил SMART-данными.</summary>
    public bool IsSmartAvailable { get; init; }

    /// <summary>Самооценка SMART не пройдена.</summary>
    public bool IsFailing { get; init; }

    public string ResourceText { get; init; } = string.Empty;

    public string WrittenText { get; init; } = string.Empty;

    public string PowerOnHoursText { get; init; } = string.Empty;

    public double? CapacityBytesValue { get; init; }

    public double? WrittenBytesValue { get; init; }

    public double? PowerOnHoursValue { get; init; }

    public IReadOnlyList<DriveAttributeRow> AttributeRows { get; init; } = Array.Empty<DriveAttributeRow>();
}

/// <summary>Итог опроса smartctl для отчёта о состоянии ПК.</summary>
public sealed class SmartctlReport
{
    public List<SmartDiskUiInfo> Disks { get; init; } = new();

    /// <summary>Путь к найденному smartctl; null, если он не найден.</summary>
    public string? ExecutablePath { get; init; }

    public bool IsMissingExecutable { get; init; }

    /// <summary>Часть накопителей не ответила или ответ не разобран.</summary>
    public bool HasPartialAvailability { get; init; }
}

/// <summary>Сохранённый между окнами отчёт smartctl.</summary>
public sealed class SmartctlCacheEntry
{
    public SmartctlReport Report { get; init; } = new();

    /// <summary>Когда отчёт прочитан; по нему решается, не устарел ли он.</summary>
    public DateTime ReadAt { get; init; }
}

namespace QuaveMex.App.Services.Smart;

/// <summary>Результат отображения SMART диска для карточки UI.</summary>
public sealed class DiskSmartDisplayResult
{
    /// <summary>Итоговый тип диска после нормализации.</summary>
    public DriveKind ResolvedKind { get; init; }

    /// <summary>Текст строки ресурса накопителя.</summary>
    public string ResourceText { get; init; } = string.Empty;

    /// <summary>Текст строки записано.</summary>
    public string WrittenText { get; init; } = string.Empty;

    /// <summary>Детальные строки SMART (УДВЗ, CRC и т.п.).</summary>
    public List<string> DetailLines { get; init; } = new();

    /// <summary>Строки блока «Параметры SMART».</summary>
    public List<string> ReportLines { get; init; } = new();
}

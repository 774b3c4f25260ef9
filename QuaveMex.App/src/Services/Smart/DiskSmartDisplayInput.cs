namespace QuaveMex.App.Services.Smart;

/// <summary>Данные SMART диска, из которых строится отображение карточки.</summary>
public sealed class DiskSmartDisplayInput
{
    /// <summary>Готовая строка ресурса; пустая — строка строится из оценки SMART.</summary>
    public string? ResourceText { get; init; }

    /// <summary>Готовая строка «Записано»; пустая — подставляется «нет данных».</summary>
    public string? WrittenText { get; init; }

    public DriveKind DriveKind { get; init; }

    public SmartHealthResult? SmartHealth { get; init; }

    /// <summary>Показывать короткую карточку USB без ресурса и записи.</summary>
    public bool CompactUsbCard { get; init; }
}

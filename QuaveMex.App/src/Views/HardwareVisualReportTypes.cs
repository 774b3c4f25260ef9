using QuaveMex.App.Services.Smart;

namespace QuaveMex.App.Views;

/// <summary>Одна плитка показателя в карточке CPU, RAM или GPU; плитка с пустым значением не рисуется.</summary>
public sealed record MetricTile(string Label, string Value);

/// <summary>Тип накопителя для подписи и иконки карточки и то, по какому признаку он определён.</summary>
public sealed record DiskTypeDetection(string DisplayType, string IconPath, string Reason);

/// <summary>Карточка физического накопителя окна состояния ПК и её строки для подробного отчёта.</summary>
public sealed class DiskUiInfo
{
    public PhysicalDriveCardModel? Card { get; init; }
    public string Name { get; init; } = string.Empty;
    public string TypeText { get; init; } = string.Empty;
    public string MatchNote { get; init; } = string.Empty;
    public string IconPath { get; init; } = string.Empty;
    public string TemperatureText { get; init; } = "нет данных";
    public string SmartText { get; init; } = string.Empty;
    public string ResourceText { get; init; } = string.Empty;
    public string HoursText { get; init; } = string.Empty;
    public string WrittenText { get; init; } = string.Empty;
    public IReadOnlyList<string> DetailLines { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> ExtendedReportLines { get; init; } = Array.Empty<string>();
    public string OverallStatus { get; init; } = string.Empty;
    public string StatusColor { get; init; } = "#667085";

    /// <summary>Order of the cards: the card's own rank, problems first.</summary>
    public int PriorityRank => Card?.PriorityRank ?? 3;
}

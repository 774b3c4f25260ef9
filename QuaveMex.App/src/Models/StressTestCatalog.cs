/*
 * Defines the fixed stress-test modes and temperature limits as static singletons. Each mode
 * bundles its duration, a load label and the texts for its confirmation dialog, and All lists the
 * modes in the order Quick, Standard, Maximum. The thresholds are immutable records: CPU and GPU
 * each carry a warning value, a critical value and an optional auto-stop window, while drives use
 * three rising levels.
 */
namespace QuaveMex.App.Models;

public sealed class StressTestModeDefinition
{
    /// <summary>
    /// Short machine identifier, such as quick, standard or maximum in the catalog, kept apart from
    /// the localised Title.
    /// </summary>
    public string Id { get; init; } = string.Empty;

    public string Title { get; init; } = string.Empty;

    public string ShortDescription { get; init; } = string.Empty;

    /// <summary>
    /// Planned run length; the zero default applies only when a definition does not set it.
    /// </summary>
    public TimeSpan Duration { get; init; } = TimeSpan.Zero;

    public string LoadLabel { get; init; } = string.Empty;

    public string Goal { get; init; } = string.Empty;

    public string ButtonLabel { get; init; } = string.Empty;

    public string ConfirmTitle { get; init; } = string.Empty;

    public string ConfirmText { get; init; } = string.Empty;

    /// <summary>
    /// Can be empty, as it is in the quick mode.
    /// </summary>
    public string ConfirmExtraText { get; init; } = string.Empty;

    public string ConfirmWarningText { get; init; } = string.Empty;

    /// <summary>
    /// Bullet lines for the confirmation dialog; each item already ends with its own punctuation.
    /// </summary>
    public IReadOnlyList<string> ConfirmBullets { get; init; } = [];
}

public static class StressTestModeCatalog
{
    /// <summary>
    /// A static get-only property is initialised once, so every caller shares this instance, and
    /// the init-only setters stop its properties from being reassigned after construction.
    /// </summary>
    public static StressTestModeDefinition Quick { get; } = new()
    {
        Id = "quick",
        Title = "Быстрый",
        ShortDescription = "Короткая проверка реакции CPU, RAM и температур.",
        Duration = TimeSpan.FromMinutes(1),
        LoadLabel = "умеренная",
        Goal = "первичная оценка",
        ButtonLabel = "Выбрать",
        ConfirmTitle = "Быстрый стресс-тест",
        ConfirmText = "Будет выполнена короткая проверка реакции процессора, оперативной памяти и температур. Режим подходит для первичной оценки охлаждения и не рассчитан на глубокую диагностику стабильности.",
        ConfirmExtraText = string.Empty,
        ConfirmWarningText = "Не закрывайте программу во время теста. Если температура станет опасной, тест будет остановлен автоматически.",
        ConfirmBullets =
        [
            "длительность: 1 минута;",
            "CPU-нагрузка: 60-75%;",
            "RAM-нагрузка: лёгкая;",
            "GPU: только мониторинг."
        ]
    };

    public static StressTestModeDefinition Standard { get; } = new()
    {
        Id = "standard",
        Title = "Стандартный",
        ShortDescription = "Рекомендуемый режим для основной проверки CPU и RAM.",
        Duration = TimeSpan.FromMinutes(5),
        LoadLabel = "средняя",
        Goal = "охлаждение и стабильность",
        ButtonLabel = "Выбрать",
        ConfirmTitle = "Стандартный стресс-тест",
        ConfirmText = "Перед запуском рекомендуется закрыть браузеры, игры, монтажные программы, архиваторы и другие тяжёлые приложения. Это поможет точнее проверить процессор, оперативную память и охлаждение без влияния сторонних задач.",
        ConfirmExtraText = "Во время теста система может работать медленнее. Не запускайте другие тяжёлые задачи до завершения проверки.",
        ConfirmWarningText = "Не закрывайте программу во время теста. Если температура станет опасной, тест будет остановлен автоматически.",
        ConfirmBullets =
        [
            "длительность: 5 минут;",
            "CPU-нагрузка: 80-90%;",
            "RAM-нагрузка: средняя;",
            "GPU: только мониторинг;",
            "автоостановка при опасной температуре включена."
        ]
    };

    public static StressTestModeDefinition Maximum { get; } = new()
    {
        Id = "maximum",
        Title = "Максимальный",
        ShortDescription = "Плотная проверка CPU/RAM для поиска перегрева.",
        Duration = TimeSpan.FromMinutes(10),
        LoadLabel = "высокая",
        Goal = "расширенная проверка",
        ButtonLabel = "Выбрать",
        ConfirmTitle = "Максимальный стресс-тест",
        ConfirmText = "Этот режим создаёт высокую нагрузку на процессор и оперативную память. Перед запуском закройте браузеры, игры, монтажные программы, виртуальные машины, архиваторы и другие тяжёлые приложения.",
        ConfirmExtraText = "Если это ноутбук, подключите питание. Не запускайте тест во время важной работы. Во время проверки система может заметно нагреваться и работать медленнее.",
        ConfirmWarningText = "Если температура CPU достигнет 100 °C и будет держаться более 7 секунд, тест будет остановлен автоматически.",
        ConfirmBullets =
        [
            "длительность: 10 минут;",
            "CPU-нагрузка: 95-100%;",
            "RAM-нагрузка: высокая, но с безопасным резервом;",
            "GPU: только мониторинг;",
            "автоостановка при опасной температуре включена."
        ]
    };

    /// <summary>
    /// Built from the three properties above. Static initialisers run in declaration order, so
    /// those properties are already set here; declaring All first would leave null entries.
    /// </summary>
    public static IReadOnlyList<StressTestModeDefinition> All { get; } = [Quick, Standard, Maximum];
}

public static class StressTestThresholds
{
    /// <summary>
    /// The CPU warns at 90 °C and is critical at 95 °C. Among these thresholds, only the CPU has an
    /// auto-stop window, set to five seconds.
    /// </summary>
    public static TemperatureThreshold Cpu { get; } = new(
        WarningC: 90d,
        CriticalC: 95d,
        AutoStopWindow: TimeSpan.FromSeconds(5));

    /// <summary>
    /// The GPU has no auto-stop window (null), in line with the monitor-only GPU role given in the
    /// mode texts.
    /// </summary>
    public static TemperatureThreshold Gpu { get; } = new(
        WarningC: 85d,
        CriticalC: 90d,
        AutoStopWindow: null);

    /// <summary>
    /// Drive levels rise through 65, 75 and 80 °C; for example, a reading of 77 °C is past HighC
    /// but below ThrottlingRiskC.
    /// </summary>
    public static DriveTemperatureThresholds Drives { get; } = new(
        WarningC: 65d,
        HighC: 75d,
        ThrottlingRiskC: 80d);
}

/// <summary>
/// Temperatures are in degrees Celsius, and AutoStopWindow is null when no timed auto-stop applies.
/// </summary>
public sealed record TemperatureThreshold(
    double WarningC,
    double CriticalC,
    TimeSpan? AutoStopWindow);

public sealed record DriveTemperatureThresholds(
    double WarningC,
    double HighC,
    double ThrottlingRiskC);

/*
 * Turns stage ids and free text sent by the script into display strings for the UI and its
 * journal. A readable phrase from the script wins. Otherwise the Stages table supplies the title
 * and explanation, and unknown ids fall back to the id itself or to a localized placeholder.
 * FormatDetailLine takes a marker already built by LorvolioUiMarkerParser and makes one journal
 * line per marker kind, each starting with a localized label. Kinds the switch does not list, such
 * as Result, give an empty string. Skip reasons arrive as fixed Russian keys and FormatSkipReason
 * maps them to localized text.
 */
using System;
using System.Collections.Generic;
using QuaveMex.App.Localization;

namespace QuaveMex.App.Services;

/// <summary>
/// Тексты этапов LORVOLIO для отображения: заголовок + объяснение.
/// Если скрипт прислал готовую фразу — показываем её, иначе — с карты.
/// </summary>
internal static class LorvolioStageTexts
{
    /// <summary>
    /// Keys are the stage ids the script sends, matched case-insensitively, so "DISM" and "dism"
    /// find the same entry. The update_cache and update_cache_work entries share a title and differ
    /// only in the explanation.
    /// </summary>
    private static readonly Dictionary<string, (string Title, string Info)> Stages = new(StringComparer.OrdinalIgnoreCase)
    {
        ["services"]          = ("Проверка служб Windows", "Проверяем службы Windows. На слабых ПК это может занять несколько минут. Это нормально."),
        ["update_cache"]      = ("Очистка кэша обновлений", "Очищаем временные данные Центра обновления Windows. Это помогает при ошибках обновления."),
        ["update_cache_work"] = ("Очистка кэша обновлений", "Останавливаем службы обновления и готовим очистку кэша."),
        ["store_cache"]       = ("Сброс Microsoft Store", "Проверяем и сбрасываем кэш Microsoft Store. Если Store не используется, этап может быть пропущен."),
        ["dism"]              = ("Восстановление компонентов Windows", "DISM восстанавливает хранилище компонентов Windows. DISM может долго оставаться на одном проценте. Это нормально для некоторых сборок Windows. Не закрывайте программу, если нет ошибки."),
        ["sfc"]               = ("Проверка системных файлов", "Windows проверяет защищённые системные файлы. Не закрывайте окно до завершения."),
        ["summary"]           = ("Итоговая проверка", "Проверяем результат и сохраняем технический отчёт."),
        ["precheck"]          = ("Предварительная проверка", "Проверяем текущее состояние сети перед восстановлением."),
        ["dns_flush"]         = ("Очистка DNS-кэша", "Очищаем DNS-кэш Windows."),
        ["dns_auto"]          = ("Настройка DNS", "Возвращаем DNS в автоматический режим для подключённых адаптеров."),
        ["ip_renew"]          = ("Обновление IP-адреса", "Обновляем IP-адрес. Соединение может кратковременно прерваться."),
        ["winsock"]           = ("Сброс Winsock", "Сбрасываем каталог Winsock для восстановления сетевого стека."),
        ["tcpip"]             = ("Восстановление TCP/IP", "Восстанавливаем параметры TCP/IP."),
        ["postcheck"]         = ("Итоговая проверка сети", "Проверяем состояние сети после выполнения восстановления."),
        ["prep"]              = ("Подготовка", "Готовим выполнение выбранного сценария."),
        ["temp_files"]        = ("Очистка временных файлов", "Очищаем временные файлы Windows."),
        ["recycle_cache"]     = ("Очистка корзины и кэшей", "Очищаем корзину и системные кэши."),
        ["extended_clean"]    = ("Расширенная очистка", "Очищаем дополнительные системные каталоги."),
        ["indexeddb"]         = ("Очистка IndexedDB", "Очищаем выбранные данные IndexedDB браузеров. Это может затронуть локальные данные сайтов."),
        ["shell"]             = ("Восстановление оболочки Windows", "Восстанавливаем Пуск, поиск, Параметры и системные приложения Windows."),
        ["explorer_cache"]    = ("Очистка кэша Проводника", "Очищаем кэш иконок и миниатюр Проводника Windows."),
        ["appx"]              = ("Перерегистрация приложений", "Перерегистрируем системные AppX-пакеты Windows. Это может занять несколько минут."),
        ["explorer_restart"]  = ("Перезапуск проводника", "Перезапускаем проводник Windows для применения изменений."),
    };

    /// <summary>Заголовок этапа для отображения.</summary>
    public static string ResolveStageTitle(string stageId, string? rawTitle = null)
    {
        // A phrase from the script wins over the table, so the script can rename a stage without a
        // change here.
        if (UiDisplayText.IsReadable(rawTitle))
            return rawTitle!.Trim();

        // The id is trimmed before lookup, so " sfc " still finds its entry.
        if (Stages.TryGetValue(stageId.Trim(), out var entry))
            return entry.Title;

        // An unknown non-blank id is shown as given, untrimmed, so a new stage still gets a
        // visible title. Only a blank id gets the localized placeholder.
        return string.IsNullOrWhiteSpace(stageId) ? LocalizationService.Get("R12_Ui_274") : stageId;
    }

    /// <summary>Объяснение для пользователя.</summary>
    public static string ResolveInfoText(string key, string? rawInfo = null)
    {
        // Same order as for titles: a readable phrase from the script comes first and the table is
        // the fallback.
        if (UiDisplayText.IsReadable(rawInfo))
            return rawInfo!.Trim();

        // A null key is handled as empty, so it falls through to the empty-string result.
        var k = (key ?? string.Empty).Trim();
        // Service-start keys carry the service name after the bar. The prefix match ignores case,
        // and slicing by the prefix length works for any casing because the length is the same.
        if (k.StartsWith("service_start|", StringComparison.OrdinalIgnoreCase))
        {
            // Example: "service_start| abc " gives the name "abc", and the result is the localized
            // phrase followed by "abc.".
            var name = k["service_start|".Length..].Trim();
            return LocalizationService.Get("R12_Ui_275") + name + ".";
        }

        if (Stages.TryGetValue(k, out var entry))
            return entry.Info;

        // An empty string means "no text known". OrInfo depends on this to try its next source.
        return string.Empty;
    }

    /// <summary>Одна строка для журнала по структурированному маркеру.</summary>
    public static string FormatDetailLine(LorvolioUiMarker marker) =>
        marker.Kind switch
        {
            LorvolioMarkerKind.Stage      => LocalizationService.Get("R12_Ui_276") + ResolveStageTitle(marker.StageId, marker.Body),
            LorvolioMarkerKind.Info       => LocalizationService.Get("R12_Ui_277") + OrInfo(marker.Body, marker.StageId),
            LorvolioMarkerKind.Progress   => LocalizationService.Get("R12_Ui_278") + marker.Percent + "%",
            LorvolioMarkerKind.LongStage  => marker.LongStage ? LocalizationService.Get("R12_Ui_279") : LocalizationService.Get("R12_Ui_280"),
            LorvolioMarkerKind.StepDone   => LocalizationService.Get("R12_Ui_281") + ResolveStageTitle(marker.StageId),
            LorvolioMarkerKind.StepSkipped => LocalizationService.Get("R12_Ui_282") + ResolveStageTitle(marker.StageId) +
                                          (string.IsNullOrWhiteSpace(marker.Body) ? "" : " (" + FormatSkipReason(marker.Body) + ")"),
            LorvolioMarkerKind.Warning    => LocalizationService.Get("R12_Ui_283") + UiDisplayText.OrFallback(marker.Body, LocalizationService.Get("R12_Ui_284")),
            LorvolioMarkerKind.Error      => LocalizationService.Get("Msg_Error_37ECEB9F") + UiDisplayText.OrFallback(marker.Body, LocalizationService.Get("R12_Ui_285")),
            _ => string.Empty,
        };

    /// <summary>
    /// Finds the explanation for an Info marker in three steps. First the body is tried as a table
    /// key, so a body of "dism" shows the DISM explanation. Next the stage id is tried. Last comes
    /// the body itself, or a localized placeholder if the body is not readable. Because the parser
    /// leaves StageId empty for Info markers, for those markers the second step finds nothing.
    /// </summary>
    private static string OrInfo(string body, string stageId)
    {
        // The body is passed as a key with no raw text, so a readable body is only matched, not
        // returned here. The raw body is returned only by the last step.
        var info = ResolveInfoText(body);
        if (!string.IsNullOrWhiteSpace(info)) return info;

        info = ResolveInfoText(stageId);
        if (!string.IsNullOrWhiteSpace(info)) return info;

        // Reached only when neither lookup knows the body. FormatSkipReason, below, works the same
        // way: an unknown but readable reason is shown untrimmed, and anything else gets the same
        // text as "не требуется".
        return UiDisplayText.OrFallback(body, LocalizationService.Get("R12_Ui_286"));
    }

    /// <summary>Причина пропуска: маркер несёт ключ причины, человек читает текст.</summary>
    public static string FormatSkipReason(string reason) =>
        reason.Trim().ToLowerInvariant() switch
        {
            "не требуется"          => LocalizationService.Get("R12_Ui_287"),
            "служба недоступна"     => LocalizationService.Get("R12_Ui_288"),
            "компонент не найден"   => LocalizationService.Get("R12_Ui_289"),
            "система уже в норме"   => LocalizationService.Get("R12_Ui_290"),
            _ => UiDisplayText.IsReadable(reason) ? reason : LocalizationService.Get("R12_Ui_287"),
        };
}

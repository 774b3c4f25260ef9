/*
 * Turns SMART counters and NVMe health values into a list of Russian advice strings, one per
 * problem found, in a fixed order. If SMART is unavailable or the drive is USB-external, the
 * result is a single connection hint. A reassuring line is added only when no check fired and the
 * drive kind is known.
 */
namespace QuaveMex.App.Services.Smart;

public static class SmartRecommendationEngine
{
    public static IReadOnlyList<string> Build(
        DriveKind driveKind,
        long reallocated,
        long pending,
        long offline,
        long udmaCrc,
        long mediaErrors,
        int? availableSparePercent,
        int? availableSpareThreshold,
        bool smartUnavailable,
        long spinRetry = 0,
        long commandTimeout = 0,
        int? nvmeCriticalWarning = null)
    {
        var recommendations = new List<string>();

        // This runs first, so nonzero counters passed for a USB drive are ignored.
        if (smartUnavailable || driveKind == DriveKind.UsbExternal)
        {
            recommendations.Add("Для проверки SMART подключите накопитель напрямую к SATA/NVMe или используйте другой USB-бокс/переходник.");
            return recommendations;
        }

        // Only strictly positive counts trigger a message, so zero or negative values add nothing.
        if (reallocated > 0)
            recommendations.Add("Есть переназначенные сектора. Рекомендуется сделать резервную копию важных данных и наблюдать за ростом ошибок.");

        if (pending > 0)
            recommendations.Add("Есть нестабильные сектора. Рекомендуется срочно сохранить важные данные и проверить диск.");

        if (offline > 0)
            recommendations.Add("Есть неисправимые сектора. Рекомендуется заменить накопитель.");

        if (spinRetry > 0)
            recommendations.Add("Зафиксированы повторные попытки раскрутки шпинделя. Рекомендуется проверить диск и сохранить важные данные.");

        if (commandTimeout > 0)
            recommendations.Add("Зафиксированы таймауты команд диска. Рекомендуется проверить кабель, порт, питание и состояние накопителя.");

        if (udmaCrc > 0)
            recommendations.Add("Есть ошибки интерфейса. Проверьте SATA-кабель, порт, питание или переходник.");

        if (mediaErrors > 0)
            recommendations.Add("Зафиксированы ошибки целостности данных (media errors). Рекомендуется резервное копирование и проверка накопителя.");

        // Both values must be present. For example, 5 against a threshold of 10 adds the message,
        // while 10 against 10 does not.
        if (availableSparePercent.HasValue && availableSpareThreshold.HasValue && availableSparePercent.Value < availableSpareThreshold.Value)
            recommendations.Add("Доступный резерв NVMe ниже порога. Рекомендуется резервное копирование и мониторинг состояния.");

        // Обработка nvmeCriticalWarning
        if (nvmeCriticalWarning.HasValue)
        {
            var cw = nvmeCriticalWarning.Value;

            // One masked bit is enough. cw = 0x04 masks to 0x04 and adds the warning, while cw =
            // 0x02 or 0x10 alone masks to 0 and adds nothing.
            if ((cw & 0x2D) > 0) // bit 0, 2, 3, 5
            {
                recommendations.Add("NVMe-накопитель сообщает критическое предупреждение. Рекомендуется срочно сделать резервную копию и подготовить замену накопителя.");
            }
        }

        // With DriveKind.Unknown and no problems found, an empty list is returned.
        if (recommendations.Count == 0 && driveKind != DriveKind.Unknown)
        {
            recommendations.Add("Диск выглядит нормально.");
        }

        return recommendations;
    }
}

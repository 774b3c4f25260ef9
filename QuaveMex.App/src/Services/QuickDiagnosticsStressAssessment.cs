/*
 * Turns the text outcome of a quick stress test into a verdict. Assess parses CPU, GPU and drive
 * maxima out of display strings and compares them with fixed thresholds. It also scans the state,
 * headline, conclusion and recommendation lines for stop, RAM and warning phrases. It then packs
 * the flags, parsed temperatures, a conclusion sentence and a one-line technical summary into a
 * QuickDiagnosticsStressAssessmentResult. Detection rests on substring matches against Russian
 * phrases, so the texts feeding the input must keep those phrases for the checks to fire. Nothing
 * is kept between calls.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using QuaveMex.App.Localization;
using QuaveMex.App.Models;

namespace QuaveMex.App.Services;

public sealed class QuickDiagnosticsStressAssessmentResult
{
    /// <summary>
    /// True when any concern condition in Assess holds, including a run that neither completed nor
    /// was stopped.
    /// </summary>
    public bool HasActionableConcern { get; init; }
    public bool IsAutoStop { get; init; }
    public bool HasCpuConcern { get; init; }
    public bool HasGpuConcern { get; init; }
    public bool HasDriveConcern { get; init; }
    public bool HasRamErrors { get; init; }
    public bool CpuTemperatureChecked { get; init; }
    /// <summary>
    /// Null when the matching text could not be parsed, which is different from a parsed value
    /// below the threshold.
    /// </summary>
    public double? CpuMaxC { get; init; }
    public double? GpuMaxC { get; init; }
    public double? DriveMaxC { get; init; }
    public string ConclusionText { get; init; } = string.Empty;
    public string TechnicalReportLine { get; init; } = string.Empty;
    public IReadOnlyList<string> ConcernReasons { get; init; } = Array.Empty<string>();
}

public static class QuickDiagnosticsStressAssessment
{
    /// <summary>
    /// The thresholds are inclusive, because Assess uses &gt;=. A CPU reading of 85.0 counts as a
    /// concern, while 84.9 does not.
    /// </summary>
    public const double CpuThresholdC = 85.0;
    public const double GpuThresholdC = 85.0;
    public const double DriveThresholdC = 60.0;

    public static QuickDiagnosticsStressAssessmentResult Assess(QuickDiagnosticsStressInput stress)
    {
        var cpuHas = TryParseCelsius(stress.CpuMaxTemperatureText, out var cpuTemp);
        var gpuHas = TryParseCelsius(stress.GpuMaxTemperatureText, out var gpuTemp);
        var driveHas = TryParseCelsius(stress.DriveMaxTemperatureText, out var driveTemp);

        // Auto-stop, RAM errors and explicit warnings come from text matching, not from parsed
        // numbers, so they can flag a run even when no temperature could be parsed.
        var isAutoStop = IsTemperatureAutoStop(stress);
        var hasCpuConcern = cpuHas && cpuTemp >= CpuThresholdC;
        var hasGpuConcern = gpuHas && gpuTemp >= GpuThresholdC;
        var hasDriveConcern = driveHas && driveTemp >= DriveThresholdC;
        var hasRamErrors = HasRamErrors(stress.Recommendations);
        var hasExplicitWarn = HasExplicitStressWarning(stress);
        // Any state other than Completed and Stopped counts as incomplete, and that alone makes
        // the result actionable.
        var incomplete = stress.State != StressTestRunState.Completed
                         && stress.State != StressTestRunState.Stopped;

        var hasActionableConcern = incomplete
                                   || isAutoStop
                                   || hasCpuConcern
                                   || hasGpuConcern
                                   || hasDriveConcern
                                   || hasRamErrors
                                   || hasExplicitWarn;

        // Reasons cover only the conditions that have a concrete description. An incomplete run or
        // an explicit warning on its own adds nothing here.
        var reasons = new List<string>();
        if (isAutoStop)
        {
            reasons.Add("стресс-тест остановлен защитой по температуре");
        }

        if (hasCpuConcern)
        {
            reasons.Add($"CPU max: {FormatTemperature(cpuTemp)}");
        }

        if (hasGpuConcern)
        {
            reasons.Add($"GPU max: {FormatTemperature(gpuTemp)}");
        }

        if (hasDriveConcern)
        {
            reasons.Add($"накопители max: {FormatTemperature(driveTemp)}");
        }

        if (hasRamErrors)
        {
            reasons.Add("ошибки в проверенной области RAM");
        }

        // Temperatures are passed only when parsing succeeded, so the conclusion never quotes the
        // zero that TryParseCelsius leaves on failure.
        var conclusion = BuildConclusionText(
            stress,
            isAutoStop,
            incomplete,
            hasActionableConcern,
            hasCpuConcern,
            hasGpuConcern,
            hasDriveConcern,
            hasRamErrors,
            cpuHas ? cpuTemp : null,
            gpuHas ? gpuTemp : null,
            driveHas ? driveTemp : null,
            cpuHas);

        // The bracketed check repeats every concern except incompleteness, so a run that is only
        // incomplete falls through to the incomplete line. When the explicit warning is the only
        // trigger, reasons is empty and the generic warning text is used. With no concern at all,
        // a missing CPU reading picks the localized no-temperature line before the
        // normal-temperatures line.
        var technicalLine = hasActionableConcern && (hasCpuConcern || hasGpuConcern || hasDriveConcern || isAutoStop || hasRamErrors || hasExplicitWarn)
            ? "Рекомендация по стресс-тесту: да; причина: " + (reasons.Count > 0
                ? string.Join("; ", reasons)
                : "есть предупреждение стресс-теста")
            : incomplete
                ? "Рекомендация по стресс-тесту: тест завершён не полностью."
                : !cpuHas
                    ? LocalizationService.Get("St_Line_NoTempControl")
                    : "Рекомендация по стресс-тесту: нет, температуры в пределах нормы.";

        return new QuickDiagnosticsStressAssessmentResult
        {
            HasActionableConcern = hasActionableConcern,
            IsAutoStop = isAutoStop,
            HasCpuConcern = hasCpuConcern,
            HasGpuConcern = hasGpuConcern,
            HasDriveConcern = hasDriveConcern,
            HasRamErrors = hasRamErrors,
            CpuTemperatureChecked = cpuHas,
            CpuMaxC = cpuHas ? cpuTemp : null,
            GpuMaxC = gpuHas ? gpuTemp : null,
            DriveMaxC = driveHas ? driveTemp : null,
            ConclusionText = conclusion,
            TechnicalReportLine = technicalLine,
            ConcernReasons = reasons
        };
    }

    /// <summary>
    /// Takes the first number followed by optional spaces, an optional degree sign and a C or c.
    /// For example, "72,5 °C" gives 72.5 and "-3 C" gives -3. A comma is turned into a point so
    /// that parsing with the invariant culture works for both separators. Blank text, text
    /// containing the Russian no-data phrase, or text without such a number returns false with
    /// value 0.
    /// </summary>
    public static bool TryParseCelsius(string? text, out double value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        if (text.Contains("нет данных", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var match = Regex.Match(text, @"(-?\d+(?:[.,]\d+)?)\s*°?\s*C", RegexOptions.IgnoreCase);
        if (!match.Success)
        {
            return false;
        }

        return double.TryParse(
            match.Groups[1].Value.Replace(',', '.'),
            NumberStyles.Float,
            CultureInfo.InvariantCulture,
            out value);
    }

    /// <summary>
    /// Rounds to whole degrees, so 84.6 shows as "85 °C" even though Assess, comparing the
    /// unrounded value, did not flag it against the 85 threshold.
    /// </summary>
    public static string FormatTemperature(double value)
        => value.ToString("0", CultureInfo.InvariantCulture) + " °C";

    /// <summary>
    /// The branch order sets priority: incomplete run, then temperature auto-stop, then a stop
    /// without concerns, then the no-concern cases, and only then the specific concern messages.
    /// For example, CPU 90 and GPU 70 with no other flag reaches the CPU-only branch and quotes "90
    /// °C". RAM errors together with a drive concern take the drive branch, since that branch does
    /// not check RAM.
    /// </summary>
    private static string BuildConclusionText(
        QuickDiagnosticsStressInput stress,
        bool isAutoStop,
        bool incomplete,
        bool hasActionableConcern,
        bool hasCpuConcern,
        bool hasGpuConcern,
        bool hasDriveConcern,
        bool hasRamErrors,
        double? cpuTemp,
        double? gpuTemp,
        double? driveTemp,
        bool cpuTemperatureChecked)
    {
        if (incomplete)
        {
            return "Быстрый стресс-тест не дал полного результата.";
        }

        if (isAutoStop)
        {
            return "Быстрый стресс-тест остановлен защитой по температуре. "
                   + "Рекомендуется проверить систему охлаждения.";
        }

        if (stress.State == StressTestRunState.Stopped && !hasActionableConcern)
        {
            return "Быстрый стресс-тест был остановлен до штатного завершения.";
        }

        // Checked before the plain all-clear, so a run without a CPU reading is not reported as
        // having normal temperatures.
        if (!hasActionableConcern && !cpuTemperatureChecked)
        {
            return LocalizationService.Get("St_Concl_NoTemp");
        }

        if (!hasActionableConcern)
        {
            return "Быстрый стресс-тест завершён: критических температур и ошибок не обнаружено.";
        }

        if (hasRamErrors && !hasCpuConcern && !hasGpuConcern && !hasDriveConcern)
        {
            return "Быстрый стресс-тест завершён: в проверенной области RAM обнаружены ошибки. "
                   + "Рекомендуется повторить тест и проверить память.";
        }

        if (hasDriveConcern && !hasCpuConcern && !hasGpuConcern && driveTemp is not null)
        {
            return $"Быстрый стресс-тест завершён: один из накопителей нагрелся до {FormatTemperature(driveTemp.Value)}. "
                   + "Рекомендуется проверить обдув накопителя.";
        }

        if (hasGpuConcern && !hasCpuConcern && gpuTemp is not null)
        {
            return $"Быстрый стресс-тест завершён: температура GPU достигла {FormatTemperature(gpuTemp.Value)}. "
                   + "Рекомендуется проверить охлаждение видеокарты.";
        }

        if (hasCpuConcern && !hasGpuConcern && cpuTemp is not null)
        {
            return $"Быстрый стресс-тест завершён: температура CPU достигла {FormatTemperature(cpuTemp.Value)}. "
                   + "Рекомендуется проверить охлаждение при длительной нагрузке.";
        }

        if (hasCpuConcern && hasGpuConcern && cpuTemp is not null && gpuTemp is not null)
        {
            return $"Быстрый стресс-тест завершён: температура CPU достигла {FormatTemperature(cpuTemp.Value)}, "
                   + $"GPU — {FormatTemperature(gpuTemp.Value)}. "
                   + "Рекомендуется проверить охлаждение.";
        }

        if (hasCpuConcern && cpuTemp is not null)
        {
            return $"Быстрый стресс-тест завершён: температура CPU достигла {FormatTemperature(cpuTemp.Value)}. "
                   + "Рекомендуется проверить охлаждение при длительной нагрузке.";
        }

        // Reached when concerns exist but no branch above matches, for example when only an
        // explicit warning line set the concern.
        return "Быстрый стресс-тест завершён: есть показатели, которые стоит проверить в разделе стресс-теста.";
    }

    /// <summary>
    /// A stopped run counts as auto-stopped when its headline or conclusion mentions temperature or
    /// overheating. In any state, a recommendation line containing both the Russian stems for
    /// "stopped" and "temperature" also counts. Null recommendations are treated as an empty list.
    /// </summary>
    private static bool IsTemperatureAutoStop(QuickDiagnosticsStressInput stress)
    {
        if (stress.State == StressTestRunState.Stopped)
        {
            if (ContainsTemperatureSignal(stress.Headline) || ContainsTemperatureSignal(stress.StressConclusionText))
            {
                return true;
            }
        }

        return (stress.Recommendations ?? Array.Empty<string>()).Any(line =>
            line.Contains("остановлен", StringComparison.OrdinalIgnoreCase)
            && line.Contains("температур", StringComparison.OrdinalIgnoreCase));
    }

    private static bool ContainsTemperatureSignal(string? text)
    {
        return !string.IsNullOrWhiteSpace(text)
               && (text.Contains("температур", StringComparison.OrdinalIgnoreCase)
                   || text.Contains("перегрев", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Requires both "RAM" and the Russian phrase for "errors found" on the same line,
    /// case-insensitively. Null recommendations give false.
    /// </summary>
    private static bool HasRamErrors(IReadOnlyList<string> recommendations)
    {
        return (recommendations ?? Array.Empty<string>()).Any(line =>
            line.Contains("RAM", StringComparison.OrdinalIgnoreCase)
            && line.Contains("обнаружены ошибки", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, a line matches in three cases. It matches if it
    /// has the stopped-for-high-temperature phrase. It also matches if it has the
    /// critical-temperature phrase together with the drive word. Finally, it matches if it has the
    /// high-temperature phrase together with GPU or CPU.
    /// </summary>
    private static bool HasExplicitStressWarning(QuickDiagnosticsStressInput stress)
    {
        return (stress.Recommendations ?? Array.Empty<string>()).Any(line =>
            line.Contains("остановлен из-за высокой температуры", StringComparison.OrdinalIgnoreCase)
            || line.Contains("достиг критической температуры", StringComparison.OrdinalIgnoreCase)
            && line.Contains("Накопитель", StringComparison.OrdinalIgnoreCase)
            || line.Contains("достиг высокой температуры", StringComparison.OrdinalIgnoreCase)
            && (line.Contains("GPU", StringComparison.OrdinalIgnoreCase)
                || line.Contains("CPU", StringComparison.OrdinalIgnoreCase)));
    }
}

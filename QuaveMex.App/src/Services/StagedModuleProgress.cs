/*
 * Turns a module's console output, line by line, into a staged progress display on a progress
 * window. Each reported line is routed to the technical log and then read in one of several ways:
 * as a raw DISM-style percent line, as a structured marker, as a numeric "[n/m]" step, or as free
 * text matched against the profile's start and complete triggers. Every path updates shared state
 * (active step, completed high-water mark, skipped set, last known percents), repaints the stage
 * list and pushes a title, description, percent and status line to the window. The constructor
 * must run first, since it loads the profile and enables staged mode. MarkCompleted ends the run
 * with an evaluated verdict and a final stage list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using QuaveMex.App.Models;
using QuaveMex.App.Views;

namespace QuaveMex.App.Services;

/// <summary>
/// State is per run and never reset. The profile's last step is the Done step, and every earlier
/// step is a work step.
/// </summary>
internal sealed class StagedModuleProgress : IProgress<string>
{
    private readonly ProgressWindow _window;
    private readonly string _moduleId;
    private readonly string _actionId;
    private readonly StagedOperationProfile _profile;
    /// <summary>
    /// Maps a stage id to the first index that carries it, ignoring case. Blank ids are left out,
    /// and a later duplicate id does not replace the first.
    /// </summary>
    private readonly Dictionary<string, int> _stageIndexById;
    /// <summary>
    /// Indices reported as skipped. Painting shows them with "–" ahead of any other state, and
    /// MarkStepCompleted removes an index again.
    /// </summary>
    private readonly HashSet<int> _skippedSteps = new();
    /// <summary>
    /// Ids from StepDone markers, handed to the completion evaluator. An id is stored even when the
    /// profile has no step with that id.
    /// </summary>
    private readonly HashSet<string> _doneStageIds = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<int, string> _skippedTexts = new();
    /// <summary>
    /// At least 1, so a profile with one step still has one work step for MapNumericStep.
    /// </summary>
    private readonly int _workStepCount;
    /// <summary>
    /// Index of the Done step. It is -1 for an empty profile.
    /// </summary>
    private readonly int _doneStepIndex;
    /// <summary>
    /// -1 until the first step starts. AdvanceToStep only moves it forward.
    /// </summary>
    private int _activeStepIndex = -1;
    /// <summary>
    /// High-water mark that only grows through Math.Max. Painting treats every non-skipped index up
    /// to it as completed, even if no marker named those steps.
    /// </summary>
    private int _completedUpTo = -1;
    /// <summary>
    /// Largest n seen in an "[n/m]" token. EstimatePercent uses it as a fallback.
    /// </summary>
    private int _highestStepFromPattern;
    /// <summary>
    /// The DISM and SFC percents below use -1 to mean that no value has been seen yet.
    /// </summary>
    private int _lastDismPercent = -1;
    private double _lastDismPercentExact = -1;
    private int _lastSfcPercent = -1;
    private bool _dismStageActive;
    /// <summary>
    /// Reset by any output while DISM is active. BuildStatusLine warns after 12 minutes without it.
    /// </summary>
    private DateTime _lastDismOutputUtc = DateTime.UtcNow;
    private string _currentDescription = string.Empty;
    private string _lastActivitySummary = string.Empty;
    private DateTime _startedUtc = DateTime.UtcNow;
    /// <summary>
    /// Time of the last meaningful percent change. The stall messages in BuildStatusLine,
    /// IsTimeEstimate and EstimateRemaining measure from it.
    /// </summary>
    private DateTime _lastPercentChangeUtc = DateTime.UtcNow;
    /// <summary>
    /// Set by Progress markers. While set, it wins over every other estimate, and only a raw DISM
    /// percent line clears it.
    /// </summary>
    private int? _explicitPercent;
    private bool _longStageMode;
    /// <summary>
    /// Last percent counted as a change. A new value must differ from it by more than 0.4 points to
    /// refresh the change time.
    /// </summary>
    private double _lastRenderedPercent = -1;
    /// <summary>
    /// Trimmed lines that contain known outcome phrases, plus Result marker bodies. Duplicates are
    /// kept.
    /// </summary>
    private readonly List<string> _outcomeSignals = new();
    /// <summary>
    /// Matches tokens such as "[3/7]", capturing the step number and the total.
    /// </summary>
    private static readonly Regex StepPattern = new(@"\[(\d+)/(\d+)\]", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public StagedModuleProgress(ProgressWindow window, string moduleId, string actionId)
    {
        _window = window;
        _moduleId = moduleId;
        _actionId = actionId;
        _profile = ModuleOperationStages.GetProfile(moduleId, actionId);
        _stageIndexById = BuildStageIndexMap(_profile);
        // Example: a profile with 6 steps gives 5 work steps and a Done index of 5.
        _workStepCount = Math.Max(1, _profile.Steps.Count - 1);
        _doneStepIndex = _profile.Steps.Count - 1;
        // Staged mode is enabled here, before any Report call paints stage rows.
        _window.EnableStagedOperationMode(_profile);
    }

    /// <summary>
    /// The order of checks matters. Suppressed lines only reach the technical log and are not
    /// tracked as outcomes. Raw percent lines and markers return early, so they never reach the
    /// step regex or trigger matching.
    /// </summary>
    public void Report(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        if (ModuleOutputFilter.ShouldSuppressFromMainUi(value))
        {
            _window.AppendTechnicalDetail(value.Trim());
            return;
        }

        // Runs for every unsuppressed line, including progress lines and markers.
        TrackOutcomeLine(value);

        // Any output while DISM is active counts as a sign of life for the silence timer.
        if (_dismStageActive)
        {
            _lastDismOutputUtc = DateTime.UtcNow;
            TouchActivity("DISM выполняется");
        }

        // Raw console progress lines are logged, shown as activity and drive the percent, never
        // parsed as step text.
        if (IsRawProgressLine(value))
        {
            // FormatProgressLine returns an empty string when no percent parses, so such a line
            // adds nothing to the log or the activity summary.
            var progressText = FormatProgressLine(value);
            if (!string.IsNullOrWhiteSpace(progressText))
            {
                _window.AppendTechnicalDetail(progressText);
            }

            if (!string.IsNullOrWhiteSpace(progressText))
            {
                TouchActivity(progressText);
            }

            UpdateProgressForRawLine(value);
            return;
        }

        // Markers take precedence over the "[n/m]" pattern and over text triggers.
        if (LorvolioUiMarkerParser.TryParse(value, out var marker))
        {
            var detailLine = LorvolioStageTexts.FormatDetailLine(marker);
            if (!string.IsNullOrWhiteSpace(detailLine))
            {
                _window.AppendTechnicalDetail(detailLine);
            }

            ApplyMarker(marker);
            TouchActivity("Обновление этапа");
            return;
        }

        var detailText = IsRawProgressLine(value)
            ? FormatProgressLine(value)
            : value;
        if (!string.IsNullOrWhiteSpace(detailText))
        {
            _window.AppendTechnicalDetail(detailText);
        }

        // HumanStepDescription returns an empty string for unreadable text, which selects the
        // generic activity summary below.
        var readable = HumanStepDescription(value);
        if (UiDisplayText.IsReadable(readable))
        {
            TouchActivity(readable);
        }
        else
        {
            TouchActivity("Этап выполняется");
        }

        // This phrase switches long-stage mode on. Only a LongStage marker switches it off again.
        if (value.Contains("Замер CPU в простое", StringComparison.OrdinalIgnoreCase))
        {
            _longStageMode = true;
            _window.SetLongStageMode(true);
            UpdateCurrentProgress("Замер CPU в простое. Не запускайте тяжёлые программы — подождите.");
        }

        // ApplyLine runs after the long-stage text is set, so a description it chooses replaces
        // that text.
        ApplyLine(value);
    }

    public ModuleCompletionResult MarkCompleted(bool success)
    {
        // Success maps to exit code 0 and failure to exit code 1.
        return MarkCompleted(success ? 0 : 1);
    }

    public ModuleCompletionResult MarkCompleted(int exitCode)
    {
        // DISM mode is cleared first so that the final render does not show the DISM waiting
        // messages.
        DeactivateDismStage();
        // Must run before evaluation, so that on exit code 0 the evaluator sees the filled-in
        // completion mark.
        PrepareFinalStageState(exitCode);

        var result = ModuleCompletionEvaluator.Evaluate(
            _moduleId,
            _actionId,
            exitCode,
            _doneStageIds,
            _completedUpTo,
            _outcomeSignals);

        var stages = BuildFinalStageList(result);
        _window.FinalizeWithStages(result, stages);
        // The final render is forced at 100%. The remaining-time text reads "0 сек." only for a
        // calm success.
        _window.SetStagedProgress("Готово", BuildFinalSummary(result), 100, result.IsCalmSuccess ? "0 сек." : "--", true);
        return result;
    }

    private string BuildFinalSummary(ModuleCompletionResult result)
    {
        // The recommendation, when present, goes on a new line below the description.
        var summary = result.Description;
        if (!string.IsNullOrWhiteSpace(result.Recommendation))
        {
            summary += Environment.NewLine + result.Recommendation;
        }

        return summary;
    }

    /// <summary>
    /// Each work step gets one mark, chosen in this order: skipped; completed (every step counts as
    /// completed when the result is Success or WithRecommendations); "✕" for WithError; otherwise
    /// "!". Example: with _completedUpTo 2, Done index 5 and a WithError result, steps 3 and 4 get
    /// "✕".
    /// </summary>
    private List<(int Index, string Prefix, string Text)> BuildFinalStageList(ModuleCompletionResult result)
    {
        _activeStepIndex = _doneStepIndex;
        var treatEarlyAsDone = result.Kind is ModuleCompletionKind.Success or ModuleCompletionKind.WithRecommendations;
        var stages = new List<(int Index, string Prefix, string Text)>();
        for (var i = 0; i < _doneStepIndex; i++)
        {
            if (_skippedSteps.Contains(i))
            {
                // A step skipped without recorded text gets the default skip text.
                stages.Add((i, "–", _skippedTexts.GetValueOrDefault(i, "Пропущено: не требуется")));
                continue;
            }

            if (i <= _completedUpTo || treatEarlyAsDone)
            {
                stages.Add((i, "✓", _profile.Steps[i].CompletedText));
                continue;
            }

            if (result.Kind == ModuleCompletionKind.WithError)
            {
                stages.Add((i, "✕", "Не выполнено"));
            }
            else
            {
                stages.Add((i, "!", "Выполнено частично"));
            }
        }

        // Any result kind not listed here falls through to the partial mark.
        var (prefix, doneText) = result.Kind switch
        {
            ModuleCompletionKind.Success => ("✓", "Готово"),
            ModuleCompletionKind.WithRecommendations => ("✓", "Готово с рекомендациями"),
            ModuleCompletionKind.WithError => ("✕", "Завершено с ошибкой"),
            _ => ("!", "Завершено частично")
        };

        stages.Add((_doneStepIndex, prefix, doneText));
        return stages;
    }

    private void TrackOutcomeLine(string line)
    {
        // Command echo lines are ignored so that an echoed command containing a phrase cannot
        // count as an outcome.
        if (ModuleOutputFilter.IsCommandEchoTrace(line))
        {
            return;
        }

        var trimmed = line.Trim();
        if (trimmed.Length == 0)
        {
            return;
        }

        // Lowering with ToLowerInvariant lets "[OK]" and "[ok]" match the same phrase.
        var lower = trimmed.ToLowerInvariant();
        if (lower.Contains("финальный результат")
            || lower.Contains("[ok]")
            || lower.Contains("сетевые параметры обновлены")
            || lower.Contains("dns работает")
            || lower.Contains("не удалось восстановить tcp/ip")
            || lower.Contains("часть восстановления tcp/ip")
            || lower.Contains("журнал выполнения сохранён")
            || lower.Contains("очистка завершена")
            || lower.Contains("режим выполнен")
            || lower.Contains("снимок до не найден")
            || lower.Contains("сначала выполните")
            || lower.Contains("работа модуля завершена")
            || lower.Contains("автозагрузка проверена")
            || lower.Contains("автозагрузка обработана"))
        {
            _outcomeSignals.Add(trimmed);
        }
    }

    private void PrepareFinalStageState(int exitCode)
    {
        // State is filled in only for a zero exit code. On failure, the stage list keeps exactly
        // what the output reported.
        if (exitCode != 0)
        {
            return;
        }

        // For the clean-system module in safe mode, the extended_clean step is forced to skipped.
        // Since painting checks skipped first, this also applies if that step was reported done.
        if (string.Equals(_moduleId, "clean-system", StringComparison.OrdinalIgnoreCase)
            && string.Equals(_actionId, "safe", StringComparison.OrdinalIgnoreCase)
            && _stageIndexById.TryGetValue("extended_clean", out var extendedIndex))
        {
            _skippedSteps.Add(extendedIndex);
            _skippedTexts[extendedIndex] = "Пропущено: не требуется";
        }

        if (exitCode == 0)
        {
            // Every non-skipped work step counts as completed. Example: with 6 steps and none
            // skipped, _completedUpTo becomes 4.
            for (var i = 0; i < _doneStepIndex; i++)
            {
                if (!_skippedSteps.Contains(i))
                {
                    _completedUpTo = Math.Max(_completedUpTo, i);
                }
            }

            // Guarantees at least Done index minus 2. Example: Done index 5 with steps 3 and 4
            // skipped still yields 3.
            _completedUpTo = Math.Max(_completedUpTo, _doneStepIndex - 2);
        }
    }

    private void ApplyMarker(LorvolioUiMarker marker)
    {
        switch (marker.Kind)
        {
            case LorvolioMarkerKind.Stage:
                // The info text falls back to the title when the stage id has no text of its own.
                var title = LorvolioStageTexts.ResolveStageTitle(marker.StageId, marker.Body);
                var info = LorvolioStageTexts.ResolveInfoText(marker.StageId, null);
                if (string.IsNullOrWhiteSpace(info))
                {
                    info = title;
                }

                // DISM mode is switched on before advancing, so the first push already uses the
                // DISM status text and forced rendering.
                if (string.Equals(marker.StageId, "dism", StringComparison.OrdinalIgnoreCase))
                {
                    ActivateDismStage(info);
                }

                if (TryResolveStageIndex(marker.StageId, out var stageIndex))
                {
                    AdvanceToStep(stageIndex, title, info);
                }
                else
                {
                    // A stage id missing from the profile changes only the description, not the
                    // stage rows.
                    UpdateCurrentProgress(info);
                }

                return;

            case LorvolioMarkerKind.Info:
                var infoText = LorvolioStageTexts.ResolveInfoText(marker.Body, null);
                if (string.IsNullOrWhiteSpace(infoText))
                {
                    // When the body has no resolved text, the body itself is used, or else the
                    // current description is kept.
                    infoText = UiDisplayText.OrFallback(marker.Body, _currentDescription);
                }

                _currentDescription = infoText;
                UpdateCurrentProgress(infoText);
                return;

            case LorvolioMarkerKind.Progress:
                _explicitPercent = marker.Percent;
                _lastPercentChangeUtc = DateTime.UtcNow;
                // Render is not forced, so the window may throttle frequent marker percents.
                UpdateCurrentProgress(_currentDescription, marker.Percent, forceRender: false);
                return;

            case LorvolioMarkerKind.LongStage:
                _longStageMode = marker.LongStage;
                _window.SetLongStageMode(marker.LongStage);
                UpdateCurrentProgress(_currentDescription);
                return;

            case LorvolioMarkerKind.StepDone:
                if (string.Equals(marker.StageId, "dism", StringComparison.OrdinalIgnoreCase))
                {
                    DeactivateDismStage();
                }

                if (!string.IsNullOrWhiteSpace(marker.StageId))
                {
                    // The id is recorded even if it does not resolve to a step, so the evaluator
                    // still sees it.
                    _doneStageIds.Add(marker.StageId);
                }

                if (TryResolveStageIndex(marker.StageId, out var doneIndex))
                {
                    MarkStepCompleted(doneIndex);
                }

                return;

            case LorvolioMarkerKind.StepSkipped:
                if (TryResolveStageIndex(marker.StageId, out var skippedIndex))
                {
                    // A skipped step also raises the completion mark, as MarkStepSkipped shows.
                    MarkStepSkipped(skippedIndex, marker.Body);
                }

                return;

            case LorvolioMarkerKind.Warning:
                // Warnings and errors are shown as text only; they change neither stage state nor
                // the outcome.
                _window.AppendTechnicalDetail("Предупреждение: " + marker.Body);
                UpdateCurrentProgress("Замечание: " + marker.Body);
                return;

            case LorvolioMarkerKind.Error:
                _window.AppendTechnicalDetail("Ошибка: " + marker.Body);
                UpdateCurrentProgress("Ошибка: " + marker.Body);
                return;

            case LorvolioMarkerKind.Result:
                // The prefix keeps marker results apart from free-text outcome lines in the
                // evaluator's input.
                _outcomeSignals.Add("[LORVOLIO_RESULT] " + marker.Body);
                _window.AppendTechnicalDetail("Result: " + marker.Body);
                return;
        }
    }

    /// <summary>
    /// Free-text handling, tried in this order: the "запуск:" prefix, the "[n/m]" pattern, complete
    /// triggers, start triggers, the light-windows banner, a readable description, and a
    /// light-windows fallback.
    /// </summary>
    private void ApplyLine(string raw)
    {
        var line = raw.Trim();
        if (line.Length == 0)
        {
            return;
        }

        // Guard for direct calls; Report already handles raw progress lines before it gets here.
        if (IsRawProgressLine(line))
        {
            return;
        }

        var lower = line.ToLowerInvariant();

        if (lower.StartsWith("запуск:", StringComparison.Ordinal))
        {
            AdvanceToStep(
                0,
                "Запуск операции",
                "Подготавливаем выполнение выбранного сценария.");
            return;
        }

        // Example: "[2/5] …" with a 6-step profile maps to index 2, because index 0 is the start
        // step and numbers are shifted by one.
        var stepMatch = StepPattern.Match(line);
        if (stepMatch.Success
            && int.TryParse(stepMatch.Groups[1].Value, out var stepNo)
            && int.TryParse(stepMatch.Groups[2].Value, out var stepTotal)
            && stepTotal > 0)
        {
            _highestStepFromPattern = Math.Max(_highestStepFromPattern, stepNo);
            var mapped = MapNumericStep(stepNo, stepTotal);
            if (mapped >= 0)
            {
                var desc = HumanStepDescription(line);
                // An equal index still goes through AdvanceToStep, which resets the stage clock
                // and repaints. A lower index only updates the description.
                if (mapped >= _activeStepIndex)
                {
                    AdvanceToStep(mapped, _profile.Steps[mapped].ActiveText, desc);
                }
                else
                {
                    UpdateCurrentProgress(desc);
                }
            }

            // Runs even when the mapped index is negative, so the percent still follows n/m.
            UpdateProgressFromPattern(stepNo, stepTotal);
            return;
        }

        // Complete triggers are checked before start triggers, so a line that ends one step and
        // begins the next marks the first step done first.
        TryMarkCompletedByTriggers(lower);
        if (TryAdvanceByBestMatch(lower, line))
        {
            return;
        }

        // The banner is recognised only before any step has started.
        if (IsLighteningModule() && _activeStepIndex < 0 && lower.Contains("lorvolio light windows"))
        {
            AdvanceToStep(
                0,
                _profile.Steps[0].ActiveText,
                "Подготавливаем выполнение режима облегчения.");
            return;
        }

        var description = HumanStepDescription(line);
        if (UiDisplayText.IsReadable(description))
        {
            UpdateCurrentProgress(description);
            return;
        }

        // Unreadable light-windows output shows a generic message instead of leaving the previous
        // text.
        if (IsLighteningModule() && _activeStepIndex >= 0)
        {
            UpdateCurrentProgress("Применяем пакет параметров. Это может занять несколько минут.");
        }
    }

    private void TryMarkCompletedByTriggers(string lower)
    {
        if (_activeStepIndex < 0)
        {
            return;
        }

        // Only steps up to the active one can complete by trigger; a later step's trigger is
        // ignored until that step is reached. The Done step never completes this way.
        for (var i = 0; i <= Math.Min(_activeStepIndex, _doneStepIndex - 1); i++)
        {
            if (MatchesTriggers(lower, _profile.Steps[i].CompleteTriggers))
            {
                MarkStepCompleted(i);
            }
        }
    }

    private bool TryAdvanceByBestMatch(string lower, string line)
    {
        // The highest matching index wins. Example: a line matching the start triggers of steps 1
        // and 3 selects step 3.
        var bestMatch = -1;
        for (var i = 0; i < _doneStepIndex; i++)
        {
            if (MatchesTriggers(lower, _profile.Steps[i].StartTriggers))
            {
                bestMatch = i;
            }
        }

        if (bestMatch < 0)
        {
            return false;
        }

        // Forward moves advance. A match below the active step returns false, so ApplyLine
        // continues with description handling.
        if (bestMatch > _activeStepIndex)
        {
            var human = HumanStepDescription(line);
            AdvanceToStep(
                bestMatch,
                _profile.Steps[bestMatch].ActiveText,
                UiDisplayText.OrFallback(human, _profile.Steps[bestMatch].ActiveText));
            return true;
        }

        // A repeat match for the current step refreshes the text and stage rows without resetting
        // the stage clock.
        if (bestMatch == _activeStepIndex)
        {
            var human = HumanStepDescription(line);
            if (UiDisplayText.IsReadable(human))
            {
                UpdateCurrentProgress(human);
            }
            else if (IsLighteningModule())
            {
                UpdateCurrentProgress(_profile.Steps[bestMatch].ActiveText);
            }

            PaintStages();
            return true;
        }

        return false;
    }

    private void ActivateDismStage(string info)
    {
        _dismStageActive = true;
        _lastDismOutputUtc = DateTime.UtcNow;
        // Long-stage mode is also switched on here. DeactivateDismStage clears only the DISM
        // flags, so long-stage mode stays on afterwards.
        _longStageMode = true;
        _window.SetLongStageMode(true);
        _window.SetDismStageMode(true);
        _currentDescription = info;
    }

    private void DeactivateDismStage()
    {
        _dismStageActive = false;
        _window.SetDismStageMode(false);
        _window.HideDismIdleWarning();
    }

    private void UpdateProgressForRawLine(string line)
    {
        // Lines without a parsable percent are ignored.
        if (!DismProgressParser.TryParsePercent(line, out var percent))
        {
            return;
        }

        _lastDismOutputUtc = DateTime.UtcNow;
        TouchActivity("DISM: " + percent.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "%");

        var percentInt = (int)Math.Round(percent);

        // The percent is attributed to step 4 (file check) once the active step is 4 or steps up
        // to 3 are done; otherwise to step 3 (component restore). Short profiles are pulled below
        // the Done step, e.g. a Done index of 3 gives step 2, which is treated as the DISM case.
        var stepIndex = _activeStepIndex >= 4 || _completedUpTo >= 3 ? 4 : 3;
        if (stepIndex >= _doneStepIndex)
        {
            stepIndex = Math.Max(0, _doneStepIndex - 1);
        }

        var description = stepIndex >= 4
            ? "Проверяем системные файлы… " + percent.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "%"
            : "Восстанавливаем компоненты Windows… " + percent.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "%";

        if (stepIndex >= 4)
        {
            _lastSfcPercent = percentInt;
            // Clearing the exact DISM value lets EstimatePercent prefer the SFC branch.
            _lastDismPercentExact = -1;
        }
        else
        {
            _lastDismPercent = percentInt;
            _lastDismPercentExact = percent;
            _dismStageActive = true;
            _window.SetDismStageMode(true);
        }

        // A raw percent takes over from any marker percent.
        _explicitPercent = null;
        _lastPercentChangeUtc = DateTime.UtcNow;
        // Example: 6 steps give a slice of 16.4, so DISM at 50% on step 3 blends to 8 + 49.2 + 8.2
        // = 65.4.
        var blended = BlendPercent(percent, stepIndex);
        if (stepIndex > _activeStepIndex)
        {
            // When advancing, the blended value is not pushed; AdvanceToStep renders
            // EstimatePercent instead, which uses the stored percents.
            AdvanceToStep(stepIndex, _profile.Steps[stepIndex].ActiveText, description);
            return;
        }

        UpdateCurrentProgress(description, blended, forceRender: true);
    }

    private void AdvanceToStep(int index, string stageTitle, string description)
    {
        // The Done index is a valid target here, unlike in MarkStepCompleted and MarkStepSkipped.
        if (index < 0 || index >= _profile.Steps.Count)
        {
            return;
        }

        if (index < _activeStepIndex)
        {
            return;
        }

        if (index > _activeStepIndex)
        {
            // Example: moving from active 1 to 4 marks steps 1 to 3 completed unless skipped.
            // Moving from -1 to 0 marks nothing.
            var fromStep = _activeStepIndex < 0 ? 0 : _activeStepIndex;
            for (var completed = fromStep; completed < index; completed++)
            {
                if (!_skippedSteps.Contains(completed))
                {
                    _completedUpTo = Math.Max(_completedUpTo, completed);
                }
            }
        }

        _activeStepIndex = index;
        _currentDescription = description;
        _window.ResetStageClock();
        PaintStages();
        PushProgress(stageTitle, description);
    }

    private void MarkStepCompleted(int index)
    {
        // Out-of-range indices and the Done step are ignored.
        if (index < 0 || index >= _doneStepIndex)
        {
            return;
        }

        // A completion overrides an earlier skip for the same step.
        _skippedSteps.Remove(index);
        // Because this is a high-water mark, completing step 3 also shows steps 0 to 2 as done.
        _completedUpTo = Math.Max(_completedUpTo, index);
        PaintStages();
    }

    private void MarkStepSkipped(int index, string reason)
    {
        if (index < 0 || index >= _doneStepIndex)
        {
            return;
        }

        _skippedSteps.Add(index);
        // A skipped step counts toward the completion mark, so earlier pending steps are painted
        // as completed.
        _completedUpTo = Math.Max(_completedUpTo, index);
        var text = FormatSkippedText(reason);
        _skippedTexts[index] = text;
        // Only this row is repainted; the other rows keep their state until the next PaintStages.
        _window.SetStageState(index, "–", text);
    }

    private static Dictionary<string, int> BuildStageIndexMap(StagedOperationProfile profile)
    {
        var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < profile.Steps.Count; i++)
        {
            var id = profile.Steps[i].StageId;
            if (!string.IsNullOrWhiteSpace(id) && !map.ContainsKey(id))
            {
                map[id] = i;
            }
        }

        return map;
    }

    private bool IsLighteningModule()
    {
        return string.Equals(_moduleId, "light-windows", StringComparison.OrdinalIgnoreCase);
    }

    private void UpdateCurrentProgress(string description, double? percentOverride = null, bool forceRender = false)
    {
        var sanitized = UiDisplayText.Sanitize(description);
        // A blank sanitized text keeps the previous description.
        if (!string.IsNullOrWhiteSpace(sanitized))
        {
            _currentDescription = sanitized;
        }

        // Before any step starts, the unsanitized text is shown under the profile's initial title.
        if (_activeStepIndex < 0)
        {
            _window.SetStagedProgress(
                _profile.InitialStageTitle,
                description,
                percentOverride ?? EstimatePercent(),
                BuildStatusLine(),
                IsTimeEstimate(),
                forceRender);
            return;
        }

        PushProgress(_profile.Steps[_activeStepIndex].ActiveText, _currentDescription, percentOverride, forceRender);
        // These two modules repaint the stage rows on every text update.
        if (IsLighteningModule() || string.Equals(_moduleId, "measure", StringComparison.OrdinalIgnoreCase))
        {
            PaintStages();
        }
    }

    private void PushProgress(string stageTitle, string description, double? percentOverride = null, bool forceRender = false)
    {
        var percent = percentOverride ?? EstimatePercent();
        // Example: moving from 40.0 to 40.3 does not count as a change, while 40.5 does. Forced
        // renders and DISM mode always count, and the change time feeds the stall messages.
        if (forceRender
            || _dismStageActive
            || Math.Abs(percent - _lastRenderedPercent) > 0.4)
        {
            _lastPercentChangeUtc = DateTime.UtcNow;
            _lastRenderedPercent = percent;
        }

        // Rendering is forced during DISM so that slow percent steps still reach the window.
        _window.SetStagedProgress(stageTitle, description, percent, BuildStatusLine(), IsTimeEstimate(), forceRender || _dismStageActive);
    }

    private void PaintStages()
    {
        for (var i = 0; i < _profile.Steps.Count; i++)
        {
            // Row state precedence is skipped, then completed, then active, then pending.
            if (_skippedSteps.Contains(i))
            {
                _window.SetStageState(i, "–", _skippedTexts.GetValueOrDefault(i, _profile.Steps[i].SkippedText));
                continue;
            }

            if (i <= _completedUpTo)
            {
                _window.SetStageState(i, "✓", _profile.Steps[i].CompletedText);
                continue;
            }

            if (i == _activeStepIndex)
            {
                _window.SetStageState(i, "●", _profile.Steps[i].ActiveText);
                continue;
            }

            _window.SetStageState(i, "○", _profile.Steps[i].PendingText);
        }
    }

    private void TouchActivity(string summary)
    {
        // A blank summary re-sends the previous one, so the window still registers activity.
        if (!string.IsNullOrWhiteSpace(summary))
        {
            _lastActivitySummary = Shorten(summary, 90);
        }

        _window.NotifyActivity(_lastActivitySummary);
    }

    /// <summary>
    /// Messages are chosen in this priority: DISM state, long-stage mode, marker percent, stall of
    /// 8 s below 95%, then the time estimate.
    /// </summary>
    private string BuildStatusLine()
    {
        if (_dismStageActive)
        {
            var silence = DateTime.UtcNow - _lastDismOutputUtc;
            if (silence.TotalMinutes >= 12)
            {
                return "Давно нет нового вывода DISM. Можно продолжить ожидание или открыть лог.";
            }

            // The hold message appears only once an exact DISM percent is known and no change has
            // been counted for 20 s.
            if (_lastDismPercentExact >= 0)
            {
                var holdSeconds = (DateTime.UtcNow - _lastPercentChangeUtc).TotalSeconds;
                if (holdSeconds >= 20)
                {
                    return "Выполняется. Windows может долго не менять процент на этом этапе.";
                }
            }

            return "Выполняется. DISM может долго оставаться на одном проценте — это нормально.";
        }

        if (_longStageMode)
        {
            return "Выполняется. Это может занять несколько минут. Прогресс может обновляться неравномерно.";
        }

        if (_explicitPercent.HasValue)
        {
            return "Выполняется. Этап продолжается — подождите.";
        }

        var percent = EstimatePercent();
        var stalledSeconds = (DateTime.UtcNow - _lastPercentChangeUtc).TotalSeconds;
        if (stalledSeconds >= 8 && percent < 95)
        {
            return "Операция выполняется… Не закрывайте окно — этап продолжается.";
        }

        return EstimateRemaining();
    }

    /// <summary>
    /// Returns true only when no long-stage mode or marker percent is in effect, a change happened
    /// within 8 s, some DISM or SFC percent has been seen, and the estimate is below 95.
    /// </summary>
    private bool IsTimeEstimate()
    {
        if (_longStageMode)
        {
            return false;
        }

        if (_explicitPercent.HasValue)
        {
            return false;
        }

        var holdSeconds = (DateTime.UtcNow - _lastPercentChangeUtc).TotalSeconds;
        if (holdSeconds >= 8)
        {
            return false;
        }

        if (_lastDismPercent < 0 && _lastSfcPercent < 0)
        {
            return false;
        }

        return EstimatePercent() < 95;
    }

    private double BlendPercent(double rawPercent, int stepIndex)
    {
        // Maps a raw percent into its step's slice of the 8–90 band, clamped to 8–98. A profile
        // with 2 steps gets a single slice of 82.
        var slice = 82.0 / Math.Max(1, _profile.Steps.Count - 1);
        return Math.Clamp(8 + (stepIndex * slice) + ((rawPercent / 100.0) * slice), 8, 98);
    }

    private int MapNumericStep(int stepNo, int stepTotal)
    {
        // Small profiles map n to n-1, capped at Count-2. A one-step profile yields a negative
        // index, which callers skip.
        if (_profile.Steps.Count <= 2)
        {
            return Math.Min(stepNo - 1, _profile.Steps.Count - 2);
        }

        var zeroBased = stepNo - 1;
        var lastWork = _workStepCount - 1;
        // The +1 shift keeps index 0 for the start step, and the cap at Count-2 keeps the result
        // below the Done step.
        return Math.Min(Math.Clamp(zeroBased, 0, lastWork) + 1, _profile.Steps.Count - 2);
    }

    private void UpdateProgressFromPattern(int stepNo, int stepTotal)
    {
        // Example: "[3/4]" gives 8 + 0.75 × 82 = 69.5. The "step n of m" text is pushed but not
        // stored as the current description.
        var percent = 8 + ((double)stepNo / stepTotal) * 82;
        _lastPercentChangeUtc = DateTime.UtcNow;
        PushProgress(
            _activeStepIndex >= 0 ? _profile.Steps[_activeStepIndex].ActiveText : _profile.InitialStageTitle,
            $"Выполняем шаг {stepNo} из {stepTotal}.",
            percent);
    }

    /// <summary>
    /// Sources are tried in this priority: marker percent, SFC, exact DISM, rounded DISM, "[n/m]"
    /// count, active step, and 5 before any step.
    /// </summary>
    private double EstimatePercent()
    {
        if (_explicitPercent.HasValue)
        {
            return _explicitPercent.Value;
        }

        if (_lastSfcPercent >= 0 && _activeStepIndex >= 4)
        {
            return BlendPercent(_lastSfcPercent, 4);
        }

        if (_lastDismPercentExact >= 0 && _activeStepIndex >= 3)
        {
            return BlendPercent(_lastDismPercentExact, 3);
        }

        if (_lastDismPercent >= 0 && _activeStepIndex >= 3)
        {
            return BlendPercent(_lastDismPercent, 3);
        }

        if (_highestStepFromPattern > 0)
        {
            // Example: a highest step of 3 gives 8 + 36 = 44.
            return Math.Clamp(8 + (_highestStepFromPattern * 12), 8, 95);
        }

        if (_activeStepIndex < 0)
        {
            return 5;
        }

        // Example: 6 steps with active step 2 give 8 + 0.5 × 82 = 49.
        return Math.Clamp(8 + (((_activeStepIndex + 1.0) / _profile.Steps.Count) * 82), 8, 95);
    }

    private string EstimateRemaining()
    {
        var percent = EstimatePercent();
        if (percent < 12)
        {
            return "уточняется";
        }

        if (percent >= 98)
        {
            return "0 сек.";
        }

        if (_longStageMode)
        {
            return "Выполняется. На слабых ПК этот этап может идти дольше.";
        }

        var elapsed = DateTime.UtcNow - _startedUtc;
        var stalledSeconds = (DateTime.UtcNow - _lastPercentChangeUtc).TotalSeconds;
        if (stalledSeconds >= 12)
        {
            return "Выполняется. Этап может занять несколько минут.";
        }

        // Linear extrapolation with a 45-second floor. Example: 30 s elapsed at 40% gives 75 s in
        // total, 45 s left, "около 1 мин.". 120 s at 30% leaves 280 s, "около 5 мин.".
        var estimatedTotal = TimeSpan.FromSeconds(Math.Max(45, elapsed.TotalSeconds / percent * 100.0));
        var remaining = estimatedTotal - elapsed;
        if (remaining.TotalSeconds < 15)
        {
            return "меньше минуты";
        }

        if (remaining.TotalMinutes < 2)
        {
            return "около 1 мин.";
        }

        return "около " + (int)Math.Ceiling(remaining.TotalMinutes) + " мин.";
    }

    private bool TryResolveStageIndex(string stageId, out int index)
    {
        index = -1;
        if (string.IsNullOrWhiteSpace(stageId))
        {
            return false;
        }

        // The id is trimmed before lookup, and the map ignores case.
        return _stageIndexById.TryGetValue(stageId.Trim(), out index);
    }

    private static string FormatSkippedText(string reason)
    {
        var trimmed = reason.Trim();
        if (trimmed.Length == 0)
        {
            return "Пропущено: не требуется";
        }

        // An existing skip prefix is kept as is, so it is not doubled.
        if (trimmed.StartsWith("Пропущено:", StringComparison.OrdinalIgnoreCase))
        {
            return trimmed;
        }

        return "Пропущено: " + trimmed;
    }

    private static string HumanStepDescription(string line)
    {
        if (IsRawProgressLine(line))
        {
            return FormatProgressLine(line);
        }

        var text = line.Trim();
        if (text.StartsWith("[INFO]", StringComparison.OrdinalIgnoreCase))
        {
            // The "[INFO]" tag is removed. An "[OK]" tag becomes a completed-step prefix.
            text = text["[INFO]".Length..].Trim();
        }

        if (text.StartsWith("[OK]", StringComparison.OrdinalIgnoreCase))
        {
            text = "Шаг выполнен: " + text["[OK]".Length..].Trim();
        }

        if (ModuleOutputFilter.IsRealWarnOutput(line))
        {
            // Warning normalisation reads the original line and keeps the current text when it
            // returns null.
            text = ModuleOutputFilter.NormalizeWarnForUi(line) ?? text;
        }

        if (!UiDisplayText.IsReadable(text))
        {
            // The empty result tells callers to fall back to their generic text.
            return string.Empty;
        }

        return Shorten(text, 140);
    }

    private static bool IsRawProgressLine(string line)
    {
        return DismProgressParser.IsConsoleProgressLine(line);
    }

    private static string FormatProgressLine(string line)
    {
        if (!DismProgressParser.TryParsePercent(line, out var percent))
        {
            return string.Empty;
        }

        // This wording is fixed whatever step is active. UpdateProgressForRawLine builds its own
        // step-specific text.
        return "Восстанавливаем компоненты Windows… " + percent.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "%";
    }

    private static string Shorten(string value, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            // Blank input becomes a generic placeholder rather than an empty string.
            return "Выполняем текущий шаг.";
        }

        if (value.Length <= maxLength)
        {
            return value;
        }

        // The result can reach maxLength + 3 characters.
        return value[..maxLength] + "...";
    }

    private static bool MatchesTriggers(string lower, string[] triggers)
    {
        // Blank triggers are skipped, since Contains with an empty string always matches. Matching
        // is ordinal against a lowered line, so a trigger with capital letters never matches.
        return triggers.Any(trigger =>
            !string.IsNullOrWhiteSpace(trigger)
            && lower.Contains(trigger, StringComparison.Ordinal));
    }
}
